/*
 * Holds the simulator's folder name, folder paths and integer constants; each value is computed
 * once, when the class is first used.
 */
namespace Common.Communication.Simulator
{
    /// <summary>
    /// Define the virtual radio folder name
    /// </summary>
    public static class VRDefinitions
    {
        public static readonly string VirtualDeviceFolderName = "VirtualRadios";

        /// <summary>
        /// .EXE folder
        /// </summary>
        public static readonly string BaseFolder = System.IO.Path.GetDirectoryName((System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).Location);

        /// <summary>
        /// Static fields initialize in textual order, so BaseFolder must stay declared above this
        /// line or it would still be null here.
        /// </summary>
        public static string VirtualDeviceFolder = System.IO.Path.Combine(BaseFolder, VirtualDeviceFolderName);

        public static readonly string UTBaseFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        public static readonly int WriteTime = 6;

        public static readonly int ReadTime = 3;

        public static readonly int UpgradeTime = 48;
    }
}
