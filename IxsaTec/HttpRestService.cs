/*
 * Wraps REST calls behind one shared instance: Login builds a CredentialsManager, and every
 * authorized GET and POST goes through it afterwards, so Login has to finish first. The Get*
 * methods all pass through GetResponse, which turns a non-success status into an ApiException
 * built by CreateApiException. Any other failure there becomes a NoInternetException or a
 * WebException, depending on the device's connectivity. SendDataUnauthorized skips the credentials
 * and posts with a short-lived HttpClient of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AuthorizationManager;
using SoldeVo;
using IxsaTec.Settings;
using IxsaTec.CustomExceptions;
using Newtonsoft.Json;
using Plugin.Connectivity;

namespace IxsaTec
{
    public class HttpRestService
    {
        /// <summary>
        /// These are public static fields that are not readonly, so any caller can replace the text
        /// at run time.
        /// </summary>
        public static string UnableToConnectMessage = "Please make sure you have an internet connection and try again.";
        public static string FailedToRetrieveDataMessage = "Unable to retrieve the requested information. Please verify you have permission to access this content.";
        public static string UnableToRetrieveTitle = "Unable to retrieve data";
        public static string UnableToConnectTitle = "Unable to connect";

        /// <summary>
        /// An HttpClient is created the first time this Singleton is instantiated.
        /// </summary>
        private HttpRestService()
        {
            Client = new HttpClient();
        }

        /// <summary>
        /// The instance is created eagerly at type initialization, so every caller shares the one
        /// CredentialsManager held here.
        /// </summary>
        static HttpRestService instance = new HttpRestService();

        public CredentialsManager CredentialsManager { get; set; }

        public static HttpRestService Instance
        {
            get { return instance; }
        }

        private HttpClient Client
        {
            get;
            set;
        }

        public async Task Login(string username, string password)
        {
            try
            {
                var credentials = new UserCredentials(username, password);
                // The new manager is stored before its Login is awaited. If that call fails, the
                // property still holds it and not the earlier one.
                CredentialsManager = new CredentialsManager(credentials, GlobalConfig.WebRoot);
                await CredentialsManager.Login();
            }
            catch (Exception e)
            {
                // Whatever the failure, it is reported as NoInternetException when the device has
                // no connection; otherwise the original exception is rethrown.
                if (CrossConnectivity.Current.IsConnected == false)
                {
                    throw new NoInternetException();
                }
                else
                {
                    throw e;
                }
            }
        }

        public async Task<HttpResponseMessage> GetDataResponse(string uri)
        {
            return await GetResponse(uri);
        }

        /// <summary>
        /// A non-success status never reaches deserialization, because GetResponse throws first.
        /// </summary>
        public async Task<T> GetData<T>(string uri)
        {
            var response = await GetResponse(uri);

            //Retrieve the Json response     
            string jsonResult = response.Content.ReadAsStringAsync().Result;
            //Deserialize data
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,

            };
            // MissingMemberHandling.Ignore skips JSON properties with no matching member of T
            // instead of raising an error.
            return JsonConvert.DeserializeObject<T>(jsonResult, settings);
        }

        public async Task<List<T>> GetDataList<T>(string uri)
        {
            var response = await GetResponse(uri);

            //Retrieve the Json response     
            string jsonResult = response.Content.ReadAsStringAsync().Result;
            //Deserialize data
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
            // The body must be a JSON array; each element is mapped to T under the same lenient
            // member rule as GetData.
            return JsonConvert.DeserializeObject<List<T>>(jsonResult, settings);
        }

        public async Task<byte[]> GetDataByte(string uri)
        {
            var response = await GetResponse(uri);

            return response.Content.ReadAsByteArrayAsync().Result;
        }

        public async Task<string> GetDataString(string uri)
        {
            var response = await GetResponse(uri);

            return await response.Content.ReadAsStringAsync();
        }
        /// <summary>
        /// This path carries no credentials. A non-success status is returned to the caller rather
        /// than thrown.
        /// </summary>
        public async Task<HttpResponseMessage> SendDataUnauthorized(string uri, string dataAsJson)
        {
            try
            {
                var jsonContent = new StringContent(dataAsJson, Encoding.UTF8, "application/json");

                using (HttpClient webClient = new HttpClient())
                {
                    // The 30-second limit surfaces as a TaskCanceledException, which the catch
                    // below rewraps.
                    webClient.Timeout = new TimeSpan(0, 0, 30);

                    return await webClient.PostAsync(uri, jsonContent);
                }
            }
            catch (TaskCanceledException e)
            {
                throw new Exception("Web request timed out.", e);
            }
        }

        public async Task<HttpResponseMessage> SendDataAuthorized(string uri, string dataAsJson)
        {

            // With no prior Login there is no manager to sign the request, so the call is refused
            // before any content is built.
            if (CredentialsManager == null)
            {
                throw new UnauthorizedAccessException();
            }

            var jsonContent = new StringContent(dataAsJson, Encoding.UTF8, "application/json");

            return await CredentialsManager.PostContent(uri, jsonContent, new TimeSpan(0, 0, 30));
            
        }

        /// <summary>
        /// Reads two error body shapes. In the first, a ModelState object maps each field to a list
        /// of messages. In the second, a flat object maps names to strings. Message is read but
        /// never used.
        /// </summary>
        public static ApiException CreateApiException(HttpResponseMessage response)
        {
            var json_string = response.Content.ReadAsStringAsync().Result; //content
            var errorTemplate = new
            {
                Message = "",
                ModelState = new Dictionary<string, string[]>()
            };
             
            // A body that is not such JSON (an HTML error page, nested objects) reads as nothing,
            // so the ApiException still reaches the caller.
            var lenient = new JsonSerializerSettings { Error = (sender, args) => args.ErrorContext.Handled = true };
            var jsonResult = JsonConvert.DeserializeAnonymousType(json_string, errorTemplate, lenient); //result
            var resultsException = new ApiException(response); //create exception
            // Example: ModelState {"Email":["Required","Invalid"],"Name":["Too long"]} yields
            // Data[0]="Required. Invalid" and Data[1]="Too long".
            if (jsonResult?.ModelState != null)
            {
                var errors = jsonResult.ModelState.Select(kvp => string.Join(". ", kvp.Value));
                for (int i = 0; i < errors.Count(); i++)
                {
                    // Wrap the errors up into the base Exception.Data Dictionary
                    resultsException.Data.Add(i, errors.ElementAt(i));
                }
            }
            else
            {
                // Reached when ModelState is absent or the body could not be read. With the same
                // lenient settings, a body that is not a flat string map also gives no entries.
                var errors = JsonConvert.DeserializeObject<Dictionary<string, string>>(json_string, lenient); //add content
                if (errors != null)
                {
                    foreach (var item in errors)
                    {
                        resultsException.Data.Add(item.Key, item.Value);
                    }
                }
            }
            return resultsException;
        }

        // The method generates a Query String from a Dictionary
        public static string ToQueryString(Dictionary<string, string> parameters)
        {
            var array = parameters.Keys.Select(key =>
                $"{WebUtility.UrlEncode(key)}={WebUtility.UrlEncode(parameters[key])}").ToArray();
            return "?" + string.Join("&", array);
        }

        private async Task<HttpResponseMessage> GetResponse(string uri)
        {
            try
            {                
                // This dereferences CredentialsManager, so Login must have set it first.
                var response = await CredentialsManager.Get(uri);
                if (!response.IsSuccessStatusCode)
                {
                    throw CreateApiException(response);
                }

                return response;
            }
            //Api threw an exception
            catch (ApiException apiEx)
            {
                //pass it up to the view model layer
                throw apiEx;
            }
            //Mobile app threw an exception
            catch (Exception)
            {
                // The original exception is not kept as an inner exception, so callers only learn
                // whether the device was offline.
                if (CrossConnectivity.Current.IsConnected == false)
                {
                    throw new NoInternetException();
                }
                else
                {
                    throw new WebException();
                }
            }

        }
    }
}
