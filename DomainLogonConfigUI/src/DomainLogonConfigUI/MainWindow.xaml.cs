/*
 * Settings window whose Save button writes the view model's settings and shows any failure in an
 * error box, so the exception never leaves the click handler.
 */
using System;
using System.Windows;
using QuaneTia.DomainLogon.Config.UI;

namespace DomainLogonConfigUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ((MainWindowViewModel)this.DataContext).Data.Save();
            }
            catch (Exception exception)
            {
                // Nothing is rethrown, so the edited values stay in the view model for another
                // try.
                MessageBox.Show(this, exception.Message, "Settings not saved", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
