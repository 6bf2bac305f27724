/*
 * Carries one CSV row's values together with its column names and row number, as public fields
 * that only the constructor sets.
 */
using System.Collections.Generic;

namespace CrmCsvImporterAvalonia.Views
{
    public class CsvRowData
    {
        public List<string> ColumnNames;
        public List<string> RowValues;
        public int RowNumber;

        public CsvRowData(List<string> columnNames, List<string> rowValues, int rowNumber)
        {
            ColumnNames = columnNames;
            RowValues = rowValues;
            RowNumber = rowNumber;
        }


    }
}
