/*
 * Describes one installed app as a data contract, so DataContractJsonSerializer maps each property
 * to a JSON key of the same name, such as appName or versionCode.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class App
    {
        [DataMember]
        public string appName { get; set; }

        [DataMember]
        public string appLabel { get; set; }

        [DataMember]
        public int versionCode { get; set; }

        [DataMember]
        public string versionName { get; set; }

        /// <summary>
        /// Takes values in declared order: name, label, numeric version code, then the version name
        /// string.
        /// </summary>
        public App(string name, string label, int code, string vname)
        {
            appName = name;
            appLabel = label;
            versionCode = code;
            versionName = vname;
        }
    }
}
