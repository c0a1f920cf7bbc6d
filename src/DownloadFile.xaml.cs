/*
 * Lets a user pick a country, product and version from a catalog fetched at load, registers the
 * device with the remote service, then downloads the chosen installer and offers to run it.
 * UserControl_Loaded fills SoftwareList and the country box, and each selection handler filters
 * that list to fill the next combo box. button_Click validates the form and either reuses a stored
 * registration (CheckPreviousRegistration) or registers through AttemptUserRegistration. It then
 * saves newly issued tokens, finds the selected catalog entry's Url and calls DownloadFileAsync,
 * followed by RunDownloadedFile, and closes the host window. DownloadFileAsync, button_Click's
 * cleanup and Window_Closing share isDownloading and cancellationTokenSource, so closing the
 * window mid-download can cancel the transfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using static AppManager.Model.DataModels;
using AppManager.Services;
using static AppManager.Model.DataModels.ProductCatalog;

namespace AppManager
{
    /// <summary>
    /// Interaction logic for DownloadFile.xaml
    /// </summary>
    public partial class DownloadFile : UserControl
    {
        /// <summary>
        /// Created in the constructor; the catalog fetch and both registration paths call through
        /// this instance.
        /// </summary>
        private NetworkService networkService;
        /// <summary>
        /// Sent in registration payloads, in the catalog request and as the access-token header on
        /// the download.
        /// </summary>
        private string AccessTokenMain = "";
        /// <summary>
        /// Set from the chosen catalog entry's Url in button_Click just before the download starts.
        /// </summary>
        private string DownloadUrl = "";
        /// <summary>
        /// Every download ends up at this one path in the user's Documents folder. A successful
        /// download replaces any existing file there, and RunDownloadedFile launches whatever is at
        /// this path.
        /// </summary>
        private string SavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QuickenSetup.exe");
        /// <summary>
        /// Empty until UserControl_Loaded replaces it with the catalog response. Every combo filter
        /// and catalog lookup queries it, so before that they find nothing.
        /// </summary>
        private List<Data> SoftwareList = new List<Data>();
        /// <summary>
        /// Set for the duration of DownloadFileAsync. Window_Closing prompts only while it is true,
        /// and button_Click's finally restores the idle UI only while it is false.
        /// </summary>
        private bool isDownloading = false;
        /// <summary>
        /// A new source is created per download and disposed and nulled in DownloadFileAsync's
        /// finally. Window_Closing cancels it, which triggers client.CancelAsync through the
        /// callback registered on its token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Stores the token both in the static NetworkService.AuthorizationToken and in
        /// AccessTokenMain, which this control uses for its own payloads and download headers.
        /// </summary>
        public DownloadFile(string AccessToken)
        {
            InitializeComponent();
            
            // Set authorization token for API calls
            NetworkService.AuthorizationToken = AccessToken;
            
            // Initialize NetworkService
            try
            {
                networkService = new NetworkService();
            }
            catch (Exception ex)
            {
                // Trying fallback initialization
                networkService = new NetworkService();
            }
            
            AccessTokenMain = AccessToken;
            
            // Handle window closing
            this.Loaded += (s, e) =>
            {
                // The parent window is looked up on Loaded because the control has no window
                // before it joins the visual tree. Hooking Closing lets Window_Closing confirm
                // before an active download is abandoned.
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.Closing += Window_Closing;
                }
            };
        }

        /// <summary>
        /// Get device serial key from the device UUID.
        /// </summary>
        private string GetDeviceSerialKey()
        {
            // Used as serial_key in both registration payloads.
            return IdentifierHelper.GetDeviceUUID();
        }

        /// <summary>
        /// Clears the product list for the newly chosen country and switches the flag image by
        /// substring match on the country text. It then refills comSoftware with the distinct
        /// product names listed for that country.
        /// </summary>
        private void cmbContry_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbContry.Tag = "";
            // get Softwarelist
            comSoftware.Items.Clear();
            if (cmbContry.SelectedValue?.ToString().Contains("United States") ?? false)
            {
                var uri = new Uri("pack://application:,,,/Images/US.png");
                image2.Source = new BitmapImage(uri);
            }
            else if (cmbContry.SelectedValue?.ToString().Contains("Canada") ?? false)
            {
                var uri = new Uri("pack://application:,,,/Images/canada.png");
                image2.Source = new BitmapImage(uri);
            }
            // The selected text is trimmed but the catalog Country is compared as is. Two entries
            // with the same ProductName in different versions add one item. comSoftware is enabled
            // only if at least one product matches.
            foreach (var item in SoftwareList.Where(x => x.Country == cmbContry.SelectedValue?.ToString()?.Trim()).Select(x => x.ProductName).Distinct().ToList())
            {
                comSoftware.Items.Add(item);
                comSoftware.IsEnabled = true;
            }
        }
        /// <summary>
        /// Lists the distinct versions of the chosen product in the chosen country. Both trimmed
        /// selections must equal the catalog values exactly.
        /// </summary>
        private void comSoftware_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            comSoftware.Tag = "";
            // get comVesion
            comVesion.Items.Clear();
            foreach (var item in SoftwareList.Where(x => x.Country == cmbContry.SelectedValue?.ToString()?.Trim() && x.ProductName == comSoftware.SelectedValue?.ToString()?.Trim()).Select(x => x.Version).Distinct().ToList())
            {
                comVesion.Items.Add(item);
            }
            // With no matching versions, comVesion keeps whatever enabled state it had.
            if (comVesion.Items.Count > 0)
            {
                comVesion.IsEnabled = true;
            }
        }

        private void comVesion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            comVesion.Tag = "";
        }

        /// <summary>
        /// Writes a plain key=value text file named sv.ini to the Documents folder with the form's
        /// name, phone, email and the current local time in year-month-day 24-hour form. This file
        /// is distinct from the JSON sv.ini under LocalApplicationData. Any exception gives false.
        /// </summary>
        private bool CreateSvIniFile(string name, string phone, string email)
        {
            try
            {
                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string filePath = Path.Combine(documentsPath, "sv.ini");

                StringBuilder contentBuilder = new StringBuilder();
                contentBuilder.AppendLine("Name=" + name);
                contentBuilder.AppendLine("Phone=" + phone);
                contentBuilder.AppendLine("Email=" + email);
                contentBuilder.AppendLine($"Date={DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                Directory.CreateDirectory(documentsPath);
                if (File.Exists(filePath)) File.Delete(filePath);
                File.WriteAllText(filePath, contentBuilder.ToString());

                // True only if the file is present after writing; button_Click does not look at
                // the result.
                if (File.Exists(filePath))
                {
                    string verification = File.ReadAllText(filePath);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// The device counts as registered only if device_config.json exists under
        /// LocalApplicationData\AppManager. A JSON sv.ini in that folder with a non-empty
        /// AccessToken is then enough; otherwise the server is asked through
        /// TryGetExistingRegistration. Any exception, including unparsable JSON, gives false, and
        /// button_Click then performs a fresh registration.
        /// </summary>
        private async Task<bool> CheckPreviousRegistration()
        {
            try
            {
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppManager");
                string configPath = Path.Combine(appDataPath, "device_config.json");
                string svIniPath = Path.Combine(appDataPath, "sv.ini");

                // Without the config file this returns false even when sv.ini holds a token.
                if (File.Exists(configPath))
                {
                    if (File.Exists(svIniPath))
                    {
                        // Parsed as the SaveConfig JSON that SaveRegistrationCredentials and
                        // button_Click write, not the key=value format of CreateSvIniFile.
                        var existingConfig = JsonConvert.DeserializeObject<SaveConfig>(File.ReadAllText(svIniPath));
                        if (existingConfig != null && !string.IsNullOrEmpty(existingConfig.AccessToken)) return true;
                    }
                    return await TryGetExistingRegistration();
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Re-submits a registration built from the current form values. It counts as an existing
        /// registration only when the server answers 200 with a message containing "already exist"
        /// and a non-null Response; the returned tokens are then saved. Any other answer or
        /// exception gives false.
        /// </summary>
        private async Task<bool> TryGetExistingRegistration()
        {
            try
            {
                string serialKey = GetDeviceSerialKey();
                string pcName = IdentifierHelper.GetPCName();

                // The software name and version fallbacks apply when nothing is selected in the
                // matching box.
                var testRegistration = new UserRegistration
                {
                    AccessToken = AccessTokenMain,
                    customer_name = textName.Text ?? "User",
                    email = textEmail.Text ?? "user@example.com",
                    phone = textPhone.Text ?? "0000000000",
                    pc_name = pcName,
                    ip_address = "",
                    serial_key = serialKey,
                    software_name = comSoftware.SelectedValue?.ToString()?.Trim() ?? "Quicken",
                    software_version = comVesion.SelectedValue?.ToString()?.Trim() ?? "2025",
                    address = ""
                };

                UserRegistration.response result = await networkService.CreateUserProfile(testRegistration);

                if (result != null && result.Code == 200)
                {
                    if (result.Message?.Contains("already exist") == true && result.Response != null)
                    {
                        SaveRegistrationCredentials(result);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Serializes the response's AccessToken and UserTokenId, plus the device id, as indented
        /// JSON into LocalApplicationData\AppManager\sv.ini, replacing the file. Because the
        /// parameter is dynamic, members are resolved at runtime. A missing Response or property
        /// throws inside the try and is swallowed, leaving the file unwritten.
        /// </summary>
        private void SaveRegistrationCredentials(dynamic response)
        {
            try
            {
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppManager");
                if (!Directory.Exists(appDataPath)) Directory.CreateDirectory(appDataPath);
                string svIniPath = Path.Combine(appDataPath, "sv.ini");
                string newJsonData = JsonConvert.SerializeObject(new SaveConfig
                {
                    AccessToken = response.Response.AccessToken,
                    UserToken = response.Response.UserTokenId,
                    DeviceId = IdentifierHelper.GetDeviceId()
                }, Formatting.Indented);
                File.WriteAllText(svIniPath, newJsonData);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Calls CreateUserProfile up to maxRetries times. A 200 response is returned typed, after
        /// saving credentials when it says the user already exists. A duplicate error resolved
        /// through TryGetExistingRegistration returns an anonymous object, and so does running out
        /// of attempts. button_Click reads both shapes through dynamic. Waits grow linearly: with 3
        /// tries it pauses 1 s after attempt 1 and 2 s after attempt 2, with no pause after the
        /// last.
        /// </summary>
        private async Task<dynamic> AttemptUserRegistration(UserRegistration userData, int maxRetries = 3)
        {
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    UserRegistration.response result = await networkService.CreateUserProfile(userData);

                    // A null result throws here and is handled by the catch below like any other
                    // failure, so it is retried.
                    if (result.Code == 200)
                    {
                        if (result.Message?.Contains("already exist") == true)
                        {
                            SaveRegistrationCredentials(result);
                        }
                        return result;
                    }
                    else if (result.Code == 500)
                    {
                        // Handle 500 Internal Server Error - might be due to duplicate registration
                        if (result.Message?.Contains("Duplicate entry") == true)
                        {
                            bool existingRegistration = await TryGetExistingRegistration();
                            if (existingRegistration)
                            {
                                // Response is null in this result, so button_Click skips its own
                                // credential save; TryGetExistingRegistration has already written
                                // them.
                                return new { Code = 200, Message = "User already exist", Response = (object)null };
                            }
                        }

                        if (attempt < maxRetries)
                        {
                            await Task.Delay(1000 * attempt); // Wait longer between retries
                        }
                    }
                    else
                    {
                        if (attempt < maxRetries)
                        {
                            await Task.Delay(1000 * attempt);
                        }
                    }
                }
                catch (Exception ex)
                {

                    // Check for duplicate entry in exception message too
                    if (ex.Message?.Contains("Duplicate entry") == true || ex.Message?.Contains("duplicate key") == true)
                    {
                        // The same duplicate recovery as for a 500 response, triggered by the
                        // exception text instead.
                        bool existingRegistration = await TryGetExistingRegistration();
                        if (existingRegistration)
                        {
                            return new { Code = 200, Message = "User already exist", Response = (object)null };
                        }
                    }

                    if (attempt >= maxRetries)
                    {
                        // On the last attempt the exception propagates to button_Click's catch,
                        // which shows its message.
                        throw;
                    }

                    await Task.Delay(1000 * attempt);
                }

                attempt++;
            }

            // Reached only when every attempt returned a code other than 200 without throwing.
            return new { Code = 500, Message = "Registration failed after multiple attempts" };
        }

        /// <summary>
        /// Main flow behind the Download button. It requires non-blank name, phone and email, locks
        /// the form and gets a registration, stored or new. It saves newly issued tokens, resolves
        /// the selected catalog entry and downloads its Url to SavePath, then offers to run the
        /// file and closes the host window on success. The try/catch keeps exceptions from leaving
        /// this async void handler.
        /// </summary>
        private async void button_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textEmail.Text) ||
                string.IsNullOrWhiteSpace(textName.Text) ||
                string.IsNullOrWhiteSpace(textPhone.Text))
            {
                MessageBox.Show("Please fill all information");
                return;
            }

            // Update button UI for download in progress
            button.IsEnabled = false;
            button.Content = "Downloading...";
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6BA5D0"));
            button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C3E50"));
            button.Opacity = 0.85;

            // Show progress bar and status
            progressBar1.Visibility = Visibility.Visible;
            downloadStatus.Visibility = Visibility.Visible;
            progressPercentage.Visibility = Visibility.Visible;
            SetControlsEnabled(false);

            try
            {
                // With a stored registration, regResult carries only Code and Message and
                // newRegistration stays false. The && below then short-circuits, so Response is
                // never read on an object that lacks it.
                bool alreadyRegistered = await CheckPreviousRegistration();
                dynamic regResult = null;
                bool newRegistration = false;
                if (alreadyRegistered)
                {
                    downloadStatus.Text = "Using existing registration...";
                    regResult = new { Code = 200, Message = "Already registered" };
                }
                else
                {
                    downloadStatus.Text = "Registering device...";

                    var pcName = IdentifierHelper.GetPCName();
                    // ip_address and address are sent empty.
                    var ipAddress = "";

                    var userData = new UserRegistration
                    {
                        AccessToken = AccessTokenMain,
                        address = "",
                        customer_name = textName.Text,
                        email = textEmail.Text,
                        ip_address = ipAddress,
                        pc_name = pcName,
                        phone = textPhone.Text,
                        serial_key = GetDeviceSerialKey(),
                        software_name = comSoftware.SelectedValue?.ToString()?.Trim(),
                        software_version = comVesion.SelectedValue?.ToString()?.Trim(),
                    };

                    regResult = await AttemptUserRegistration(userData, 3);
                    newRegistration = true;
                }

                // Because regResult is dynamic, Code is read at runtime from either the typed
                // response or an anonymous object.
                if (regResult != null && regResult.Code == 200)
                {
                    // Only a fresh registration whose response carries tokens writes them here.
                    if (newRegistration && regResult.Response != null)
                    {
                        string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppManager");
                        if (!Directory.Exists(appDataPath)) Directory.CreateDirectory(appDataPath);
                        string configPath = Path.Combine(appDataPath, "sv.ini");
                        int maxRetries = 3;
                        // Up to three write attempts, pausing 500 ms and then 1000 ms between
                        // them. After the third failure the user is told and the handler returns
                        // without downloading.
                        for (int attempt = 0; attempt < maxRetries; attempt++)
                        {
                            try
                            {
                                var config = new SaveConfig()
                                {
                                    AccessToken = regResult.Response.AccessToken,
                                    UserToken = regResult.Response.UserTokenId,
                                    DeviceId = IdentifierHelper.GetDeviceId(),
                                };
                                string jsonData = JsonConvert.SerializeObject(config, Formatting.Indented);
                                File.WriteAllText(configPath, jsonData);

                                if (!File.Exists(configPath))
                                {
                                    throw new IOException("Failed to create sv.ini file.");
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (attempt == maxRetries - 1)
                                {
                                    MessageBox.Show($"Failed to save configuration after {maxRetries} attempts: {ex.Message}");
                                    return;
                                }
                                await Task.Delay(500 * (attempt + 1));
                            }
                        }
                    }

                    // Needs an exact match on all three trimmed selections; an empty box yields
                    // null.
                    var selectedSoftware = SoftwareList.FirstOrDefault(x =>
                        x.Country == cmbContry.SelectedValue?.ToString()?.Trim() &&
                        x.ProductName == comSoftware.SelectedValue?.ToString()?.Trim() &&
                        x.Version == comVesion.SelectedValue?.ToString()?.Trim());
                    if (selectedSoftware == null)
                    {
                        MessageBox.Show("Please select all required options.");
                        return;
                    }
                    DownloadUrl = selectedSoftware.Url;
                    if (string.IsNullOrWhiteSpace(DownloadUrl))
                    {
                        MessageBox.Show("Download URL is not available.");
                        return;
                    }

                    // Update status text with software name
                    string softwareName = $"{selectedSoftware.ProductName} {selectedSoftware.Version}";
                    downloadStatus.Text = $"Please wait while {softwareName} is being downloaded...";
                    // The result is ignored, so the download proceeds even if this file was not
                    // written.
                    CreateSvIniFile(textName.Text, textPhone.Text, textEmail.Text);
                    // DownloadFileAsync reports its own errors and returns false, in which case
                    // the window stays open.
                    bool downloadSuccess = await DownloadFileAsync(DownloadUrl, SavePath);
                    if (downloadSuccess)
                    {
                        RunDownloadedFile();
                        var parentWindow = Window.GetWindow(this);
                        parentWindow?.Close();
                    }
                }
                else
                {
                    MessageBox.Show($"Failed to register user. Error: {regResult?.Message ?? "Unknown error"} (Code: {regResult?.Code}). Please try again.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An unexpected error occurred: {ex.Message}");
            }
            finally
            {
                // Restore button UI
                if (!isDownloading)
                {
                    button.IsEnabled = true;
                    button.Content = "Download";
                    button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0077C3"));
                    button.Foreground = Brushes.White;
                    button.Opacity = 1;
                    
                    // Hide progress bar and status
                    progressBar1.Visibility = Visibility.Collapsed;
                    progressPercentage.Visibility = Visibility.Collapsed;
                    downloadStatus.Visibility = Visibility.Collapsed;
                    SetControlsEnabled(true); // Enable all controls
                }
            }
        }

        /// <summary>
        /// Toggles all six inputs together and greys their backgrounds when disabled. Enabling
        /// turns on comSoftware and comVesion whether or not they hold items.
        /// </summary>
        private void SetControlsEnabled(bool isEnabled)
        {
            // Disable/enable all input controls during download
            textName.IsEnabled = isEnabled;
            textPhone.IsEnabled = isEnabled;
            textEmail.IsEnabled = isEnabled;
            cmbContry.IsEnabled = isEnabled;
            comSoftware.IsEnabled = isEnabled;
            comVesion.IsEnabled = isEnabled;

            // Update background to indicate disabled state
            var backgroundBrush = isEnabled ? Brushes.White : Brushes.LightGray;
            textName.Background = backgroundBrush;
            textPhone.Background = backgroundBrush;
            textEmail.Background = backgroundBrush;
            cmbContry.Background = backgroundBrush;
            comSoftware.Background = backgroundBrush;
            comVesion.Background = backgroundBrush;
        }

        /// <summary>
        /// Without an active download the window closes with no prompt. Choosing Yes cancels the
        /// token, which calls CancelAsync on the client; the completion handler then resolves the
        /// download as false.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only prompt if download is actively in progress
            if (isDownloading)
            {
                var result = MessageBox.Show("A download is currently in progress. Are you sure you want to cancel and exit?", 
                    "Confirm Exit", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    cancellationTokenSource?.Cancel();
                    isDownloading = false;
                }
            }
        }

        /// <summary>
        /// Downloads url to a temporary file with an event-based WebClient, bridges its completion
        /// event into a TaskCompletionSource, then moves the temp file onto outputPath. Success
        /// returns true and cancellation false. Errors, including the 30-minute overall limit, are
        /// shown in a message box and also return false.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string outputPath)
        {
            isDownloading = true;
            cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Configure ServicePointManager for HTTPS downloads
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
#pragma warning disable SYSLIB0039
                // Try to enable TLS 1.3 if available on the system
                try
                {
                    // Any failure to add this flag is ignored by the empty catch.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
                }
                catch { }
#pragma warning restore SYSLIB0039
                // TLS 1.1 is kept for backwards compatibility with legacy servers.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
                // Set default connection limit for better downloads
                ServicePointManager.DefaultConnectionLimit = 10;
                // Turning off Expect: 100-continue and Nagle avoids an extra round trip and delays
                // on small packets.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;
                ServicePointManager.CheckCertificateRevocationList = false;

                // Relative catalog URLs are joined to the API base with exactly one slash; for
                // example a base ending in "api/" and the url "/f.exe" become "api/f.exe".
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = NetworkService.ApiBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
                }

                using (var client = new CustomWebClient())
                {
                    try
                    {
                        // Applies per request to connect and to each read or write through
                        // CustomWebClient.GetWebRequest. The 30-minute wait below bounds the whole
                        // transfer.
                        client.Timeout = 300000; // 5 minutes
                        client.Headers.Add("access-token", AccessTokenMain);
                        client.Headers.Add("User-Agent", "AppManager/2.0 (Windows NT 10.0; Win64; x64) .NET/4.7.2");
                        client.Headers.Add("Accept", "*/*");
                        // Cancelling the token source, as Window_Closing does, calls CancelAsync
                        // on this client.
                        cancellationTokenSource.Token.Register(client.CancelAsync);

                        // Writing to a unique temp file keeps a partial transfer away from
                        // outputPath; only a completed download is moved into place.
                        string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tmp");
                        var tcs = new TaskCompletionSource<bool>();

                        // Looked up once here so the progress handler can name the product.
                        var selectedSoftware = SoftwareList.FirstOrDefault(x =>
                            x.Country == cmbContry.SelectedValue?.ToString()?.Trim() &&
                            x.ProductName == comSoftware.SelectedValue?.ToString()?.Trim() &&
                            x.Version == comVesion.SelectedValue?.ToString()?.Trim());

                        client.DownloadProgressChanged += (s, e) =>
                        {
                            // Dispatcher.Invoke runs the control updates on the UI thread
                            // whichever thread raises the event.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    progressBar1.Value = e.ProgressPercentage;
                                    progressPercentage.Text = $"{e.ProgressPercentage}%";
                                    
                                    // Divides by 1048576 bytes per MB; for example, 52428800 bytes
                                    // received shows as 50.0 MB.
                                    double mbDownloaded = e.BytesReceived / 1048576.0;
                                    double mbTotal = e.TotalBytesToReceive / 1048576.0;
                                    
                                    string sName = selectedSoftware != null ? $"{selectedSoftware.ProductName} {selectedSoftware.Version}" : "software";
                                    downloadStatus.Text = $"Please wait while {sName} is being downloaded...\n" +
                                        $"Downloaded: {mbDownloaded:F1} MB / {mbTotal:F1} MB";
                                }
                                catch (Exception ex)
                                {
                                }
                            });
                        };

                        client.DownloadFileCompleted += (s, e) =>
                        {
                            // Each completion runs exactly one of SetResult or SetException, which
                            // completes the task awaited below.
                            if (e.Cancelled)
                            {
                                tcs.SetResult(false);
                            }
                            else if (e.Error != null)
                            {
                                tcs.SetException(e.Error);
                            }
                            else
                            {
                                try
                                {
                                    if (File.Exists(tempPath))
                                    {

                                        // File.Move fails when the target exists, so an earlier
                                        // download at outputPath is deleted first.
                                        if (File.Exists(outputPath))
                                        {
                                            File.Delete(outputPath);
                                        }

                                        File.Move(tempPath, outputPath);
                                        tcs.SetResult(true);
                                    }
                                    else
                                    {
                                        tcs.SetException(new FileNotFoundException("Temp file not found after download"));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    tcs.SetException(ex);
                                }
                            }
                        };

                        client.DownloadFileAsync(new Uri(url), tempPath);

                        // Wait for download with timeout
                        using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(30)))
                        {
                            // Task.Delay with an infinite delay finishes only when timeoutCts
                            // fires after 30 minutes, so WhenAny returns the delay task only on
                            // timeout.
                            var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeoutCts.Token));

                            if (completedTask != tcs.Task)
                            {
                                client.CancelAsync();
                                // Reaches the outer catch, which shows the message and returns
                                // false.
                                throw new System.TimeoutException("Download timed out after 30 minutes");
                            }

                            // Awaiting rethrows any error stored with SetException, which the
                            // outer catch then reports.
                            return await tcs.Task;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Transfer errors, a missing temp file, move failures and the timeout all end here
                // as false.
                MessageBox.Show("Download error: " + ex.Message);
                return false;
            }
            finally
            {
                // Cleared on every exit so Window_Closing stops prompting and button_Click's
                // finally restores the UI.
                isDownloading = false;
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
            }
        }

        // Custom WebClient with better timeout handling
        private class CustomWebClient : WebClient
        {
            /// <summary>
            /// Default of 30 s per request; DownloadFileAsync raises it to five minutes.
            /// </summary>
            public int Timeout { get; set; } = 30000;

            /// <summary>
            /// Applied to each request the client creates. It follows redirects, uses one value for
            /// both the connect and read/write timeouts, and closes the connection after the
            /// response.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                if (request is HttpWebRequest httpRequest)
                {
                    httpRequest.AllowAutoRedirect = true;
                    httpRequest.Timeout = this.Timeout;
                    httpRequest.ReadWriteTimeout = this.Timeout;
                    httpRequest.KeepAlive = false;
                }
                return request;
            }
        }

        private void image2_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters. BitConverter gives a form
        /// like "AB-CD-...", which Replace and ToLowerInvariant turn into "abcd...".
        /// </summary>
        private string ComputeFileHash(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Checks that SavePath exists and ends in .exe, then asks the user before launching it
        /// through the shell. Declining only reports where the file is, and any launch error shows
        /// a manual-run message.
        /// </summary>
        private void RunDownloadedFile()
        {
            try
            {
                if (!File.Exists(SavePath))
                {
                    MessageBox.Show("The downloaded file is missing: " + SavePath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (Path.GetExtension(SavePath).ToLower() != ".exe")
                {
                    MessageBox.Show("The downloaded file is not a valid executable.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Compute file hash
                string fileHash = "";
                try
                {
                    // A hash failure leaves fileHash empty, which drops the file, size and hash
                    // lines from the message.
                    fileHash = ComputeFileHash(SavePath);
                }
                catch (Exception ex)
                {
                }

                // Show confirmation dialog with additional info
                string message = "The file has been downloaded successfully.\n\n";
                
                if (!string.IsNullOrEmpty(fileHash))
                {
                    message += $"File: {Path.GetFileName(SavePath)}\n";
                    message += $"Size: {new FileInfo(SavePath).Length / 1048576.0:F2} MB\n";
                    // Shows only the first 16 of the 64 hex characters.
                    message += $"SHA256: {fileHash.Substring(0, 16)}...\n\n";
                }
                
                message += "Would you like to run the installer now?\n\n";
                message += "Note: Windows may show a security prompt. This is normal for downloaded software.";
                
                MessageBoxResult result = MessageBox.Show(message, "Download Complete - Verify and Run", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Shell execution gives the installer Windows' normal launch handling,
                    // including any elevation prompt.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = SavePath,
                        UseShellExecute = true,
                        CreateNoWindow = false
                    };
                    Process.Start(startInfo);
                }
                else
                {
                    MessageBox.Show("The file was saved to:\n" + SavePath + "\n\nYou can run it manually when ready.",
                        "Download Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to start the installation. Please run the setup manually from: " + SavePath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fetches the catalog with the stored token and fills cmbContry with its distinct
        /// countries. SoftwareList is replaced only on a 200 response with a body. On failure two
        /// country names are added but SoftwareList stays empty, so choosing either lists no
        /// products.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Console.WriteLine("[DEBUG] UserControl Loaded. Fetching Software List...");
                // networkService is assigned in the constructor.
                if (networkService == null)
                {
                    Console.WriteLine("[ERROR] NetworkService is null");
                    MessageBox.Show("Service initialization failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var catalogResult = await networkService.FetchProductCatalog(new ProductCatalog { AuthToken = AccessTokenMain });

                if (catalogResult != null && catalogResult.Code == 200 && catalogResult.Response != null)
                {
                    SoftwareList = catalogResult.Response;
                    Console.WriteLine($"[DEBUG] Received {SoftwareList.Count} software entries.");
                    foreach (var item in SoftwareList.Select(x => x.Country).Distinct().ToList())
                    {
                        cmbContry.Items.Add(item);
                        Console.WriteLine("[DEBUG] Added Country: " + item);
                    }
                }
                else
                {
                    Console.WriteLine($"[ERROR] Failed to fetch Software List. API Response Code: {catalogResult?.Code}, Message: {catalogResult?.Message}");
                    MessageBox.Show($"Failed to load software list from API.\n\nError: {catalogResult?.Message ?? "Unknown error"}\n\nThe application will continue with demo data.", 
                        "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    
                    // For testing purposes, add hardcoded data if API fails
                    cmbContry.Items.Add("United States");
                    cmbContry.Items.Add("Canada");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Exception in UserControl_Loaded: " + ex.Message);
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
