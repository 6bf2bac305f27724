/*
 * Code-behind for the association management view; the constructor only loads its XAML layout.
 */
using Avalonia.Controls;


namespace CrmCsvImporterAvalonia.Views
{
    public partial class AssociationManagementView : UserControl
    {
        public AssociationManagementView()
        {
            InitializeComponent();
        }
    }
}
