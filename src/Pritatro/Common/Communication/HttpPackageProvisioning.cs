/*
 * Uploads a provisioning package file to packageFile as an octet-stream POST with a one-hour read
 * timeout, then parses an optional JSON FileCollection from the reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpPackageProvisioning : HttpMessageBase
    {
        public FileCollection ResponseData { get; set; }

        /// <summary>
        /// needReboot is tri-state, but only true changes anything: it sets Connection: close so
        /// the connection is closed after the response. Null and false keep the default.
        /// </summary>
        public HttpPackageProvisioning(string provisioningPackageFullName, bool? needReboot = null)
            : base(HttpMethod.Post, HttpWrapperConstants.PackageFile)
        {
            ReadTimeout = 3600 * 1000; // 1 hour

            // A missing file throws CommonException with ErrorConnectionFailure before any content
            // is attached.
            if (File.Exists(provisioningPackageFullName))
            {
                Stream outStream = new FileStream(provisioningPackageFullName, FileMode.Open, FileAccess.Read);

                HttpContent postContent = new StreamContent(outStream);
                postContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.OctetStream);
                RequestMessage.Content = postContent;

                if (needReboot == true)
                {
                    RequestMessage.Headers.ConnectionClose = true;
                }
            }
            else
            {
                throw new CommonException(CommonErrorCode.ErrorConnectionFailure, String.Format("{0} not exist", provisioningPackageFullName));
            }
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);

            string jsonString = response.Content.ReadAsStringAsync().Result;
            // An empty body is accepted here and leaves ResponseData null, so callers must check
            // it. A non-empty body must be FileCollection JSON, or parsing throws.
            if (string.IsNullOrEmpty(jsonString))
            {
                ResponseData = null;
            }
            else
            {
                ResponseData = JSONHelper.Parse<FileCollection>(jsonString);
            }
        }
    }
}
