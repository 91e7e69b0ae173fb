/*
 * Uploads an app package file to appInventory/<name> as an octet-stream POST, streaming the file
 * from disk.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpInstallApp : HttpMessageBase
    {
        /// <summary>
        /// appFullName is the local path to read and name is the path segment, so name demo gives
        /// appInventory/demo. A missing file throws CommonException with ErrorConnectionFailure and
        /// the text "&lt;path&gt; not exist" before any content is set.
        /// </summary>
        public HttpInstallApp(string appFullName, string name)
            : base(HttpMethod.Post, String.Concat(HttpWrapperConstants.AppInventory, "/", name))
        {
            FileInfo fileInfo = new FileInfo(appFullName);
            if (fileInfo.Exists)
            {
                // The stream is opened read-only and handed to StreamContent, which reads it when
                // the request body is sent.
                Stream outStream = new FileStream(appFullName, FileMode.Open, FileAccess.Read);

                HttpContent postContent = new StreamContent(outStream);
                postContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.OctetStream);
                RequestMessage.Content = postContent;
            }
            else
            {
                throw new CommonException(CommonErrorCode.ErrorConnectionFailure, String.Format("{0} not exist", appFullName));
            }
        }
    }
}
