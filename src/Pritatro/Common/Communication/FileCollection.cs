/*
 * Models a file-collection reply: FileCollection holds one UELog under the key fileCollection, and
 * UELog carries only a fileName, as in {"fileCollection":{"fileName":"..."}}.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class FileCollection
    {
        [DataMember]
        public UELog fileCollection { get; set; }

        public FileCollection(UELog log)
        {
            fileCollection = log;
        }
    }

    [DataContract]
    public class UELog
    {
        [DataMember]
        public string fileName { get; set; }

        public UELog(string name)
        {
            fileName = name;
        }
    }
}
