using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Fenbeno.Connectors.EC2EC
{
    /// <summary>
    /// Signs in on the server's REST login and hands back the bearer token it issues.
    /// </summary>
    public static class RestAPI
    {
        public const string LoginPath = "api/v1/authentication/login";

        public static string GetConnectionToken(string strServer,
                                                string strPort,
                                                string strUserName,
                                                string strPassword)
        {
            string strURL = string.Format("http://{0}:{1}/{2}", strServer, strPort, LoginPath);

            using (WebClient client = new WebClient())
            {
                var data = new NameValueCollection { { "username", strUserName }, { "password", strPassword } };

                byte[] response_bytes;
                try
                {
                    response_bytes = client.UploadValues(strURL, "POST", data);
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // A refused sign-in is told in the reply body: hand the server's words on.
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        throw new WebException(reader.ReadToEnd(), ex, ex.Status, ex.Response);
                }

                var reply = JObject.Parse(Encoding.UTF8.GetString(response_bytes));
                return (string)reply["access_token"];
            }
        }
    }
}
