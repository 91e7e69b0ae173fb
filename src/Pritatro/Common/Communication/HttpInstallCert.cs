/*
 * Uploads a certificate file to certificate/installCACert/<name> as an octet-stream POST,
 * streaming the file from disk.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpInstallCert : HttpMessageBase
    {
        /// <summary>
        /// certFullName is the local path to read and name is the path segment, so name root gives
        /// certificate/installCACert/root. A missing file throws CommonException with
        /// ErrorConnectionFailure and "&lt;path&gt; not exist".
        /// </summary>
        public HttpInstallCert(string certFullName, string name)
            : base(HttpMethod.Post, String.Concat(HttpWrapperConstants.InstallCA, "/", name))
        {
            FileInfo fileInfo = new FileInfo(certFullName);
            if (fileInfo.Exists)
            {
                // The stream is opened read-only and handed to StreamContent, which reads it when
                // the request body is sent.
                Stream outStream = new FileStream(certFullName, FileMode.Open, FileAccess.Read);

                HttpContent postContent = new StreamContent(outStream);
                postContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.OctetStream);
                RequestMessage.Content = postContent;
            }
            else
            {
                throw new CommonException(CommonErrorCode.ErrorConnectionFailure, String.Format("{0} not exist", certFullName));
            }
        }
    }
}
