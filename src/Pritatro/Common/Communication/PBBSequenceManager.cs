/*
 * Drives a PBB device over HTTP for the CPS and depot sequence interfaces. Every operation builds
 * an Http message object and passes it to the shared IMessageExecutor, then reads ResponseData or
 * ResultCode back from that same object. ReadDevice collects device, app and license inventories
 * and can round-trip file collections; WriteDevice runs a fixed series of write steps, each chosen
 * by whether a named FileSet is present. Each failure is rethrown as a CommonException whose error
 * code names the step that failed. Session and status calls do nothing, and many interface members
 * throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;
using Pritatro.Common.CustomException;


namespace Pritatro.Common.Communication
{
    /// <summary>
    /// The executor passed to the constructor is the only state shared between calls. Each method
    /// creates fresh message objects, so calls do not depend on one another's results, apart from
    /// what the device itself remembers.
    /// </summary>
    public class PBBSequenceManager : ICpsSequenceManager,IDepotSequenceManager
    {
        #region Members

        /// <summary>
        /// Every request in this class goes through this executor. It is assigned only in the
        /// constructor and is never checked for null, so a null executor first shows up when a
        /// method calls SendAndReceiveMessage on it.
        /// </summary>
        protected IMessageExecutor m_HttpExecutor;

        /// <summary>
        /// Subclasses can read the executor through this property or through the field; both give
        /// the same instance.
        /// </summary>
        protected IMessageExecutor HttpExecutor { get { return m_HttpExecutor; } }

        #endregion

        #region Constructor

        /// <summary>
        /// No request is sent here. The executor is only stored, and the device is first contacted
        /// when a read or write method is called.
        /// </summary>
        public PBBSequenceManager(IMessageExecutor executor)
        {
            m_HttpExecutor = executor;
        }

        #endregion

        #region ICpsSequenceManager interface member variable
        /// <summary>
        /// Returns true without sending anything to the device. It is virtual, so a subclass can
        /// give it real behaviour.
        /// </summary>
        public virtual bool UpdateProgrammingStatus(CommonUtil.ProgrammingStatus status, UInt16 sessionID)
        {
            return true;
        }

        public IProgressIndicator ProgressIndicator { get; set; }

        /// <summary>
        /// ReadExtendedDeviceInfo does not fill this property; it returns a new object instead. A
        /// caller has to store that result here if it wants it kept.
        /// </summary>
        public ExtendedDeviceInfo ExtendedDeviceInfo { get; set; }

        public bool DifferentialWriteCapableRadio { get; set; }

        /// <summary>
        /// Answers true for every session and operation without asking the device.
        /// </summary>
        public bool DifferentialWriteSupported(ushort sessionID, CommonUtil.RadioOperation operation) { return true; }

        /// <summary>
        /// Opening and closing a session sends no HTTP message. The only termination request in
        /// this class is sent by TerminateSession and by the factory-reset path in WriteDevice.
        /// </summary>
        public void OpenSession(ushort sessionID, CommonUtil.RadioOperation operation) { }

        public void CloseSession(ushort sessionID, CommonUtil.RadioOperation operation, bool pendingDeploy) { }

        /// <summary>
        /// Runs four phases in order: device inventory, app inventory, license inventory, then an
        /// optional file-collection round trip. The first three phases catch only CommonException
        /// and rethrow it with a phase-specific code, so other exception types pass through
        /// unwrapped; the fourth phase wraps every exception. The result is a new PbaObject, not
        /// referencePba. Its PbbReadData is attached only after all phases succeed, so a failure in
        /// any phase returns nothing partial.
        /// </summary>
        public virtual PbaObject ReadDevice(PbaObject referencePba, ushort sessionID)
        {
            PbaObject returnPba = new PbaObject();
            // Collects the inventory results from the first three phases and is attached to
            // returnPba only at the very end.
            PBBReadData readData = new PBBReadData();

            try
            {
                HttpReadDeviceInventory readInventoryMsg = new HttpReadDeviceInventory();
                m_HttpExecutor.SendAndReceiveMessage(readInventoryMsg);
                // When ResponseData is null, the three version fields keep their defaults and
                // IsStaged stays false.
                if (readInventoryMsg.ResponseData != null)
                {
                    readData.FirmwareVersion = readInventoryMsg.ResponseData.deviceInventory.bpHostFwVersion;
                    readData.PBBFirmwareVersion = readInventoryMsg.ResponseData.deviceInventory.fwVersion;
                    readData.CodeplugVersion = readInventoryMsg.ResponseData.deviceInventory.bpCodeplugVersion;
                    // The comparison is case-insensitive through ToLower, so "YES" and "Yes" both
                    // mark the result as staged. Any other value leaves IsStaged false.
                    if (readInventoryMsg.ResponseData.deviceInventory.staged.ToLower() == "yes")
                    {
                        returnPba.IsStaged = true;
                    }
                }
            }
            catch (CommonException e)
            {
                // Only the message of the original exception is carried into the new one, together
                // with the inventory-specific error code.
                throw new CommonException(CommonErrorCode.CommunicationPipeReadDeviceInventoryFailed, e.Message);
            }

            try
            {
                HttpListApp rmListAppMsg = new HttpListApp();
                m_HttpExecutor.SendAndReceiveMessage(rmListAppMsg);

                if (rmListAppMsg.ResponseData != null)
                {
                    // Copies each reported app into a PBBApp, keeping the device's order.
                    foreach (App app in rmListAppMsg.ResponseData.appInventory)
                    {
                        PBBApp pbaApp = new PBBApp();
                        pbaApp.Name = app.appName;
                        pbaApp.Label = app.appLabel;
                        pbaApp.VersionCode = app.versionCode;
                        pbaApp.VersionName = app.versionName;

                        readData.Apps.Add(pbaApp);
                    }
                }
            }
            catch (CommonException e)
            {
                throw new CommonException(CommonErrorCode.CommunicationPipeReadAppInventoryFailed, e.Message);
            }

            try
            {
                HttpListLicense rmListLicenseMsg = new HttpListLicense();
                m_HttpExecutor.SendAndReceiveMessage(rmListLicenseMsg);

                if (rmListLicenseMsg.ResponseData != null)
                {
                    foreach (License license in rmListLicenseMsg.ResponseData.licenseInventory)
                    {
                        // Only the feature name of each license is kept; no other license field is
                        // copied.
                        readData.License.Add(license.featureName);
                    }
                }
            }
            catch (CommonException e)
            {
                throw new CommonException(CommonErrorCode.CommunicationPipeReadLicenseInventoryFailed, e.Message);
            }

            try
            {
                // A null referencePba skips the file-collection phase entirely, and the returned
                // FileSetList then contains no collection set.
                if (referencePba != null)
                {
                    // upload UE log if requested
                    if ( referencePba.FileSetList.Where(f => f.Name == PbaConstants.FileCollection).Count() > 0)
                    {   
                        // If several sets share the collection name, only the first one is
                        // processed.
                        FileSet fileSet = referencePba.FileSetList.Where(f => f.Name == PbaConstants.FileCollection).First();
                        // For each item the local file at URI is uploaded, and the reply must be
                        // 201 Created. The file name returned by the device is then downloaded,
                        // and that reply must be 200 OK. Any missing file or other status aborts
                        // the whole read. For example, with two items where the second file is
                        // missing, the first item has already been updated when the exception is
                        // thrown.
                        foreach ( FileItem fileItem in fileSet.FileItemsList)
                        {
                            if (File.Exists(fileItem.URI)) {
                                HttpUploadFileCollection uploadFileCollection = new HttpUploadFileCollection(fileItem.URI);

                                m_HttpExecutor.SendAndReceiveMessage(uploadFileCollection);
                                if (uploadFileCollection.ResultCode == HttpStatusCode.Created)
                                {
                                    HttpDownloadFileCollection downloadFileCollection = new HttpDownloadFileCollection(uploadFileCollection.ResponseData.fileCollection.fileName);

                                    m_HttpExecutor.SendAndReceiveMessage(downloadFileCollection);
                                    if (downloadFileCollection.ResultCode == HttpStatusCode.OK)
                                    {
                                        // The downloaded data replaces the item's content, and the
                                        // item's Name becomes the file name the device assigned.
                                        // The caller therefore sees the device's name, not the
                                        // local manifest name.
                                        fileItem.FileContent = downloadFileCollection.ResponseData;
                                        fileItem.Name = uploadFileCollection.ResponseData.fileCollection.fileName;
                                    }
                                    else
                                    {
                                        throw new Exception("download ue log package failed.");
                                    }
                                }
                                else
                                {
                                    throw new Exception("upload ue log manifest failed.");
                                }
                            }
                            else
                            {
                                throw new Exception("UE log upload manifest xml missing");
                            }
                        }

                        // The set whose items were just filled in is added to the result, so the
                        // caller finds the downloaded content in returnPba.FileSetList.
                        returnPba.FileSetList.Add(fileSet);
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception, including a CommonException from the executor, ends up under
                // the single ReadUELogFailed code.
                throw new CommonException(CommonErrorCode.CommunicationPipeReadUELogFailed, e.Message);
            }
            returnPba.PbbReadData = readData;
            return returnPba;
        }

        /// <summary>
        /// A factory-reset request does only the reset and returns. Otherwise the steps run in this
        /// fixed order: provisioning package, configuration, home set, simple touch, app uninstall,
        /// app install, uninstall all certificates, certificate install, disable system
        /// certificates, enable system certificates, license, firmware, fusion reboot. Each step
        /// runs only when its FileSet is present; firmware runs only when MemoryImages is
        /// non-empty. The first failure throws and later steps do not run, while earlier steps stay
        /// applied on the device. The same pbaObject is returned.
        /// </summary>
        public virtual PbaObject WriteDevice(PbaObject pbaObject, ushort sessionID, string pcrNewPassword)
        {
            #region factory reset case
            // When this flag is set, none of the FileSets are looked at.
            if (pbaObject.IsFactoryResetOp)
            {
                try
                {
                    HttpFactoryReset factoryReset = new HttpFactoryReset((int)FactoryResetReasonCode.AdminFactoryReset, "Admin Factory Reset");
                    m_HttpExecutor.SendAndReceiveMessage(factoryReset);
                    // Any status other than 200 is turned into an exception, and the catch below
                    // gives it the factory-reset error code.
                    if (factoryReset.ResultCode != HttpStatusCode.OK)
                    {
                        throw new Exception("Failed to reset for Factory Reset.");
                    }
                }
                catch (Exception ex)
                {
                    throw new CommonException(CommonErrorCode.CommunicationPipeFactoryResetFailed, ex.Message);
                }
                // The session is ended after a successful reset, and any error from that is
                // swallowed. The reset therefore counts as done even if the termination request
                // fails.
                try
                {
                    HttpTerminateSession terminateSession = new HttpTerminateSession((int)TerminationReasonCode.FactoryReset, "Factory Reset");
                    m_HttpExecutor.SendAndReceiveMessage(terminateSession);
                }
                catch (Exception)
                {
                }

                return pbaObject;
            }
            #endregion

            #region apply provisioning package
            try
            {
                // The set is found by name, and only the first set with that name is used.
                if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBProvisioningPackage).Count() > 0)
                {
                    FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBProvisioningPackage).First();
                    foreach (FileItem fileItem in fileSet.FileItemsList)
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            // The last-package flag becomes true only when FileSize is positive; a
                            // FileSize of 0 or less sends null, never false. For example, an item
                            // with FileSize 2048 is sent with true.
                            bool? isLastPackage = null;

                            if (fileItem.FileSize > 0)
                            {
                                isLastPackage = true;
                            }

                            HttpPackageProvisioning packageProvisioning = new HttpPackageProvisioning(fileItem.URI, isLastPackage);

                            m_HttpExecutor.SendAndReceiveMessage(packageProvisioning);
                            // Only 200 OK counts as success for a package.
                            if (packageProvisioning.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception("Package Provisioning failed.");
                            }
                        }
                        else
                        {
                            // A missing local file stops the remaining items in this set and every
                            // later step.
                            throw new Exception("Provisioning Package Missing.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failed status codes, missing files and executor exceptions are all reported
                // under this one provisioning code.
                throw new CommonException(CommonErrorCode.CommunicationPipePackageProvisioningFailed, ex.Message);
            }
            #endregion

            #region apply configuration
            try
            {
                // Configuration files go through the same provisioning request and last-package
                // rule as the provisioning package, but failures carry their own error code.
                if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.Configuration).Count() > 0)
                {
                    FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.Configuration).First();
                    foreach (FileItem fileItem in fileSet.FileItemsList)
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            bool? isLastPackage = null;

                            if (fileItem.FileSize > 0)
                            {
                                isLastPackage = true;
                            }

                            HttpPackageProvisioning packageProvisioning = new HttpPackageProvisioning(fileItem.URI, isLastPackage);

                            m_HttpExecutor.SendAndReceiveMessage(packageProvisioning);
                            if (packageProvisioning.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception("Configuration failed.");
                            }
                        }
                        else
                        {
                            throw new Exception("Configuration Missing.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CommonException(CommonErrorCode.CommunicationPipeConfigurationFailed, ex.Message);
            }
            #endregion

            #region apply home set
            try
            {
                if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBHomeSetPackage).Count() > 0)
                {
                    FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBHomeSetPackage).First();
                    foreach (FileItem fileItem in fileSet.FileItemsList)
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            // Home set packages are always sent with a null last-package flag,
                            // whatever their FileSize is.
                            HttpPackageProvisioning packageProvisioning = new HttpPackageProvisioning(fileItem.URI, null);

                            m_HttpExecutor.SendAndReceiveMessage(packageProvisioning);
                            if (packageProvisioning.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception("Home Set failed.");
                            }
                        }
                        else
                        {
                            throw new Exception("Home Set Missing.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CommonException(CommonErrorCode.CommunicationPipeHomeSetFailed, ex.Message);
            }
            #endregion

            #region apply simple touch
            try
            {
                // Simple touch files follow the same FileSize-based last-package rule as the
                // provisioning step.
                if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.SimpleTouch).Count() > 0)
                {
                    FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.SimpleTouch).First();
                    foreach (FileItem fileItem in fileSet.FileItemsList)
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            bool? isLastPackage = null;

                            if (fileItem.FileSize > 0)
                            {
                                isLastPackage = true;
                            }

                            HttpPackageProvisioning packageProvisioning = new HttpPackageProvisioning(fileItem.URI, isLastPackage);

                            m_HttpExecutor.SendAndReceiveMessage(packageProvisioning);
                            if (packageProvisioning.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception("Simple Touch Set failed.");
                            }
                        }
                        else
                        {
                            throw new Exception("Simple Touch Missing.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CommonException(CommonErrorCode.CommunicationPipeSimpleTouchFailed, ex.Message);
            }
            #endregion

            #region uninstall App
            // The uninstall step checks no local files. Each item's Name is sent as the app to
            // remove, and the first failure stops the remaining removals.
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBApplicationUninstall).Count() > 0)
            {
                FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBApplicationUninstall).First();
                foreach (FileItem fileItem in fileSet.FileItemsList)
                {
                    //filename needed for the web request is Name only
                    try
                    {
                        HttpRemoveApp mRemoveAppMsg = new HttpRemoveApp(fileItem.Name);
                        m_HttpExecutor.SendAndReceiveMessage(mRemoveAppMsg);

                        if (mRemoveAppMsg.ResultCode != HttpStatusCode.OK)
                        {
                            // The parameterless exception carries only the default message, so the
                            // text built below is the app name followed by that default message.
                            throw new Exception();
                        }
                    }
                    catch (Exception e)
                    {
                        // Names the app in the error text, so the caller can tell which removal
                        // failed.
                        throw new CommonException(CommonErrorCode.CommunicationPipeRemoveAppFailed, string.Format("Failed to uninstall app:{0}\n{1}", fileItem.Name, e.Message));
                    }
                }
            }
            #endregion

            #region  install App
            // Each installer must exist at its URI. The URI and the item's Name are both sent, and
            // the first failure stops the remaining installs.
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBApplicationInstall).Count() > 0)
            {
                FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBApplicationInstall).First();
                foreach (FileItem fileItem in fileSet.FileItemsList)
                {
                    try
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            HttpInstallApp mInstallApp = new HttpInstallApp(fileItem.URI,fileItem.Name);
                        
                            m_HttpExecutor.SendAndReceiveMessage(mInstallApp);
                            if (mInstallApp.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception(string.Format("Failed to install app:{0}", fileItem.Name));
                            }
                        }
                        else
                        {
                             throw new Exception(fileItem.Name + "\t installer missing\n");
                        }
                    }
                    catch (Exception e)
                    {
                        throw new CommonException(CommonErrorCode.CommunicationPipeInstallAppFailed, e.Message);
                    }
                    
                }
            }
            #endregion

            #region uninstall All Certificate
            // Only the presence of a set with this name matters; its items are not read. A single
            // request removes every certificate.
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBUninstallAllCertificate).Count() > 0)
            {
                    try
                    {
                        HttpUninstallAllCert mUninstallAllCert = new HttpUninstallAllCert();
                        m_HttpExecutor.SendAndReceiveMessage(mUninstallAllCert);

                        if (mUninstallAllCert.ResultCode != HttpStatusCode.OK)
                        {
                            throw new Exception("Failed to uninstall all certificate");
                        }
                    }
                    catch (Exception e)
                    {
                        throw new CommonException(CommonErrorCode.CommunicationPipeUninstallAllCertificateFailed, e.Message);
                    }
            }
            #endregion

            #region  install Certificate
            // This runs after the uninstall-all step, so when both sets are present the device
            // ends up with only the certificates listed here.
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBCertificate).Count() > 0)
            {
                FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBCertificate).First();
                foreach (FileItem fileItem in fileSet.FileItemsList)
                {
                    try
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            HttpInstallCert mInstallCert = new HttpInstallCert(fileItem.URI,fileItem.Name);
                            
                            m_HttpExecutor.SendAndReceiveMessage(mInstallCert);
                            if (mInstallCert.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception(string.Format("Failed to install certificate:{0}", fileItem.Name));
                            }
                        }
                        else
                        {
                            throw new Exception(fileItem.Name + "\t installer missing\n");
                        }
                    }
                    catch (Exception e)
                    {
                        throw new CommonException(CommonErrorCode.CommunicationPipeInstallCertificateFailed, e.Message);
                    }
                }
            }
            #endregion

            #region Disable all system certifcate
            // Disable runs before enable, so when both sets are present the enable step is the
            // last one applied.
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBDisableAllCertificate).Count() > 0)
            {
                try
                {
                    HttpDisableAllSysCert mDisableAllSysCert = new HttpDisableAllSysCert();
                    m_HttpExecutor.SendAndReceiveMessage(mDisableAllSysCert);
                    if (mDisableAllSysCert.ResultCode != HttpStatusCode.OK)
                    {
                        throw new Exception("Failed to disable all system certificate");
                    }
                }
                catch (Exception e)
                {
                    throw new CommonException(CommonErrorCode.CommunicationPipeDisableAllSysCertificateFailed, e.Message);
                }
            }
            #endregion

            #region Enable all system certifcate
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBEnableAllCertificate).Count() > 0)
            {
                try
                {
                    HttpEnableAllSysCert mEnableAllSysCert = new HttpEnableAllSysCert();
                    m_HttpExecutor.SendAndReceiveMessage(mEnableAllSysCert);
                    if (mEnableAllSysCert.ResultCode != HttpStatusCode.OK)
                    {
                        throw new Exception("Failed to enable all system certificate");
                    }
                }
                catch (Exception e)
                {
                    throw new CommonException(CommonErrorCode.CommunicationPipeEnableAllSysCertificateFailed, e.Message);
                }
            }
            #endregion


            #region license write
            // The license file is looked up as an item named PBBLicense inside the set of the same
            // name, and its FilePath is used rather than URI. If no item has that name, Find
            // returns null and reading FilePath throws. The catch below then reports that as an
            // update-license failure.
            if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBLicense).Count() > 0)
            {
                try
                {
                    FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.PBBLicense).First();

                    FileItem fileItem = fileSet.FileItemsList.Find(m => m.Name == PbaConstants.PBBLicense);

                    if (File.Exists(fileItem.FilePath))
                    {
                        HttpUpdateLicense mUploadLicense = new HttpUpdateLicense(fileItem.FilePath);
                        m_HttpExecutor.SendAndReceiveMessage(mUploadLicense);
                        if (mUploadLicense.ResultCode != HttpStatusCode.OK)
                        {
                            throw new Exception("Failed to update license");
                        }
                    }
                    else
                    {
                        throw new Exception("License File Missing.\n");
                    }

                    // An optional item named PBBProvisioningPackage in the license set is
                    // provisioned after the license update, with a null last-package flag.
                    if (fileSet.FileItemsList.Where( m => m.Name == PbaConstants.PBBProvisioningPackage).Count() > 0)
                    {
                        fileItem = fileSet.FileItemsList.Find(m => m.Name == PbaConstants.PBBProvisioningPackage);
                        if (File.Exists(fileItem.FilePath))
                        {
                            HttpPackageProvisioning packageProvisioning = new HttpPackageProvisioning(fileItem.FilePath, null);

                            m_HttpExecutor.SendAndReceiveMessage(packageProvisioning);
                            if (packageProvisioning.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception("License Provisioning failed.");
                            }
                        }
                        else
                        {
                            throw new Exception("License Provisioning Missing.");
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    throw new CommonException(CommonErrorCode.CommunicationPipeUpdateLicenseFailed, e.Message);
                }
            }
            #endregion

            #region firmware update
            // Only the first memory image is sent; any further images in the list are ignored.
            if (pbaObject.UpdateData.MemoryImages.Count > 0)
            {
                try
                {
                    RadioImage updateFile = pbaObject.UpdateData.MemoryImages.First();
                    if (File.Exists(updateFile.FilePath))
                    {
                        HttpUpdateFirmware mUpdateFirmware = new HttpUpdateFirmware(updateFile.FilePath);
                        m_HttpExecutor.SendAndReceiveMessage(mUpdateFirmware);
                        // Firmware update counts as successful only on 202 Accepted, unlike the
                        // other steps, which expect 200 OK.
                        if (mUpdateFirmware.ResultCode != HttpStatusCode.Accepted)
                        {
                            throw new Exception("Update firmware failed");
                        }
                    }
                    else
                    {
                        throw new Exception("Firmware File Missing.\n");
                    }
                }
                catch (Exception e)
                {
                    throw new CommonException(CommonErrorCode.CommunicationPipeUpdateFirmwareFailed, e.Message);
                }
            }
            #endregion

            #region Fusion Reboot File
            // This runs last of all the write steps. Each file is sent with the last-package flag
            // fixed to true, and failures reuse the provisioning error code.
            try
            {
                if (pbaObject.FileSetList.Where(f => f.Name == PbaConstants.FusionRebootPackage).Count() > 0)
                {
                    FileSet fileSet = pbaObject.FileSetList.Where(f => f.Name == PbaConstants.FusionRebootPackage).First();
                    foreach (FileItem fileItem in fileSet.FileItemsList)
                    {
                        if (File.Exists(fileItem.URI))
                        {
                            HttpPackageProvisioning packageProvisioning = new HttpPackageProvisioning(fileItem.URI, true);

                            m_HttpExecutor.SendAndReceiveMessage(packageProvisioning);
                            if (packageProvisioning.ResultCode != HttpStatusCode.OK)
                            {
                                throw new Exception("Package Provisioning failed.");
                            }
                        }
                        else
                        {
                            throw new Exception("Provisioning Package Missing.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CommonException(CommonErrorCode.CommunicationPipePackageProvisioningFailed, ex.Message);
            }
            #endregion

            return pbaObject;
        }

        /// <summary>
        /// Sends no password and has no try block, so executor exceptions reach the caller
        /// unchanged. A null ResponseData leaves IMEI and serial number at their defaults. Family
        /// and RadioState are always set.
        /// </summary>
        public CommonUtil.DeviceInfo ReadDeviceInfo()
        {
            CommonUtil.DeviceInfo deviceInfo = new CommonUtil.DeviceInfo();
            deviceInfo.Family = ProductFamily.Bluetooth;
            HttpReadDeviceInventory readInventoryMsg = new HttpReadDeviceInventory();
            m_HttpExecutor.SendAndReceiveMessage(readInventoryMsg);
            if (readInventoryMsg.ResponseData != null)
            {
                deviceInfo.IMEI = readInventoryMsg.ResponseData.deviceInventory.imei;
                deviceInfo.SerialNumber = readInventoryMsg.ResponseData.deviceInventory.serialNumber;
            }
            deviceInfo.RadioState = RadioState.PBB;
            return deviceInfo;
        }

        /// <summary>
        /// Sends the password as the JSON form of AuthenticatePassword and fills the result from
        /// the device inventory in the reply. The bare catch turns every failure into ReadXDIFailed
        /// with the text "Authenticate failed". That includes executor errors and the
        /// NotImplementedException thrown for an unrecognised product.
        /// </summary>
        public CommonUtil.ExtendedDeviceInfo ReadExtendedDeviceInfo(string psw)
        {

            PBBDeviceInfo extendedDeviceInfo = new PBBDeviceInfo();
            extendedDeviceInfo.Family = ProductFamily.Bluetooth;
            AuthenticatePassword content = new AuthenticatePassword(psw);

            try
            {
                HttpPasswordAuthenticate inventory = new HttpPasswordAuthenticate(JSONHelper.ToString(content));
                m_HttpExecutor.SendAndReceiveMessage(inventory);
                if (inventory.ResponseData != null)
                {
                    extendedDeviceInfo.FirmwareVersion = inventory.ResponseData.deviceInventory.fwVersion;
                    extendedDeviceInfo.IMEI = inventory.ResponseData.deviceInventory.imei;
                    extendedDeviceInfo.ProductIdentifier = inventory.ResponseData.deviceInventory.model;
                    extendedDeviceInfo.ManufacturerName = inventory.ResponseData.deviceInventory.manufacturer;
                    extendedDeviceInfo.InactivityTimer = inventory.ResponseData.deviceInventory.inactivityTimer;
                    extendedDeviceInfo.Staged = inventory.ResponseData.deviceInventory.staged;
                    extendedDeviceInfo.SerialNumber = inventory.ResponseData.deviceInventory.serialNumber;
                    extendedDeviceInfo.RMVersion = inventory.ResponseData.deviceInventory.rmVersion;
                    extendedDeviceInfo.LastPackage = inventory.ResponseData.deviceInventory.lastPackage;
                    extendedDeviceInfo.Certificates = inventory.ResponseData.deviceInventory.certificates;
                    extendedDeviceInfo.ResultCode = inventory.ResponseData.deviceInventory.resultCode;
                    extendedDeviceInfo.SoftwareVersion = inventory.ResponseData.deviceInventory.bpHostFwVersion;
                    extendedDeviceInfo.ModelNumber = inventory.ResponseData.deviceInventory.bpModelNumber;
                    // When the device reports "HK2062A" in the model field, the product is renamed
                    // to Si500 and the model number is forced to HK2062A, replacing any
                    // bpModelNumber that was sent.
                    if (extendedDeviceInfo.ProductIdentifier == "HK2062A")
                    {
                        extendedDeviceInfo.ProductIdentifier = "Si500";
                        extendedDeviceInfo.ModelNumber = "HK2062A";
                    }
                    else if (extendedDeviceInfo.ModelNumber == null)
                    {
                        // The model number is derived from the product name only when
                        // bpModelNumber is null. For example, "LEX L10" becomes "HK2056A". A name
                        // that is not listed, including a null name, falls to default, and the
                        // resulting exception is reported as an authentication failure.
                        switch (extendedDeviceInfo.ProductIdentifier)
                        {
                            case "LEX755":
                                extendedDeviceInfo.ModelNumber = "T8167A";
                                break;
                            case "LEX L10":
                                extendedDeviceInfo.ModelNumber = "HK2056A";
                                break;
                            case "LEX L10g":
                                extendedDeviceInfo.ModelNumber = "HK2064A";
                                break;
                            case "LEX L10i":
                                extendedDeviceInfo.ModelNumber = "T4104A/T4105A/T4106A";
                                break;
                            case "LEX L10ig":
                                extendedDeviceInfo.ModelNumber = "T4107A/T4108A/T4109A";
                                break;
                            case "LEX M20":
                                extendedDeviceInfo.ModelNumber = "F0050A";
                                break;
                            case "TML M30":
                                extendedDeviceInfo.ModelNumber = "F0055A";
                                break;
                            case "Si300":
                                extendedDeviceInfo.ModelNumber = "HK2061A";
                                break;
                            case "Si500":
                                extendedDeviceInfo.ModelNumber = "HK2062A";
                                break;
                            case "LTTS-TAB16-CAS":
                                extendedDeviceInfo.ModelNumber = "AAAA";
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    // The codeplug version is copied only when ResponseData is present, after the
                    // product and model numbers have been adjusted.
                    extendedDeviceInfo.CodeplugVersion = inventory.ResponseData.deviceInventory.bpCodeplugVersion;
                }

                // RadioState is set even when the reply carried no inventory, so callers still get
                // a PBB-state object with empty device fields.
                extendedDeviceInfo.RadioState = RadioState.PBB;

            }
            catch
            {
                throw new CommonException(CommonErrorCode.ReadXDIFailed, "Authenticate failed");
            }
            return extendedDeviceInfo;
        }

        /// <summary>
        /// Reads the same inventory without authenticating and uses the same mapping as the
        /// password overload, so any change to the product table must be made in both methods.
        /// Failures are still reported with the text "Authenticate failed".
        /// </summary>
        public CommonUtil.ExtendedDeviceInfo ReadExtendedDeviceInfo()
        {
            PBBDeviceInfo extendedDeviceInfo = new PBBDeviceInfo();
            extendedDeviceInfo.Family = ProductFamily.Bluetooth;
            try
            {
                HttpReadDeviceInventory inventory = new HttpReadDeviceInventory();
                
                m_HttpExecutor.SendAndReceiveMessage(inventory);
                if (inventory.ResponseData != null)
                {
                    extendedDeviceInfo.FirmwareVersion = inventory.ResponseData.deviceInventory.fwVersion;
                    extendedDeviceInfo.IMEI = inventory.ResponseData.deviceInventory.imei;
                    extendedDeviceInfo.ProductIdentifier = inventory.ResponseData.deviceInventory.model;
                    extendedDeviceInfo.ManufacturerName = inventory.ResponseData.deviceInventory.manufacturer;
                    extendedDeviceInfo.InactivityTimer = inventory.ResponseData.deviceInventory.inactivityTimer;
                    extendedDeviceInfo.Staged = inventory.ResponseData.deviceInventory.staged;
                    extendedDeviceInfo.SerialNumber = inventory.ResponseData.deviceInventory.serialNumber;
                    extendedDeviceInfo.RMVersion = inventory.ResponseData.deviceInventory.rmVersion;
                    extendedDeviceInfo.LastPackage = inventory.ResponseData.deviceInventory.lastPackage;
                    extendedDeviceInfo.Certificates = inventory.ResponseData.deviceInventory.certificates;
                    extendedDeviceInfo.ResultCode = inventory.ResponseData.deviceInventory.resultCode;
                    extendedDeviceInfo.SoftwareVersion = inventory.ResponseData.deviceInventory.bpHostFwVersion;
                    extendedDeviceInfo.ModelNumber = inventory.ResponseData.deviceInventory.bpModelNumber;
                    // The same HK2062A normalisation as in the password overload.
                    if (extendedDeviceInfo.ProductIdentifier == "HK2062A")
                    {
                        extendedDeviceInfo.ProductIdentifier = "Si500";
                        extendedDeviceInfo.ModelNumber = "HK2062A";
                    }
                    else if (extendedDeviceInfo.ModelNumber == null)
                    {
                        // The same product-to-model table as in the password overload; any product
                        // not listed here also ends in ReadXDIFailed.
                        switch (extendedDeviceInfo.ProductIdentifier)
                        {
                            case "LEX755":
                                extendedDeviceInfo.ModelNumber = "T8167A";
                                break;
                            case "LEX L10":
                                extendedDeviceInfo.ModelNumber = "HK2056A";
                                break;
                            case "LEX L10g":
                                extendedDeviceInfo.ModelNumber = "HK2064A";
                                break;
                            case "LEX L10i":
                                extendedDeviceInfo.ModelNumber = "T4104A/T4105A/T4106A";
                                break;
                            case "LEX L10ig":
                                extendedDeviceInfo.ModelNumber = "T4107A/T4108A/T4109A";
                                break;
                            case "LEX M20":
                                extendedDeviceInfo.ModelNumber = "F0050A";
                                break;
                            case "TML M30":
                                extendedDeviceInfo.ModelNumber = "F0055A";
                                break;
                            case "Si300":
                                extendedDeviceInfo.ModelNumber = "HK2061A";
                                break;
                            case "Si500":
                                extendedDeviceInfo.ModelNumber = "HK2062A";
                                break;
                            case "LTTS-TAB16-CAS":
                                extendedDeviceInfo.ModelNumber = "AAAA";
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    extendedDeviceInfo.CodeplugVersion = inventory.ResponseData.deviceInventory.bpCodeplugVersion;
                }
                extendedDeviceInfo.RadioState = RadioState.PBB;
            }
            catch
            {
                throw new CommonException(CommonErrorCode.ReadXDIFailed, "Authenticate failed");
            }
            return extendedDeviceInfo;
        }

        #region UnImplemented methods

        /// <summary>
        /// The members from here to TerminateSession throw NotImplementedException without
        /// contacting the device.
        /// </summary>
        public PbaObject ReadBlocks<T>(ICollection<T> blockList)
        {
            throw new NotImplementedException();
        }
        public LanguagePackData ReadLanguagePacksInfo()
        {
            throw new NotImplementedException();
        }

        public void WriteLanguagePacks(LanguagePackData langPackData)
        {
            throw new NotImplementedException();
        }

        public void DeleteLanguagePacks(LanguagePackData langPackData)
        {
            throw new NotImplementedException();
        }

        public void SwitchRadioMode(DeviceMode mode)
        {
            throw new NotImplementedException();
        }

        public void SendFPGAErase(Pba.RadioImage.UpdateFileType fileType)
        {
            throw new NotImplementedException();
        }
    

        public void SendFPGAReset(Pba.RadioImage.UpdateFileType fileType)
        {
            throw new NotImplementedException();
        }

        public void EnableFeature(string fwVersion, string serialNumber, string xmlHashInput, List<byte[]> featureCodeIDs)
        {
            throw new NotImplementedException();
        }

        public string ReadHashInputAndValidate(PbaObject validatePba, List<DataBlockItem> blockList)
        {
            throw new NotImplementedException();
        }

        public void ForceWriteDevice(PbaObject writePBA, ushort sessionID)
        {
            throw new NotImplementedException();
        }

        public void UpdateSerialNumber(string serialNumber)
        {
            throw new NotImplementedException();
        }

        public void UnkillRadio(byte[] authenticationValue)
        {
            throw new NotImplementedException();
        }

        public byte[] ReadUnkillChallengeValue()
        {
            throw new NotImplementedException();
        }

        public void CBIProgramme()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The only member in this region that does work. It sends a termination request with the
        /// caller's code and reason, does not check ResultCode, and lets executor exceptions
        /// propagate.
        /// </summary>
        public void TerminateSession(int code, string reason)
        {
            HttpTerminateSession httpTerminateSession = new HttpTerminateSession(code,reason);
            m_HttpExecutor.SendAndReceiveMessage(httpTerminateSession);
        }

        #endregion

        /// <summary>
        /// The text-to-speech language pack members throw NotImplementedException, like the other
        /// language pack members.
        /// </summary>
        public LanguagePackData ReadTTSLanguagePacksInfo()
        {
            throw new NotImplementedException();
        }

        public void WriteTTSLanguagePacks(LanguagePackData langPackData)
        {
            throw new NotImplementedException();
        }

        public void DeleteTTSLanguagePacks(LanguagePackData langPackData)
        {
            throw new NotImplementedException();
        }       

        #endregion
        #region DepotSequenceManager interface methods

        /// <summary>
        /// Every depot interface member in this class throws NotImplementedException, so no depot
        /// operation reaches the device through it.
        /// </summary>
        public void UpdateMACAddress(byte[] macAddress)
        {
            throw new NotImplementedException();
        }

        public void UpdateIMEType(byte ime)
        {
            throw new NotImplementedException();
        }

        public void UpdateDateCode(byte[] datecode, ushort source)
        {
            throw new NotImplementedException();
        }

        public PasswordStatus ValidateLocalPassword(string password)
        {
            throw new NotImplementedException();
        }

        public byte QueryRadioUpdateStatus()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
