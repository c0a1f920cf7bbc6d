/*
 * Holds the request and response shapes exchanged with the service as JSON through
 * Newtonsoft.Json. Each request class nests its own response class. JsonProperty attributes map
 * wire names such as status, message and response onto the C# names, and properties without an
 * attribute are serialized under their own names, such as machine_id. SaveConfig and
 * ConfigurationData carry no attributes.
 */
using AppManager.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AppManager.Model
{
    public class DataModels
    {
        public class SaveConfig
        {
            public string UserToken { get; set; }
            public string AccessToken { get; set; }
            public string DeviceId { get; set; }
        }

        public class ConfigurationData
        {
            public string SessionId { get; set; }
            public string AuthToken { get; set; }
            public string MachineIdentifier { get; set; }
        }

        public class AuthTokenRequest
        {
            /// <summary>
            /// Serialized as {"machine_id": ...} and posted to the access token endpoint;
            /// MainWindow fills it from IdentifierHelper.GetDeviceId().
            /// </summary>
            public string machine_id { get; set; }

            public class response
            {
                /// <summary>
                /// Code stays 0 when the body has no status field, the same value as the default
                /// object NetworkService returns after an exception, and MainWindow treats only 200
                /// as success.
                /// </summary>
                [JsonProperty("status")]
                public int Code { get; set; }
                [JsonProperty("message")]
                public string Message { get; set; }
                [JsonProperty("response")]
                public string AuthToken { get; set; }
            }
        }

        public class UserRegistration
        {
            /// <summary>
            /// Sends the token in the body under the hyphenated key access-token, alongside the
            /// access-token header that NetworkService adds when a token is set.
            /// </summary>
            [JsonProperty("access-token")]
            public string AccessToken { get; set; }
            public string customer_name { get; set; }
            public string email { get; set; }
            public string phone { get; set; }
            public string pc_name { get; set; }
            public string ip_address { get; set; }
            public string serial_key { get; set; }
            public string software_name { get; set; }
            public string software_version { get; set; }
            public string address { get; set; }

            public class data
            {
                [JsonProperty("user_token_id")]
                public string UserTokenId { get; set; }
                [JsonProperty("access_token")]
                public string AccessToken { get; set; }
            }

            public class response
            {
                [JsonProperty("status")]
                public int Code { get; set; }
                [JsonProperty("message")]
                public string Message { get; set; }
                /// <summary>
                /// Here the response field is an object holding user_token_id and access_token,
                /// unlike the plain string in the auth token response.
                /// </summary>
                [JsonProperty("response")]
                public data Response { get; set; }
            }
        }

        /// <summary>
        /// Product catalog request model
        /// </summary>
        public class ProductCatalog
        {
            [JsonProperty("access-token")]
            public string AuthToken { get; set; }

            public class Data
            {
                [JsonProperty("software_name")]
                public string ProductName { get; set; }

                [JsonProperty("version")]
                public string Version { get; set; }

                [JsonProperty("country")]
                public string Country { get; set; }

                [JsonProperty("url")]
                public string Url { get; set; }
            }

            public class response
            {
                [JsonProperty("status")]
                public int Code { get; set; }

                [JsonProperty("message")]
                public string Message { get; set; }

                /// <summary>
                /// Null when the body lacks a response field, so check it before iterating.
                /// </summary>
                [JsonProperty("response")]
                public List<Data> Response { get; set; }
            }
        }
    }
}
