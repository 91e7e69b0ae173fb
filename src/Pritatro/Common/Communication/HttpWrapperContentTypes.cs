/*
 * Holds the MIME type strings used for Accept headers and request content types across the Http
 * message classes, so each type is spelled in one place.
 */
namespace Pritatro.Common.Communication
{
    public class HttpWrapperContentTypes
    {
        public const string OctetStream = "application/octet-stream";
        public const string Json = "application/json";
        public const string Xml = "application/xml";
        public const string WwwFormUrlEncoded = "application/x-www-form-urlencoded";
        public const string TextHtml = "text/html";
        public const string TextPlain = "text/plain";
    }
}
