/*
 * Runs the main window. It creates the network service, asks for an access token once the window
 * has loaded, and swaps the content of stk between a license view and a download view, collapsing
 * grdView, row2 and image each time. The token is kept in the static
 * NetworkService.AuthorizationToken, which the download view receives when it is created.
 */
using AppManager.Model;
using AppManager.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AppManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private NetworkService networkService;
        public MainWindow()
        {
            InitializeComponent();
            // If construction throws, networkService stays null and the Loaded handler below skips
            // the token request.
            try
            {
                networkService = new NetworkService();
            }
            catch (Exception ex)
            {

            }
            // Asks for this device's access token once the window is open; other codes and a
            // null answer leave AuthorizationToken as it is.
            Loaded += async (s, e) =>
            {
                if (networkService == null) return;
                var response = await networkService.RequestAuthToken(new DataModels.AuthTokenRequest { machine_id = IdentifierHelper.GetDeviceId() });
                if (response?.Code == 200)
                {
                    NetworkService.AuthorizationToken = response.AuthToken;
                }
            };
        }

        private void lblCancel_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Topmost = false;
            // The static token is read at click time, so a click before the Loaded request
            // succeeds passes the initial empty string.
            DownloadFile s = new DownloadFile(NetworkService.AuthorizationToken);
            stk.Children.Clear();
            stk.Children.Add(s);
            grdView.Visibility = System.Windows.Visibility.Collapsed;
            row2.Height = new System.Windows.GridLength(0);
            image.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void image_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LicenseControl licenseControl = new LicenseControl();
            stk.Children.Clear();
            stk.Children.Add(licenseControl);
            // Passing Button_Click through callBak lets the license control, if it invokes it,
            // move the window on to the download view with the same layout changes.
            licenseControl.callBak = Button_Click;
            grdView.Visibility = System.Windows.Visibility.Collapsed;
            row2.Height = new System.Windows.GridLength(0);
            image.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
