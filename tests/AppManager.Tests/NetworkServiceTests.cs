/*
 * These tests check that the request and answer models in DataModels use the server's JSON names,
 * with no server running. Requests are serialized with Newtonsoft and parsed into a JObject so
 * each wire name can be looked up directly. Answers are deserialized from literal strings shaped
 * as {"status", "message", "response"}, the shape the stub server returns. Only the base-URL test
 * depends on configuration.
 */
using AppManager.Model;
using AppManager.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppManager.Tests
{
    public class NetworkServiceTests
    {
        [Fact]
        public void Base_url_comes_from_BaseAPIEndpoint_in_App_config()
        {
            // The expected value ends with a slash and matches the address the stub server is told
            // to listen on, so changing the configured endpoint or the stub's --urls means
            // changing this too.
            Assert.Equal("http://127.0.0.1:5080/", NetworkService.ApiBaseUrl);
        }

        [Fact]
        public void Access_token_request_and_answer_use_the_server_names()
        {
            var request = JObject.Parse(JsonConvert.SerializeObject(new DataModels.AuthTokenRequest { machine_id = "PC_1" }));
            var answer = JsonConvert.DeserializeObject<DataModels.AuthTokenRequest.response>(
                "{\"status\":200,\"message\":\"ok\",\"response\":\"tok\"}");

            Assert.Equal("PC_1", (string)request["machine_id"]);
            // In the access-token answer, "status" maps to Code and the plain string in "response"
            // maps to AuthToken.
            Assert.Equal(200, answer.Code);
            Assert.Equal("tok", answer.AuthToken);
        }

        [Fact]
        public void Registration_sends_hyphenated_token_and_reads_underscored_one()
        {
            var request = JObject.Parse(JsonConvert.SerializeObject(new DataModels.UserRegistration
            {
                AccessToken = "tok", customer_name = "Ann", email = "a@b.c", phone = "1", serial_key = "key"
            }));
            var answer = JsonConvert.DeserializeObject<DataModels.UserRegistration.response>(
                "{\"status\":200,\"message\":\"User already exist\",\"response\":{\"user_token_id\":\"u1\",\"access_token\":\"a1\"}}");

            Assert.Equal("tok", (string)request["access-token"]);
            Assert.Equal("key", (string)request["serial_key"]);
            // A null here shows the token is written only under its hyphenated wire name, not also
            // under the C# property name.
            Assert.Null(request["AccessToken"]);
            Assert.Equal("User already exist", answer.Message);
            // The server sends the token back as access_token inside the nested response object,
            // although the request sent it as access-token. Both spellings must stay as they are.
            Assert.Equal("u1", answer.Response.UserTokenId);
            Assert.Equal("a1", answer.Response.AccessToken);
        }

        [Fact]
        public void Catalog_entries_are_read_from_the_server_names()
        {
            var request = JObject.Parse(JsonConvert.SerializeObject(new DataModels.ProductCatalog { AuthToken = "tok" }));
            var answer = JsonConvert.DeserializeObject<DataModels.ProductCatalog.response>(
                "{\"status\":200,\"message\":\"ok\",\"response\":[{\"software_name\":\"P\",\"version\":\"1\",\"country\":\"Canada\",\"url\":\"downloads/setup.exe\"}]}");

            Assert.Equal("tok", (string)request["access-token"]);
            // Assert.Single fails if the array has zero or several entries, and otherwise returns
            // the one entry.
            var entry = Assert.Single(answer.Response);
            Assert.Equal("P", entry.ProductName);
            Assert.Equal("1", entry.Version);
            Assert.Equal("Canada", entry.Country);
            // Url is kept as the relative path the server sent. Deserializing does not resolve it
            // against the base URL.
            Assert.Equal("downloads/setup.exe", entry.Url);
        }
    }
}
