/*
 * Classifies HTTP status codes as server errors and builds the user-facing text shown when a
 * request fails.
 */
using System;
using System.Net;

namespace CynoTo.Desktop
{
    public class HttpValidator
    {
        public bool IsServerError(HttpStatusCode statusCode)
        {
            // Only 500, 501, 503 and 505 count, so codes such as 502 Bad Gateway or 504 Gateway
            // Timeout return false.
            if (statusCode == HttpStatusCode.InternalServerError
                || statusCode == HttpStatusCode.NotImplemented
                || statusCode == HttpStatusCode.ServiceUnavailable
                || statusCode == HttpStatusCode.HttpVersionNotSupported)
                return true;
            return false;
        }

        /// <summary>
        /// When isServerError is true, the retry-later text is returned whatever message holds;
        /// otherwise the network-connection text is built.
        /// </summary>
        public string GetError(string message, bool isServerError=false)
        {
            if (isServerError)
            {
                return string.Format("Your request can't be processed.{0}Please Try Later.", Environment.NewLine).Trim();
            }
            
            var detail = string.IsNullOrEmpty(message) ? "" : string.Format("Detail:{0}{1}", Environment.NewLine, message).Trim();
            detail = "";
            
            // Trim removes the trailing newlines left when detail is empty.
            return string.Format("Can't connect to Server.{0}Make Sure you are connected to network.{0}{0}{1}", Environment.NewLine, detail).Trim();
        
        }
    }
}
