/*
 * Code-behind for a dialog window. Once the content text box loads holding text, it gets focus and
 * all its text is selected, so typing replaces it; an empty box is left alone.
 */
using System.Windows;
using System.Windows.Controls;

namespace pelsaTia.Client.Views
{
    public partial class DialogEditView : Window
    {
        public DialogEditView()
        {
            InitializeComponent();
        }

        private void txtContent_Loaded(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb != null && !string.IsNullOrEmpty(tb.Text))
            {
                tb.Focus();
                tb.SelectAll();
            }
        }
    }
}
