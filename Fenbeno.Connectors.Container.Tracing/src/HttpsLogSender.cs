/*
 * Sends a batch of trace documents as one HTTP POST, with each document's JSON on its own line in
 * a text/plain body, to an endpoint built by inserting the configured token into RemoteEndpoint.
 * Every exception is caught and logged, so SendBatch never throws. Its Status comes from the
 * response code through ResolveReturnType, and a missing response counts as a server error. When
 * the server rejects the request with an error status, HandleBadResponse reads the body and
 * CheckForErros logs how many lines the server accepted.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace Fenbeno.Connectors.Container.Tracing
{
    public class HttpsLogSender : ILogSender
    {
        private readonly string endpoint;
        private readonly ILog log;

        public HttpsLogSender()
        {
            // RemoteEndpoint is a composite format string; its {0} placeholder receives the token.
            endpoint = string.Format(EtwSettings.RemoteEndpoint, EtwSettings.Token);
            log = LogManager.GetLogger(typeof(HttpsLogSender).FullName);
        }

        /// <summary>
        /// Always true, since HTTPS sending has no agent check.
        /// </summary>
        public bool IsAgentEnabled => true;

        public async Task<Status> SendBatch(IJsonDoc[] data)
        {
            log.Debug("SendBatch start");
            var sb = new StringBuilder();
            // Stays null whenever any step throws, which routes the result to the no-response
            // branch below.
            HttpWebResponse webResponse = null;
            try
            {
                foreach (var doc in data)
                {
                    var json = doc.ToJson();
                    sb.AppendLine(json);
                }
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(this.endpoint);
                webRequest.Method = "POST";
                webRequest.ContentType = "text/plain";
                log.Debug($"webRequest created: {webRequest}");

                //send
                using (Stream requestStream = await webRequest.GetRequestStreamAsync())
                using (StreamWriter sw = new StreamWriter(requestStream))
                {
                    // Disposing the writer at the end of the using block closes the request
                    // stream, which completes the body before the response is requested.
                    sw.Write(sb.ToString());
                    sw.Flush();
                    log.Debug("Batch sent");
                }

                //get response
                webResponse = (HttpWebResponse)await webRequest.GetResponseAsync();
                log.Debug("Getting response");
            }
            catch (WebException e)
            {
                // HttpWebRequest throws a WebException with ProtocolError when the server answers
                // with an error status such as 403 or 500; e.Response then holds that response.
                if (e.Status.Equals(WebExceptionStatus.ProtocolError))
                {
                    log.Error("ProtocolError - bad json batch", e);
                    HandleBadResponse((HttpWebResponse)e.Response, data.Length);
                }
                else
                {
                    log.Error($"Connection error during log sending, status code is: {e.Status}\n Message: {e.Message}", e);
                }
            }
            catch (Exception e)
            {
                log.Error("Error during batch sending", e);
            }

            HttpStatusCode statusCode;

            // Error statuses arrive as a WebException, so webResponse is null for them and the
            // result is Status.Error whatever code the server sent.
            if (webResponse != null)
            {
                statusCode = webResponse.StatusCode;
                webResponse.Close();
            }
            else
            {
                log.Error("Could not get response code - probably connection problem");
                statusCode = HttpStatusCode.InternalServerError;
            }

            return ResolveReturnType(statusCode);
        }

        /// <summary>
        /// Only 200 maps to Ok, so other success codes such as 204 become Error; 403 and 404 map to
        /// Forbidden.
        /// </summary>
        private Status ResolveReturnType(HttpStatusCode httpStatusCode)
        {
            log.Debug("in ResolveReturnType");
            Status resolveStatus;
            if (httpStatusCode.Equals(HttpStatusCode.OK))
            {
                resolveStatus = Status.Ok;
            } 
            else if (httpStatusCode.Equals(HttpStatusCode.Forbidden) || httpStatusCode.Equals(HttpStatusCode.NotFound))
            {
                resolveStatus = Status.Forbidden;
            }
            else
            {
                resolveStatus = Status.Error;
            }

            log.Debug($"return status {resolveStatus}");
            return resolveStatus;
        }

        /// <summary>
        /// Reads the error body and, if it is not empty, parses it as a JSON object. Parse failures
        /// and any other errors, including a null response, are logged and swallowed.
        /// </summary>
        private void HandleBadResponse(HttpWebResponse wResp, int docCount)
        {
            log.Debug("HandleBadResponse ");
            try
            {
                string responseText = null;
                using (var receiveStream = wResp.GetResponseStream())
                {
                    if (receiveStream != null)
                    {
                        using (var readStream = new StreamReader(receiveStream))
                        {
                            responseText = readStream.ReadToEnd();
                        }
                    }
                }
                if (!string.IsNullOrEmpty(responseText))
                {
                    var joResponse = JObject.Parse(responseText);
                    log.Error($"This is the error response json: {joResponse}");

                    CheckForErros(joResponse, docCount);
                }
            }
            catch (JsonException je)
            {
                log.Error("Error parsing json", je);
            }
            catch (Exception e)
            {
                log.Error("Error during handling of bad request", e);
            }
        }

        /// <summary>
        /// Logs successfulLines against the batch size; the status code picked here is only logged
        /// and does not change what SendBatch returns.
        /// </summary>
        private void CheckForErros(JObject joResponse, int docCount)
        {
            log.Debug("CheckForErros");
            HttpStatusCode statusCode = HttpStatusCode.Forbidden;
            if (joResponse.TryGetValue("successfulLines", out JToken successfulLines))
            {
                int logsCount = successfulLines.Value<int>();
                log.Error($"successfulLines: {logsCount}" + $"total log count: {docCount}");
                // Uses integer halving: with 5 documents the threshold is 2, so 2 accepted lines
                // log the resend message and 3 do not.
                if (logsCount <= docCount / 2)
                {
                    log.Error($"less then 50% {logsCount} of all docs {docCount} sent - trying to resend all docs again");
                    statusCode = HttpStatusCode.InternalServerError;
                }
            }

            log.Error($"status is: {statusCode}");
        }
    }
}
