/*
 * Talks to a server with HTTP GET requests that return JSON. Connect logs in and keeps the
 * 32-character reply as ClientId, which GetWorkItemCount then sends with each request.
 * CheckSystem, DisConnect and GetWorkItemCount address the host stored in App.global, so HostName
 * must be saved there before they are called. Every call goes through doRequest, which uses one
 * shared CookieContainer so that cookies set at login are sent with later requests. doRequest also
 * shows LoginPage when a response arrives with a status other than OK.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;

using Newtonsoft.Json;
using RenleVia.V5.Services;
using RenleVia.V5.Utils;

using Xamarin.Forms;

namespace RenleVia.V5.ViewModels
{
    public class PaperworkConnect: IDisposable
    {
        public bool Connected = false;
        /// <summary>
        /// Lets GetWorkItemCount absorb one failure by returning 0; the flag is reset by the next
        /// successful count.
        /// </summary>
        private bool firstTimeout = false;

        public string ClientId { get; set; } =  "";

        public bool SSLEnable = true;

        private CookieContainer cookieContainer = new CookieContainer();

        public bool Connect(string host, string loginName, string password, ref string Message)
        {
            // Only the login name is escaped; the password is inserted as given, so the caller
            // must pass it already URL-safe.
            string url = string.Format("{0}/Account/LoginSession?loginname={1}&password={2}&platform=Mobile", host, Uri.EscapeDataString(loginName), password);

            string str = JsonConvert.DeserializeObject<string>(doRequest(url, 15));
            // The reply is treated as a session id only when it is exactly 32 characters long; any
            // other string is returned to the caller as the error message.
            if (str.Length == 32)
            {
                App.IsActive = true;

                ClientId = str;
                Message = "";
                Connected = true;
                return true;
            }
            else
            {
                Connected = false;
                ClientId = "";
                Message = str;
                return false;
            }
        }

        public bool CheckSystem()
        {

            try
            {
                string url = string.Format("{0}/Account/IsAlive", App.global.Get("HostName", ""));
                // A 1-second timeout keeps the check short, and every failure, including a
                // timeout, gives false.
                if (JsonConvert.DeserializeObject<string>(doRequest(url, 1)) == "Alive")
                    return true;
            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }

        public void DisConnect()
        {
            try
            {
                string url = string.Format("{0}/Account/LogOutOutlook", App.global.Get("HostName", ""));
                // The reply is discarded; if the request throws, Connected and App.IsActive keep
                // their values because their assignments come after it.
                JsonConvert.DeserializeObject<string>(doRequest(url, 5));

                Connected = false;
                App.IsActive = false;
            }
            catch (Exception ex)
            {
            }
        }

        public int GetWorkItemCount(string aWhere)
        {
            try
            {
                string url = string.Format("{0}/UserInbox/GetWorkitemsCount?clientId={1}&aWhere={2}", App.global.Get("HostName", ""), this.ClientId, aWhere);

                int cnt = JsonConvert.DeserializeObject<int>(doRequest(url, 20));
                firstTimeout = false;

                return cnt;
            }
            catch (Exception ex)
            {
                // A lost session is recognized by the message text that doRequest throws. Other
                // failures follow a pattern: the first returns 0 and sets firstTimeout, and a
                // second one in a row throws UnauthorizedAccessException. A success in between
                // starts the count again.
                if (ex.Message.Contains("Session could not be found"))
                {
                    Connected = false;
                    Xamarin.Forms.Application.Current.MainPage = new Views.LoginPage();
                    throw new Exception("Session could not be found");
                }
                else
                {
                    if (firstTimeout == false)
                    {
                        firstTimeout = true;
                        return 0;
                    }
                    else
                        throw new UnauthorizedAccessException(ex.Message);
                }
            }
        }

        private string doRequest(string url, int timeout)
        {
            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
            webRequest.CookieContainer = cookieContainer;
            webRequest.ContentType = "application/json";
            webRequest.Method = "GET";
            // The timeout is given in seconds and converted to milliseconds, so 15 becomes 15000.
            webRequest.Timeout = timeout * 1000;

            using (HttpWebResponse httpWebResponse = webRequest.GetResponse() as HttpWebResponse)
            {
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (StreamReader responseStream = new StreamReader(httpWebResponse.GetResponseStream()))
                    {
                        return responseStream.ReadToEnd();
                    }
                }
                else
                {
                    Xamarin.Forms.Application.Current.MainPage = new Views.LoginPage();
                    throw new Exception("Session could not be found");
                }
            }
        }

        public void Dispose()
        {
            // After this, requests are sent with a null cookie container, so no session cookies go
            // with them.
            cookieContainer = null;
        }
    }
}
