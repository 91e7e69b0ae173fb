/*
 * Converts between JSON text and data-contract objects with DataContractJsonSerializer, always
 * going through UTF-8 bytes in a MemoryStream.
 */
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;


namespace Pritatro.Common.Communication
{
    public class JSONHelper
    {
        public static T Parse<T>(string json)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The serializer fills objects without running their constructors, which is why
                // the contract classes can have only parameterized constructors.
                DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T));

                return (T)dataContractJsonSerializer.ReadObject(ms);
            }
        }

        public static string ToString(object jsonObj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Uses the runtime type of jsonObj, so jsonObj must not be null.
                DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(jsonObj.GetType());

                dataContractJsonSerializer.WriteObject(ms, jsonObj);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
