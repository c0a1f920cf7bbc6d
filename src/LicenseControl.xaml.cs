using System.Windows;
using System.Windows.Controls;

namespace AppManager
{
    /// <summary>
    /// Interaction logic for LicenseControl.xaml
    /// </summary>
    public partial class LicenseControl : UserControl
    {
        /// <summary>
        /// Set by MainWindow; called when the licence is accepted.
        /// </summary>
        public RoutedEventHandler callBak;

        public LicenseControl()
        {
            InitializeComponent();
        }

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            callBak?.Invoke(sender, e);
        }
    }
}
