/*
 * A WPF dialog for picking a sheet from a list box, with the select button enabled only while an
 * item is selected. Select closes the dialog with DialogResult true and cancel with false; the
 * caller then reads selSheet.
 */
using System.Windows;
using System.Windows.Controls;



namespace WelleZo
{
    /// <summary>
    /// Interaction logic for sheetSelector.xaml
    /// </summary>
    public partial class sheetSelector : Window
    {
        private static string _selSheet;
        public string selSheet
        {
            get
            {
                // This reads the list box's current value, so read it only after select closes the
                // dialog. With no selection, SelectedValue is null.
                return lboxSheets.SelectedValue.ToString();
            }
            set
            {
                _selSheet = value;
            }
        }

        public sheetSelector()
        {
            InitializeComponent();
        }

        private void lboxSheets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselecting disables select again, so it cannot confirm an empty choice.
            if ((sender as System.Windows.Controls.ListBox).SelectedItem != null)
            {
                btnselect.IsEnabled= true;
                return;
            }
            else
                btnselect.IsEnabled=false; ;
        }

        private void btnselect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
    
 }
