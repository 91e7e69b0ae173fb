/*
 * Fetches the version JSON from version and parses it into ProvVersion after the base status
 * check.
 */
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpProvGetVersion : HttpMessageBase
    {
        public ProvVersion VersionData;

        public HttpProvGetVersion()
            : base(HttpMethod.Get, HttpWrapperConstants.ProvVersion)
        {
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.Json));
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);
            string jsonString = response.Content.ReadAsStringAsync().Result;
            // A body that is not ProvVersion-shaped JSON makes the parse throw; members absent
            // from the JSON stay null.
            VersionData = JSONHelper.Parse<ProvVersion>(jsonString);
        }
    }
}
