/*
 * Code-behind for the dependency review view; the constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace CrmCsvImporterAvalonia.Views
{
    public partial class DependencyReviewView : UserControl
    {
        public DependencyReviewView()
        {
            InitializeComponent();
        }
    }
}
