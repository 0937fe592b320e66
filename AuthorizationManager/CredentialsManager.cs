/*
 * Gets a bearer token by posting form-encoded credentials to the token endpoint under
 * authorizationRoot, and attaches it to outgoing GET and POST requests. Get and PostContent call
 * ApplyAuthorization, which calls GetAccessToken. GetAccessToken signs in again when there is no
 * token or the token expires within the lead time. Each successful Login cancels any pending
 * refresh, stores the new token, schedules a background refresh through StartRefreshTimer and then
 * loads UserInfo through Get. Login(UserCredentials) swaps the stored credentials before signing
 * in; otherwise the constructor's credentials are used.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Headers;

namespace AuthorizationManager
{
    public class CredentialsManager
    {
        #region Private Members

        private string authorizationRoot;
        /// <summary>
        /// Holds the latest refresh task; it is assigned and started but not read afterwards.
        /// </summary>
        private Task refreshLogin;

        /// <summary>
        /// Replaced by each StartRefreshTimer call and cancelled at the start of Login, so only the
        /// newest scheduled refresh can still fire.
        /// </summary>
        private CancellationTokenSource refreshCancellationSource;
        private UserProperties userInfo;
        #endregion
        /// <summary>
        /// No request is made here; the first sign-in happens lazily on the first Get, PostContent
        /// or GetAccessToken.
        /// </summary>
        public CredentialsManager(UserCredentials userInfo,  string authorizationRoot)
        {

            UserCredentials = userInfo;
            this.authorizationRoot = authorizationRoot;
        }
       
        #region Private Properties
        private string TokenEndPoint
        {
            get
            {
                return string.Format("{0}/{1}", authorizationRoot, "token");
            }
        }
        private string UserInfoEndpoint
        {
            get
            {
                return string.Format("{0}/{1}", authorizationRoot, "api/user/information");
            }
        }
        private UserCredentials UserCredentials { get; set; }
        /// <summary>
        /// Null until the first sign-in, which makes the next GetAccessToken call sign in.
        /// </summary>
        public Token SecurityToken { get; set; }
        #endregion
        public UserProperties UserInfo
        {
            get { return userInfo;}
            private set { userInfo = value; }
        }
        #region Public Methods
        
        /// <summary>
        /// Authorization is applied before the request and may itself trigger a sign-in; the client
        /// is disposed after the response arrives, but the returned response is not.
        /// </summary>
        public async Task<HttpResponseMessage> Get(string url)
        {
            using (var webClient = new HttpClient())
            {
                await ApplyAuthorization(webClient);
                webClient.Timeout = TimeSpan.FromMinutes(10);
                return await webClient.GetAsync(url);
            }
        }
        /// <summary>
        /// The caller chooses the timeout, unlike Get, which fixes it at ten minutes.
        /// </summary>
        public async Task<HttpResponseMessage> PostContent(string url, HttpContent content,TimeSpan timeOut)
        {
            using (var webClient = new HttpClient())
            {
                webClient.Timeout = timeOut;
                await ApplyAuthorization(webClient);
                return await webClient.PostAsync(url, content);
            }
        }
        /// <summary>
        /// The header goes on the client's defaults, so every request sent from this client carries
        /// it.
        /// </summary>
        private async Task ApplyAuthorization(HttpClient webClient)
        {
            var accessToken = await GetAccessToken();
            webClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        /// <summary>
        /// The order after a 200 response matters: the token must be stored before
        /// StartRefreshTimer reads its expiry and before GetUserInfo's Get needs it. Any other
        /// status raises UnauthorizedAccessException.
        /// </summary>
        public async Task Login()
        {
            using (HttpClient postClient = new HttpClient())
            {
                try
                {
                    if (refreshCancellationSource != null)
                    {
                        refreshCancellationSource.Cancel();
                    }
                    postClient.BaseAddress = new Uri(TokenEndPoint);
                    // These pairs become the form body posted to the token endpoint.
                    System.Collections.Generic.KeyValuePair<string, string>[] info = UserCredentials.GetLoginInfo();
                    postClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));
                    var formContent = new FormUrlEncodedContent(info);

                    HttpResponseMessage response = await postClient.PostAsync(postClient.BaseAddress, formContent);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new UnauthorizedAccessException("Login attempt failure.");
                    }
                    else
                    {
                        var result = response.Content.ReadAsStringAsync().Result;
                        SecurityToken = JsonConvert.DeserializeObject<Token>(result);
                        StartRefreshTimer();
                        await GetUserInfo();
                    }
                } catch (Exception ex)
                {
                    throw ex;
                }
                
            }
        }
        /// <summary>
        /// Keys missing from the response become empty strings; the JSON keys FirstName and
        /// LastName fill Firstname and Lastname.
        /// </summary>
        public async Task GetUserInfo()
        {
            var response = await Get(UserInfoEndpoint);
            var dictionary = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(response.Content.ReadAsStringAsync().Result);
            UserInfo = new UserProperties
            {
                UserName = dictionary.ContainsKey("UserName") ? dictionary["UserName"] : "",
                Role = dictionary.ContainsKey("Role") ? dictionary["Role"] : "",
                Firstname = dictionary.ContainsKey("FirstName") ? dictionary["FirstName"] : "",
                Lastname = dictionary.ContainsKey("LastName") ? dictionary["LastName"] : "",
                UserId = dictionary.ContainsKey("UserId") ? dictionary["UserId"] : ""
            };
        }
        /// <summary>
        /// Minutes before expiry at which a token counts as stale, both here and in the refresh
        /// timer.
        /// </summary>
        private int refreshLeadTime = 5;
        public async Task<string> GetAccessToken()
        {
            // With expiry at 10:00, a call at 9:56 compares 10:01 against 10:00 and signs in
            // again; a call at 9:54 reuses the token.
            if (SecurityToken == null || SecurityToken.expires <= DateTime.Now.AddMinutes(refreshLeadTime))
            {
                await Login();
            }
            return SecurityToken.access_token;
        }
        public async Task Login(UserCredentials credentials)
        {
            UserCredentials = credentials;
            await Login();
        }
        private void StartRefreshTimer(TimeSpan retryDelay = default(TimeSpan))
        {
            refreshCancellationSource = new CancellationTokenSource();
            var token = refreshCancellationSource.Token;
            // A later sign-in cancels the token, which ends this delay without a sign-in.
            refreshLogin = new Task(async () =>
            {
                // With expiry at 10:00 and a 5 minute lead, the refresh is due at 9:55; a time
                // already past clamps to the retry delay (zero unless a refresh failed).
                var timeToRefresh = SecurityToken.expires.AddMinutes(-1 * refreshLeadTime);
                // Negative when the refresh time has already passed.
                var dueTime = timeToRefresh - DateTime.Now;
                if (dueTime < retryDelay)
                {
                    dueTime = retryDelay;
                }
                // The delay is passed as whole milliseconds through an int cast, so one past the
                // int range (about 24.8 days) is cut to it and the token is renewed early.
                try
                {
                    await Task.Delay((int)Math.Min(dueTime.TotalMilliseconds, int.MaxValue), token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                try
                {
                    // A successful Login cancels this timer's source and starts a fresh timer, so
                    // refreshes chain from one token to the next.
                    await Login();
                }
                catch
                {
                    // A failed refresh is tried again a minute later while the token still holds.
                    if (SecurityToken.expires > DateTime.Now)
                    {
                        StartRefreshTimer(TimeSpan.FromMinutes(1));
                    }
                }
            }, refreshCancellationSource.Token);
            try
            {
                refreshLogin.Start();
            }
            catch (TaskCanceledException) // swallow cancel exception
            {
            }

        }
        #endregion
    }
}
