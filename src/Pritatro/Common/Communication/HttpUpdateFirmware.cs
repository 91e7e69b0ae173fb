/*
 * Uploads a firmware file to deviceFirmware as an octet-stream POST streamed from disk, allowing a
 * one-hour read timeout for the reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpUpdateFirmware : HttpMessageBase
    {
        public HttpUpdateFirmware(string fwFullName)
            : base(HttpMethod.Post, HttpWrapperConstants.DeviceFirmware)
        {
            ReadTimeout = 3600 * 1000; // 1 hour

            // The file must exist when the request is built; otherwise CommonException with
            // ErrorConnectionFailure and "<path> not exist" is thrown and no content is set.
            if (File.Exists(fwFullName))
            {
                Stream outStream = new FileStream(fwFullName, FileMode.Open, FileAccess.Read);

                HttpContent postContent = new StreamContent(outStream);
                postContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.OctetStream);
                RequestMessage.Content = postContent;
            }
            else
            {
                throw new CommonException(CommonErrorCode.ErrorConnectionFailure, String.Format("{0} not exist", fwFullName));
            }
        }
    }
}
