/*
 * Downloads file-collection data as raw bytes: the request asks only for application/octet-stream,
 * and after the base status check the whole body is read into ResponseData.
 */
using System;
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpDownloadFileCollection : HttpMessageBase
    {
        public byte[] ResponseData { get; set; }

        /// <summary>
        /// Without a file name the request targets fileCollection itself and keeps the inherited
        /// read timeout.
        /// </summary>
        public HttpDownloadFileCollection()
            : base(HttpMethod.Get, HttpWrapperConstants.FileCollection)
        {
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.OctetStream));
        }

        /// <summary>
        /// Appends the name as a path segment, so fileName log.zip gives fileCollection/log.zip.
        /// </summary>
        public HttpDownloadFileCollection(string fileName)
            : base(HttpMethod.Get, String.Concat(HttpWrapperConstants.FileCollection, "/", fileName))
        {
            ReadTimeout = 1800 * 1000; // 30 minutes

            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.OctetStream));
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);
            // Blocks until the full body is buffered; base.HandleResponse runs first, so a failed
            // status throws before any bytes are read.
            ResponseData = response.Content.ReadAsByteArrayAsync().Result;
        }
    }
}
