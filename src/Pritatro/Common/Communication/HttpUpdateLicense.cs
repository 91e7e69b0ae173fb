/*
 * Uploads a license file by POST to licenseInventory, the same path HttpListLicense reads with
 * GET, sending the file as an octet stream.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpUpdateLicense : HttpMessageBase
    {
        public HttpUpdateLicense(string licFullName)
            : base(HttpMethod.Post, HttpWrapperConstants.LicenseInventory)
        {
            // A missing file throws CommonException with ErrorConnectionFailure. Unlike the
            // firmware and package uploads, this request keeps the inherited read timeout.
            if (File.Exists(licFullName))
            {
                Stream outStream = new FileStream(licFullName, FileMode.Open, FileAccess.Read);

                HttpContent postContent = new StreamContent(outStream);
                postContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.OctetStream);
                RequestMessage.Content = postContent;
            }
            else
            {
                throw new CommonException(CommonErrorCode.ErrorConnectionFailure, String.Format("{0} not exist", licFullName));
            }
        }
    }
}
