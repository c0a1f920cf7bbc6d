/*
 * Sends the app's three POST calls to the service and turns each reply into a DataModels response
 * object. The base URL is read from the BaseAPIEndpoint app setting and cached in a static field.
 * The access token sits in a static field that MainWindow sets after RequestAuthToken succeeds, so
 * every instance shares both. Each call rebuilds its headers, posts the request as UTF-8 JSON,
 * reads the body as a string, rejects a body starting with "<" as HTML, and otherwise deserializes
 * it. Failures are logged to the console and mostly shown in a message box, and a response object
 * is returned rather than an exception thrown.
 */
using AppManager.Model;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace AppManager.Services
{
    public class NetworkService
    {
        /// <summary>
        /// Each instance has its own client; its default headers are cleared and refilled at the
        /// start of every call, so the token current at call time is the one sent.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Null until ApiBaseUrl is first read; after that it holds the trimmed setting or the
        /// fallback URL.
        /// </summary>
        private static string _apiBaseUrl;
        /// <summary>
        /// Empty means no access-token header is sent; any non-blank value is added to every later
        /// request from any instance.
        /// </summary>
        public static string AuthorizationToken = "";

        public static string ApiBaseUrl
        {
            get
            {
                // LoadApiConfiguration never returns null, so after the first read the cached
                // value is reused.
                if (_apiBaseUrl == null)
                {
                    _apiBaseUrl = LoadApiConfiguration();
                }
                return _apiBaseUrl;
            }
        }

        private static string LoadApiConfiguration()
        {
            try
            {
                // AppSettings yields null when the key is absent, and the blank check below sends
                // that case to the fallback.
                string endpoint = System.Configuration.ConfigurationManager.AppSettings["BaseAPIEndpoint"];
                Console.WriteLine($"[INFO] Loading API Configuration: {endpoint}");

                if (string.IsNullOrWhiteSpace(endpoint))
                {
                    Console.WriteLine("[WARNING] API Configuration is missing in App.config, using default");
                    return "https://service.example/";
                }

                // Trimming lets padded values work. A base path ending in /v1 without a trailing
                // slash loses that segment when combined, so calls go to /api/add-user; with /v1/
                // they go to /v1/api/add-user.
                return endpoint.Trim();
            }
            catch (Exception ex)
            {
                // A failure while reading configuration also falls back to the default, so a
                // configuration error does not surface to callers.
                Console.WriteLine($"[ERROR] Configuration load failed: {ex.Message}");
                return "https://service.example/"; // Production fallback
            }
        }

        /// <summary>
        /// These are relative paths without a leading slash, so they resolve under the base URL's
        /// path rather than replacing it.
        /// </summary>
        public static string auth_endpoint => "api/get-access-token";
        public static string registration_endpoint => "api/add-user";
        public static string catalog_endpoint => "api/get-software";

        public NetworkService()
        {
            // ServicePointManager.SecurityProtocol is process-wide, so these settings hold for
            // every later connection made through it, not only for this client. If anything throws
            // after httpClient is created, the outer catch replaces it with a client that has no
            // default headers.
            try
            {
                // Configure TLS 1.2/1.3 for secure communication
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                try
                {
                    // Try to enable TLS 1.3 if available
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
                }
                catch { } // Ignore if TLS 1.3 not available

                // Initialize HTTP client with proper configuration
                httpClient = new HttpClient();

                // Set authorization header if token exists
                if (!string.IsNullOrWhiteSpace(AuthorizationToken))
                {
                    // These headers last only until the first call, because every call method
                    // clears and re-adds them.
                    httpClient.DefaultRequestHeaders.Add("access-token", AuthorizationToken);
                }

                // Set user agent for better debugging
                try
                {
                    var userAgent = GenerateUserAgent();
                    // Adding a header validates its value and throws on a malformed one, which is
                    // why this step has its own catch.
                    if (!string.IsNullOrWhiteSpace(userAgent))
                    {
                        httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
                    }
                }
                catch (Exception)
                {
                    // Ignore if user agent setting fails
                }
            }
            catch (Exception)
            {
                // If initialization fails, create basic HttpClient
                httpClient = new HttpClient();
            }
        }

        private string GenerateUserAgent()
        {
            // With OS version 10.0 and runtime version 4.0.30319.42000 this yields "AppManager/2.0
            // (Windows NT 10.0; .NET 4.0.30319.42000)".
            return $"AppManager/2.0 (Windows NT {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}; .NET {Environment.Version})";
        }

        public async Task<DataModels.AuthTokenRequest.response> RequestAuthToken(DataModels.AuthTokenRequest requestData)
        {
            // Default object with Code 0 and a null AuthToken. It is returned as is when an
            // exception is caught, so MainWindow's check for 200 fails and the token is left
            // unchanged.
            var apiResponse = new DataModels.AuthTokenRequest.response();

            try
            {
                // Update headers for POST request
                httpClient.DefaultRequestHeaders.Clear();
                if (!string.IsNullOrWhiteSpace(AuthorizationToken))
                {
                    httpClient.DefaultRequestHeaders.Add("access-token", AuthorizationToken);
                }
                httpClient.DefaultRequestHeaders.Add("User-Agent", GenerateUserAgent());

                var content = new StringContent(JsonConvert.SerializeObject(requestData), System.Text.Encoding.UTF8, "application/json");
                // Resolves auth_endpoint against ApiBaseUrl as shown at LoadApiConfiguration; an
                // invalid base URL throws here and lands in the general catch.
                var targetUri = new Uri(new Uri(ApiBaseUrl), auth_endpoint);

                Console.WriteLine($"[INFO] Requesting authentication from: {targetUri}");

                // The body is read and parsed whatever the HTTP status, so success is decided only
                // by the status field inside the JSON.
                var serverResponse = await (await httpClient.PostAsync(targetUri, content).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);

                Console.WriteLine($"[INFO] Server Response received ({serverResponse.Length} chars)");

                // A leading "<" after trimming is taken as an HTML error page; the full body is
                // shown to the user and a synthetic Code 500 is returned.
                if (serverResponse.Trim().StartsWith("<"))
                {
                    Console.WriteLine("[ERROR] Server returned HTML instead of JSON.");
                    MessageBox.Show("Invalid server response received.\n\nDetails: " + serverResponse, "Communication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new DataModels.AuthTokenRequest.response { Code = 500, Message = "Invalid Server Response" };
                }

                // A JSON null body deserializes to null, which is why MainWindow reads Code with
                // ?.; malformed JSON throws and is reported by the general catch.
                apiResponse = JsonConvert.DeserializeObject<DataModels.AuthTokenRequest.response>(serverResponse);
            }
            catch (HttpRequestException ex)
            {
                // This handler is tried before the general one so that connection failures get a
                // network-specific message; both handlers fall through to return the default
                // object.
                Console.WriteLine($"[ERROR] Network issue: {ex.Message}");
                MessageBox.Show("Connection failed! Please verify your network settings.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Unexpected issue: {ex.Message}");
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return apiResponse;
        }

        public async Task<DataModels.UserRegistration.response> CreateUserProfile(DataModels.UserRegistration profileData)
        {
            var apiResponse = new DataModels.UserRegistration.response();

            try
            {
                // Update headers for POST request
                httpClient.DefaultRequestHeaders.Clear();
                if (!string.IsNullOrWhiteSpace(AuthorizationToken))
                {
                    httpClient.DefaultRequestHeaders.Add("access-token", AuthorizationToken);
                }
                httpClient.DefaultRequestHeaders.Add("User-Agent", GenerateUserAgent());

                var content = new StringContent(JsonConvert.SerializeObject(profileData), System.Text.Encoding.UTF8, "application/json");
                var targetUri = new Uri(new Uri(ApiBaseUrl), registration_endpoint);

                Console.WriteLine($"[INFO] Creating user profile at: {targetUri}");

                var serverResponse = await (await httpClient.PostAsync(targetUri, content).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);

                Console.WriteLine($"[INFO] Server Response received ({serverResponse.Length} chars)");

                if (serverResponse.Trim().StartsWith("<"))
                {
                    Console.WriteLine("[ERROR] Server returned HTML instead of JSON.");

                    // Check if it's a duplicate entry error (HTML formatted)
                    if (serverResponse.Contains("Duplicate entry") && serverResponse.Contains("serial_key"))
                    {
                        Console.WriteLine("[INFO] Duplicate serial key detected in HTML error response");
                        return new DataModels.UserRegistration.response {
                            Code = 500,
                            Message = "Duplicate entry for serial_key - Device may already be registered"
                        };
                    }

                    // For other server errors, show user-friendly message
                    MessageBox.Show("Server error occurred. The device may already be registered.\n\nPlease try again or contact support if the issue persists.", "Registration Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return new DataModels.UserRegistration.response { Code = 500, Message = "Invalid Server Response" };
                }

                apiResponse = JsonConvert.DeserializeObject<DataModels.UserRegistration.response>(serverResponse);

                // A failed or null result is only logged and is still returned, so callers must
                // check Code themselves; a null result is logged as code 0.
                if (apiResponse == null || apiResponse.Code != 200)
                {
                    Console.WriteLine($"[ERROR] Profile creation failed. Response Code: {apiResponse?.Code ?? 0}");
                }
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"[ERROR] Network issue: {ex.Message}");
                MessageBox.Show("Connection failed! Please verify your network settings.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Unexpected issue: {ex.Message}");
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return apiResponse;
        }

        public async Task<DataModels.ProductCatalog.response> FetchProductCatalog(DataModels.ProductCatalog catalogRequest)
        {
            var apiResponse = new DataModels.ProductCatalog.response();

            try
            {
                // Update headers for POST request
                httpClient.DefaultRequestHeaders.Clear();
                if (!string.IsNullOrWhiteSpace(AuthorizationToken))
                {
                    httpClient.DefaultRequestHeaders.Add("access-token", AuthorizationToken);
                }
                httpClient.DefaultRequestHeaders.Add("User-Agent", GenerateUserAgent());

                // Serialize request data
                var serializedRequest = JsonConvert.SerializeObject(catalogRequest);
                var content = new StringContent(serializedRequest, System.Text.Encoding.UTF8, "application/json");

                // Build target URI with validation
                Uri targetUri;
                try
                {
                    string baseUrl = ApiBaseUrl;
                    // ApiBaseUrl falls back to a default instead of returning a blank value, but a
                    // blank value here would return Configuration error before anything is sent.
                    if (string.IsNullOrWhiteSpace(baseUrl))
                    {
                        Console.WriteLine("[ERROR] API Base URL is empty");
                        return new DataModels.ProductCatalog.response { Code = 500, Message = "Configuration error" };
                    }
                    targetUri = new Uri(new Uri(baseUrl), catalog_endpoint);
                }
                catch (Exception ex)
                {
                    // A malformed base URL throws here and is returned as Code 500 with the
                    // exception text in Message, without a message box.
                    Console.WriteLine($"[ERROR] Invalid URI: {ex.Message}");
                    return new DataModels.ProductCatalog.response { Code = 500, Message = $"Invalid URL format: {ex.Message}" };
                }

                Console.WriteLine($"[INFO] Fetching product catalog from: {targetUri}");
                Console.WriteLine($"[INFO] Request Data: {serializedRequest.Length} chars");

                var serverResponse = await (await httpClient.PostAsync(targetUri, content).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);

                // Unlike the other calls, this logs the full body, not just its length.
                Console.WriteLine($"[INFO] Server Response: {serverResponse}");

                if (serverResponse.Trim().StartsWith("<"))
                {
                    Console.WriteLine("[ERROR] Server returned HTML instead of JSON.");
                    // Caps the dialog text. An 800-character body shows its first 500 characters
                    // followed by "...", while a 500-character body is shown whole.
                    var shortResponse = serverResponse.Length > 500 ? serverResponse.Substring(0, 500) + "..." : serverResponse;
                    MessageBox.Show($"Invalid server response received.\n\nThe server at {targetUri} returned HTML instead of JSON data.\n\nThis usually means:\n- The API endpoint doesn't exist\n- The server is misconfigured\n- Authentication is required\n\nFirst 500 chars of response:\n{shortResponse}", "Communication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new DataModels.ProductCatalog.response { Code = 500, Message = "Invalid Server Response" };
                }

                // Response stays null when the JSON has no response field, and a JSON null body
                // makes the whole result null.
                apiResponse = JsonConvert.DeserializeObject<DataModels.ProductCatalog.response>(serverResponse);
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"[ERROR] Network issue: {ex.Message}");
                MessageBox.Show("Connection failed! Please verify your network settings.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Unexpected issue: {ex.Message}");
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return apiResponse;
        }
    }
}
