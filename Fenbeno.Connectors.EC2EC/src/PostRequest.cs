/*
 * Obtains a bearer token for the given server, port and credentials, posts an empty form to the
 * URL with that token, and returns the reply as text.
 */
using System.Data;
using System.Text;
using System.Net;

namespace Fenbeno.Connectors.EC2EC
{
    public static class PostRequest
    {
        public static string Unsafe_HttpPostRequest(string strServer,
                                            string strPort,
                                            string strUserName,
                                            string strPassword,
                                            string strURL)
        {
            // A fresh token is requested on every call; none is kept between calls.
            string sToken = RestAPI.GetConnectionToken(strServer, strPort, strUserName, strPassword);

            string post_response = null;

            using (WebClient client = new WebClient())
            {
                // Passed as one "name: value" string, which the header collection splits at the
                // colon.
                client.Headers.Add(string.Format("authorization: Bearer {0}", sToken));

                // Left empty, so the request body is an empty form.
                var data = new System.Collections.Specialized.NameValueCollection();

                var response_bytes = client.UploadValues(strURL, "POST", data);
                // The reply is decoded as UTF-8, as the sign-in reply is.
                post_response = System.Text.Encoding.UTF8.GetString(response_bytes);
            }

            return post_response;

        }
    }
}
