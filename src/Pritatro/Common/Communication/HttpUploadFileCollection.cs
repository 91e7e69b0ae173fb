/*
 * Posts a manifest file to fileCollection as application/xml with a 30-minute read timeout, then
 * parses the JSON reply into a FileCollection holding a fileName.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpUploadFileCollection : HttpMessageBase
    {
        public FileCollection ResponseData { get; set; }

        public HttpUploadFileCollection(string manifestFileName)
            : base(HttpMethod.Post, HttpWrapperConstants.FileCollection)
        {
            ReadTimeout = 1800 * 1000; // 30 minutes

            // The manifest path must exist now; otherwise CommonException with
            // ErrorConnectionFailure is thrown before any content is attached.
            if (File.Exists(manifestFileName))
            {
                Stream outStream = new FileStream(manifestFileName, FileMode.Open, FileAccess.Read);

                HttpContent postContent = new StreamContent(outStream);
                postContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.Xml);
                RequestMessage.Content = postContent;
            }
            else
            {
                throw new CommonException(CommonErrorCode.ErrorConnectionFailure, String.Format("{0} not exist", manifestFileName));
            }
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);

            // Unlike HttpPackageProvisioning, this request does not accept an empty body: it
            // reaches the parser and throws.
            string jsonString = response.Content.ReadAsStringAsync().Result;
            ResponseData = JSONHelper.Parse<FileCollection>(jsonString);
        }
    }
}
