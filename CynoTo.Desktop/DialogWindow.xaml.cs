/*
 * On OK the dialog closes, and if the check box is ticked it first clears the startup message and
 * calls SetProfile.
 */
using System.Windows;

namespace CynoTo.Desktop
{
    using CynoTo.Desktop.BLL;

    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow()
        {
            InitializeComponent();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // An unset check box reads as false.
            if (this.checkBox.IsChecked.GetValueOrDefault() && this.checkBox.IsChecked.HasValue)
            {
                AppProfileManager.StartupMessage = "";
                AppProfileManager.SetProfile();
            }

            Close();
        }
    }
}
