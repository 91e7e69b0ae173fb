/*
 * Declares a language pack header as plain public fields, together with single-member enums for
 * pack type, model type and general command code.
 */
namespace Pritatro.Common.Communication.CommonUtil
{
    public enum fp_pack_type_t
    {
        /// <summary>
        /// This is the only pack type declared.
        /// </summary>
        fp_PACK_LANGUAGE
    }

    public enum ModelType
    {
        Unknown
    }

    public enum TetraGeneralCommandCode
    {
        None
    }

    /// <summary>
    /// Header of a Tetra language pack.
    /// </summary>
    public class PackHeader
    {
        public string packid;
        public fp_pack_type_t type;
        public string imageName;
        public uint languageFontID;
        public uint productPlatform;
        public uint releaseNumber;
        public uint revision;
        public uint subRevision;
        public uint size;
        public bool select;
        public bool enable;
        public uint compareID;
    }
}
