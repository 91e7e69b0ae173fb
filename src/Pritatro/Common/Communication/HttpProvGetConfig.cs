/*
 * Downloads one configuration file, chosen by a tag in the query string, as raw bytes into
 * ConfigFileData.
 */
using System;
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpProvGetConfig : HttpMessageBase
    {
        public byte[] ConfigFileData;

        public HttpProvGetConfig(string fileTag)
            : base(HttpMethod.Get, HttpWrapperConstants.ProvConfig)
        {
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.OctetStream));
            // Rebuilds the relative URI with the escaped tag, so fileTag a b gives
            // config?FileTag=a%20b.
            RequestMessage.RequestUri = new Uri(RequestMessage.RequestUri.OriginalString + "?FileTag=" + Uri.EscapeDataString(fileTag), UriKind.RelativeOrAbsolute);
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);
            // Runs after the base status check and blocks until the full body is buffered.
            ConfigFileData = response.Content.ReadAsByteArrayAsync().Result;
        }
    }
}
