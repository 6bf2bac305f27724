/*
 * Builds the CSV import preview grid in code. It adds one fixed row-number column, then one column
 * for each entry in the view model's PreviewGridColumns, with a header panel of controls for field
 * mapping, relations, regex, truncation and empty values. Each header panel's DataContext is its
 * column entry, so the unsourced bindings in that header resolve against that entry's properties.
 * Cells bind by position into each row's Cells list, so CreatePreviewTableRows must fill Cells in
 * the same order as PreviewGridColumns. Neither async method awaits anything, so both run to
 * completion synchronously on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CrmCsvImporterAvalonia.Models;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using Velopack.Sources;

namespace CrmCsvImporterAvalonia.Views
{
    public partial class MainWindow : Window
    {
        public async Task DrawPreviewTableColumns()
        {
            // Clearing first makes a redraw replace the existing columns rather than append to
            // them, so reloading a file does not duplicate headers.
            PreviewGrid.Columns.Clear();

            // The row-number column binds to RowNumber on the row, not to a Cells index, so it
            // does not shift the cell indices used by the columns added below.
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Row Number",
                Binding = new Avalonia.Data.Binding("RowNumber")
            });

            // The index i does two jobs: it picks the column entry that becomes the header's
            // DataContext, and it forms the Cells[i] binding path, so grid column i+1 shows value
            // i.
            for (int i = 0; i < _viewModel.PreviewGridColumns.Count; i++)
            {
                var headerTemplate = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Avalonia.Thickness(10)
                };

                // Child controls inherit this DataContext, so bindings below without an explicit
                // source read from this column entry rather than from the window's view model.
                headerTemplate.DataContext = _viewModel.PreviewGridColumns[i];

                var dropDown = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                };

                // The dropdown offers the entry's PossibleFieldNames and ties its selection to the
                // entry's Name.
                dropDown.Children.Add(new ComboBox
                {
                    [!SelectingItemsControl.SelectedItemProperty] = new Avalonia.Data.Binding("Name"),
                    [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("PossibleFieldNames"),
                    MinWidth = 100,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });
                dropDown.Children.Add(new TextBlock
                {
                    Text = "CRM field name",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(10, 0, 0, 0)
                });

                headerTemplate.Children.Add(dropDown);

                // Binding IsEnabled on this container lets IsColumnEnabledOverall disable every
                // option below it at once, because Avalonia children become effectively disabled
                // when a parent is.
                var columnOptionsPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    [!InputElement.IsEnabledProperty] = new Avalonia.Data.Binding("IsColumnEnabledOverall")
                };

                headerTemplate.Children.Add(columnOptionsPanel);

                columnOptionsPanel.Children.Add(new CheckBox
                {
                    Content = "Use field value as a filter to find a related record's CRMID"
                });
                // Children.Last() is the control added on the line above, so each Bind must
                // directly follow its Add; inserting another Add in between would attach the
                // binding to the wrong control.
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRelationChecked"));

                columnOptionsPanel.Children.Add(new CheckBox
                {
                    Content = "Create an empty entity if the id doesn't exist (only works for relation fields)"
                });
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("CreateDummyDataIfIdNotFound"));

                var dropDownRelated = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                };

                // ItemsSource comes directly from the window's view model, because the inherited
                // DataContext is the column entry; only the selection is bound to the entry,
                // through SelectedRelationModule.
                dropDownRelated.Children.Add(new ComboBox
                {
                    ItemsSource = _viewModel.CrmModules,
                    [!SelectingItemsControl.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedRelationModule"),
                    MinWidth = 100,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                });
                dropDownRelated.Children.Add(new TextBlock
                {
                    Text = "Related record's module",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(10, 0, 0, 0)
                });

                columnOptionsPanel.Children.Add(dropDownRelated);
                // The binding is on the horizontal panel, so the module dropdown and its label are
                // enabled or disabled together.
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRelationModuleEnabled"));

                // A new GUID per column keeps each header's radio buttons in their own group. For
                // example, choosing "first" in column two leaves column one's "none" choice
                // checked.
                string relationRadioGroupName = Guid.NewGuid().ToString() + "ColumnFilterRadio";

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "When the filter returns multiple records, use none of them",
                    GroupName = relationRadioGroupName
                });
                // Each radio has its own checked binding (None, First, All), so the entry holds
                // one boolean per choice, while all three share the IsRelationRadioEnabled gate.
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRelationRadioEnabled"));
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRelationNoneChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "When the filter returns multiple records, use the first one",
                    GroupName = relationRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRelationRadioEnabled"));
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRelationFirstChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "When the filter returns multiple records, use all of them (only works for many-to-many relation fields)",
                    GroupName = relationRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRelationRadioEnabled"));
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRelationAllChecked"));

                columnOptionsPanel.Children.Add(new CheckBox
                {
                    Content = "Truncate if too long",
                });
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsTruncateChecked"));

                // This checkbox is kept in a variable instead of using Children.Last(); the
                // binding is attached before the Add, which gives the same result.
                var regexCheckBox = new CheckBox
                {
                    Content = "Apply RegEx before importing"
                };
                regexCheckBox.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRegexChecked"));
                columnOptionsPanel.Children.Add(regexCheckBox);

                // This panel holds the regex pattern box and its label; it is gated by
                // IsRegexEnabled below, not by IsRegexChecked directly.
                var regexInputSp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                regexInputSp.Children.Add(new TextBox
                {
                    MinWidth = 100,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                });
                regexInputSp.Children.Last().Bind(TextBox.TextProperty, new Avalonia.Data.Binding("RegexString"));

                regexInputSp.Children.Add(new TextBlock
                {
                    Text = "Regex to apply",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(10, 0, 0, 0)
                });

                columnOptionsPanel.Children.Add(regexInputSp);
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRegexEnabled"));

                // The regex choices use a separate group name, so selecting one does not uncheck a
                // relation choice in the same header.
                string regexRadioGroupName = Guid.NewGuid().ToString() + "ColumnRegexRadio";

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "When the regex has multiple matches, use none of them",
                    GroupName = regexRadioGroupName
                });
                // The regex radios use the same IsRegexEnabled flag as the pattern input, so one
                // property controls the whole regex section.
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRegexEnabled"));
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRegexNoneChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "When the regex has multiple matches, use all of them (separated with \", \")",
                    GroupName = regexRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRegexEnabled"));
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRegexAllChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "When the regex has multiple matches, use the first one",
                    GroupName = regexRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsRegexEnabled"));
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsRegexFirstChecked"));

                // The four empty-value choices have no IsEnabled binding of their own; only
                // IsColumnEnabledOverall on the parent panel can disable them.
                string emptyValueRadioGroupName = Guid.NewGuid().ToString() + "ColumnEmptyValueRadio";

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "Change empty values to empty strings",
                    GroupName = emptyValueRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsEmptyToEmptyChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "Change empty values to null",
                    GroupName = emptyValueRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsEmptyToNullChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "Ignore empty values (don't send to CRM)",
                    GroupName = emptyValueRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsEmptyIgnoreChecked"));

                columnOptionsPanel.Children.Add(new RadioButton
                {
                    Content = "Change empty values to custom string",
                    GroupName = emptyValueRadioGroupName
                });
                columnOptionsPanel.Children.Last().Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsEmptyToCustomStringChecked"));

                // The custom-string input is enabled separately through
                // IsEmptyToCustomStringEnabled, which is distinct from the
                // IsEmptyToCustomStringChecked radio state.
                var emptyInputSp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };

                emptyInputSp.Children.Add(new TextBox
                {
                    MinWidth = 100,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                });
                emptyInputSp.Children.Last().Bind(TextBox.TextProperty, new Avalonia.Data.Binding("EmptyReplacementString"));

                emptyInputSp.Children.Add(new TextBlock
                {
                    Text = "Empty value custom string",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(10, 0, 0, 0)
                });

                columnOptionsPanel.Children.Add(emptyInputSp);
                columnOptionsPanel.Children.Last().Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsEmptyToCustomStringEnabled"));

                var updateCheckbox = new CheckBox
                {
                    Content = "Update match column"
                };
                updateCheckbox.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsUpdateMatchColumn"));
                columnOptionsPanel.Children.Add(updateCheckbox);

                // The whole panel becomes the header. The interpolated path fixes i as a literal
                // when the loop runs, so for i = 0 the column binds Cells[0], the first CSV value,
                // and shows it after Row Number.
                PreviewGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = headerTemplate,
                    Binding = new Avalonia.Data.Binding($"Cells[{i}]")
                });
            }
        }

        /// <summary>
        /// Rebuilds the view model's preview row collection from raw row data. An empty list leaves
        /// the collection empty after the Clear.
        /// </summary>
        public async Task CreatePreviewTableRows(List<CsvRowCreationData> rows)
        {
            // Clearing first keeps rows from an earlier load from mixing with the new ones.
            _viewModel.PreviewGridItemsSource.Clear();
            foreach (var row in rows)
            {
                // Each input row becomes one new CsvRow carrying its original RowNumber, so the
                // number shown comes from the source data and not from the row's position in the
                // list.
                var csvRow = new CsvRow()
                {
                    RowNumber = row.RowNumber
                };
                // Values are appended in CellValues order, and that order must match the order of
                // PreviewGridColumns for the Cells[i] column bindings to line up with their
                // headers.
                foreach (var cellValue in row.CellValues)
                {
                    csvRow.Cells.Add(cellValue);
                }

                _viewModel.PreviewGridItemsSource.Add(csvRow);
            }
        }
    }
}
