/*
 * Holds the relative request paths that the Http message classes pass to HttpMessageBase. The
 * values are path segments without a leading slash, so they stay relative URIs.
 */
namespace Pritatro.Common.Communication
{
    public class HttpWrapperConstants
    {
        /// <summary>
        /// AppInventory and LicenseInventory each serve two requests: GET lists and POST uploads,
        /// with app installs adding /&lt;name&gt;.
        /// </summary>
        public const string AppInventory = "appInventory";
        public const string LicenseInventory = "licenseInventory";
        public const string PackageFile = "packageFile";
        /// <summary>
        /// Password is both the authentication path and the form field name in
        /// HttpProvUpdatePassword, so changing it affects both.
        /// </summary>
        public const string Password = "password";
        public const string DeviceInventory = "deviceInventory";
        public const string DeleteAppInventory = "deleteAppInventory";
        public const string TerminateSession = "terminateSession";
        public const string FactoryReset = "factoryReset";
        public const string DeviceFirmware = "deviceFirmware";
        /// <summary>
        /// The certificate operations share the certificate/ prefix.
        /// </summary>
        public const string UninstallAllCA = "certificate/uninstallAllCACerts";
        public const string EnableAllSysCA = "certificate/enableAllSystemCACerts";
        public const string DisableAllSysCA = "certificate/disableAllSystemCACerts";
        public const string InstallCA = "certificate/installCACert";

        public const string ProvConfig = "config";
        public const string ProvVersion = "version";
        public const string ProvCFSHWID = "cfs_hardware_id";
        public const string ProvUser = "updateuser";
        public const string ProvSerialNumber = "serial";
        public const string LMRCodeplug = "lmrCodeplug";

        public const string FileCollection = "fileCollection";
    }
}
