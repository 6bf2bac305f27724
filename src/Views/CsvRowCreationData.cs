using System.Collections.Generic;

namespace CrmCsvImporterAvalonia.Views
{
    /// <summary>
    /// A simple data transfer object to pass essential information for creating a CsvRow.
    /// </summary>
    public class CsvRowCreationData(int rowNumber, List<string> cellValues)
    {
        /// <summary>
        /// These are public fields, not properties, and the list is stored as passed, so later
        /// changes by the caller show through here.
        /// </summary>
        public int RowNumber = rowNumber;
        public List<string> CellValues = cellValues;
    }
}
