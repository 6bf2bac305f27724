/*
 * Code-behind for the error popup view. Its pointer handlers give a hovered Border a faint white
 * highlight and clear it when the pointer leaves.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace CrmCsvImporterAvalonia.Views
{
    public partial class ErrorPopupView : UserControl
    {
        public ErrorPopupView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An alpha of 25 out of 255 makes the white overlay about 10% opaque.
        /// </summary>
        private void OnPointerEntered(object? sender, PointerEventArgs args)
        {
            (sender as Border).Background = new SolidColorBrush(Color.FromArgb(25, 255, 255, 255));
        }

        /// <summary>
        /// This restores a transparent background, undoing the hover highlight.
        /// </summary>
        private void OnPointerExit(object? sender, PointerEventArgs args)
        {
            (sender as Border).Background = Brushes.Transparent;
        }

    }
}
