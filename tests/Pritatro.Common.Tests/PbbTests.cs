using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;
using Pritatro.Common.CustomException;
using Pritatro.Common.Tests.StandIns;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class PbbTests : IDisposable
    {
        readonly StandInPbbDevice device = new StandInPbbDevice();
        readonly HttpMessageExecutor executor;
        readonly PBBSequenceManager manager;
        /// <summary>
        /// A new GUID under the temp path gives each test instance its own directory, so files
        /// written by one test never show up in another.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public PbbTests()
        {
            executor = new HttpMessageExecutor(device.BaseAddress);
            // The manager sends through this same executor, so ConfigServiceMessages can also
            // drive the executor directly against the same device.
            manager = new PBBSequenceManager(executor);
        }

        public void Dispose()
        {
            executor.Dispose();
            device.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes the content under the per-test directory and returns the full path that the
        /// FileItem constructors take; reusing a name overwrites the earlier file.
        /// </summary>
        string LocalFile(string name, string content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// With no items, as for the certificate-wide steps, the set is empty and only its name
        /// tells the manager what to do.
        /// </summary>
        static FileSet Set(string name, params FileItem[] items)
        {
            var set = new FileSet(name);
            set.FileItemsList.AddRange(items);
            return set;
        }

        [Fact]
        public void ReadsDeviceIdentity()
        {
            DeviceInfo info = manager.ReadDeviceInfo();
            Assert.Equal(ProductFamily.Bluetooth, info.Family);
            Assert.Equal(device.Imei, info.IMEI);
            Assert.Equal(device.SerialNumber, info.SerialNumber);
            Assert.Equal(RadioState.PBB, info.RadioState);
        }

        [Fact]
        public void ReadsExtendedInfoWithAndWithoutPassword()
        {
            var info = (PBBDeviceInfo)manager.ReadExtendedDeviceInfo("secret");
            Assert.Equal("HK2056A", info.ModelNumber);
            Assert.Equal(device.FirmwareVersion, info.FirmwareVersion);
            Assert.Equal(300, info.InactivityTimer);
            Assert.Equal("HK2056A", ((PBBDeviceInfo)manager.ReadExtendedDeviceInfo()).ModelNumber);

            // A wrong password fails with ReadXDIFailed in particular, whereas the unknown-model
            // case below only checks that some CommonException is thrown.
            var error = Assert.Throws<CommonException>(() => manager.ReadExtendedDeviceInfo("wrong"));
            Assert.Equal(CommonErrorCode.ReadXDIFailed, error.ErrorCode);
            device.Model = "unknown model";
            Assert.Throws<CommonException>(() => manager.ReadExtendedDeviceInfo());
        }

        [Fact]
        public void ReadsDeviceIntoPbaWithTheDeviceLog()
        {
            var reference = new PbaObject();
            // The reference FileCollection set holds the manifest file; after the read that set
            // holds instead a single log item taken from the device.
            reference.FileSetList.Add(Set("FileCollection", new FileItem(0, null, 0, null, LocalFile("manifest.xml", "<collect>logs</collect>"))));
            device.Staged = "Yes";

            PbaObject read = manager.ReadDevice(reference, 1);
            Assert.Equal(device.HostFirmwareVersion, read.PbbReadData.FirmwareVersion);
            Assert.Equal(device.FirmwareVersion, read.PbbReadData.PBBFirmwareVersion);
            Assert.Equal(device.CodeplugVersion, read.PbbReadData.CodeplugVersion);
            Assert.True(read.IsStaged);
            Assert.Equal("com.pritatro.ptt", read.PbbReadData.Apps.Single().Name);
            Assert.Equal(new[] { "PTT" }, read.PbbReadData.License);
            FileItem log = read.GetFileListBySetName("FileCollection").Single();
            Assert.Equal("uelog-1.txt", log.Name);
            Assert.Contains("link up", Encoding.UTF8.GetString(log.FileContent));
        }

        [Fact]
        public void WritesAJobStepByStep()
        {
            var job = new PbaObject();
            // Each set name selects one write step, and each file's content becomes the value the
            // device stores.
            job.FileSetList.Add(Set("PBBProvisioningPackage", new FileItem(0, null, 0, null, LocalFile("prov.pkg", "provisioning-7"))));
            job.FileSetList.Add(Set("Configuration", new FileItem(0, null, 0, null, LocalFile("conf.pkg", "configuration-2"))));
            job.FileSetList.Add(Set("PBBHomeSet", new FileItem(0, null, 0, null, LocalFile("home.pkg", "home-1"))));
            job.FileSetList.Add(Set("SimpleTouch", new FileItem(0, null, 0, null, LocalFile("touch.pkg", "touch-1"))));
            job.FileSetList.Add(Set("PBBApplicationUninstall", new FileItem { Name = "com.pritatro.ptt" }));
            job.FileSetList.Add(Set("PBBApplicationInstall", new FileItem(0, null, 0, null, LocalFile("maps.apk", "apk"), "com.pritatro.maps")));
            job.FileSetList.Add(Set("PBBUninstallAllCertificate"));
            job.FileSetList.Add(Set("PBBCertificate", new FileItem(0, null, 0, null, LocalFile("ca.pem", "pem"), "ca.pem")));
            job.FileSetList.Add(Set("PBBDisableAllCertifcate"));
            // Unlike the other items, the license item passes its path in the second constructor
            // argument and leaves the fifth null.
            job.FileSetList.Add(Set("PBBLicense", new FileItem(0, LocalFile("lic.bin", "VIDEO"), 0, null, null, "PBBLicense")));
            // Firmware goes through UpdateData.MemoryImages rather than a file set; the file
            // content "2.0.0" becomes the device's firmware version.
            job.UpdateData.MemoryImages.Add(new AstroMemoryImage(RadioImage.UpdateFileType.HOST, LocalFile("fw.bin", "2.0.0")));
            job.FileSetList.Add(Set("FusionRebootPackage", new FileItem(0, null, 0, null, LocalFile("reboot.pkg", "reboot"))));
            // A pre-existing certificate is seeded so the assertion below can show that the
            // uninstall-all step removed it before ca.pem was added.
            device.Certificates.Add("old.pem");

            // the files being open for reading elsewhere does not stop a job that only reads them
            List<FileStream> readers = new[] { "prov.pkg", "maps.apk", "ca.pem", "lic.bin", "fw.bin" }.Select(f => File.OpenRead(Path.Combine(dir, f))).ToList();
            // WriteDevice must return the very job instance passed in; the readers are disposed in
            // finally even if the write throws.
            try { Assert.Same(job, manager.WriteDevice(job, 1, null)); }
            finally { readers.ForEach(r => r.Dispose()); }
            // The packages arrive in the order their sets were added, with the reboot package
            // last, and that package also sets RebootRequested.
            Assert.Equal(new[] { "provisioning-7", "configuration-2", "home-1", "touch-1", "reboot" }, device.Packages);
            Assert.True(device.RebootRequested);
            // Only the installed maps app remains, so the uninstall of the ptt app ran as well.
            Assert.Equal(new[] { "com.pritatro.maps" }, device.Apps.Keys);
            Assert.Equal(new[] { "ca.pem" }, device.Certificates);
            Assert.False(device.SystemCertificatesEnabled);
            Assert.Contains("VIDEO", device.Licenses);
            Assert.Equal("2.0.0", device.FirmwareVersion);

            // A separate job is used because the first job's disable set leaves system
            // certificates off; this enable-only job turns them back on.
            var enable = new PbaObject();
            enable.FileSetList.Add(Set("PBBEnableAllCertificate"));
            manager.WriteDevice(enable, 1, null);
            Assert.True(device.SystemCertificatesEnabled);
        }

        [Fact]
        public void FailedStepsGiveTheirErrorCodes()
        {
            var job = new PbaObject();
            // A set whose file does not exist makes the step fail, and each kind of step reports
            // its own error code.
            job.FileSetList.Add(Set("SimpleTouch", new FileItem(0, null, 0, null, Path.Combine(dir, "missing.pkg"))));
            Assert.Equal(CommonErrorCode.CommunicationPipeSimpleTouchFailed, Assert.Throws<CommonException>(() => manager.WriteDevice(job, 1, null)).ErrorCode);

            // Replacing index 0 leaves the job with a single uninstall step, for an app the device
            // does not have.
            job.FileSetList[0] = Set("PBBApplicationUninstall", new FileItem { Name = "not.installed" });
            Assert.Equal(CommonErrorCode.CommunicationPipeRemoveAppFailed, Assert.Throws<CommonException>(() => manager.WriteDevice(job, 1, null)).ErrorCode);

            var reference = new PbaObject();
            // A missing manifest file fails the read with the UE-log code rather than a generic
            // one.
            reference.FileSetList.Add(Set("FileCollection", new FileItem(0, null, 0, null, Path.Combine(dir, "missing.xml"))));
            Assert.Equal(CommonErrorCode.CommunicationPipeReadUELogFailed, Assert.Throws<CommonException>(() => manager.ReadDevice(reference, 1)).ErrorCode);

            // The HttpInstallApp constructor itself throws for a missing apk, so no message
            // reaches the executor.
            var missing = Assert.Throws<CommonException>(() => new HttpInstallApp(Path.Combine(dir, "missing.apk"), "x"));
            Assert.Equal(CommonErrorCode.ErrorConnectionFailure, missing.ErrorCode);
        }

        [Fact]
        public void FactoryResetJobResetsAndEndsTheSession()
        {
            // A factory-reset job needs no file sets. It resets the device, clears its apps, and
            // ends the session with code 13 in the JSON body.
            manager.WriteDevice(new PbaObject { IsFactoryResetOp = true }, 1, null);
            Assert.True(device.FactoryReset);
            Assert.Empty(device.Apps);
            Assert.Contains("\"code\":13", device.TerminatedSession);
        }

        [Fact]
        public void TerminatesTheSession()
        {
            // The code and message passed in show up as JSON fields in the body the device
            // records.
            manager.TerminateSession(11, "Logout");
            Assert.Contains("\"message\":\"Logout\"", device.TerminatedSession);
        }

        [Fact]
        public void ConfigServiceMessages()
        {
            device.ConfigFiles["SAC"] = new byte[] { 1, 2, 3 };
            var get = new HttpProvGetConfig("SAC");
            // The config file stored under "SAC" comes back byte for byte in ConfigFileData.
            executor.SendAndReceiveMessage(get);
            Assert.Equal(new byte[] { 1, 2, 3 }, get.ConfigFileData);

            // The upload maps each file name to a stream, and the device stores the bytes under
            // that name; content the device rejects gives HttpProvConfigFileRejected.
            executor.SendAndReceiveMessage(new HttpProvUploadConfig(new Dictionary<string, Stream> { { "TG.xml", new MemoryStream(Encoding.UTF8.GetBytes("<tg/>")) } }));
            Assert.Equal("<tg/>", Encoding.UTF8.GetString(device.ConfigFiles["TG.xml"]));
            var rejected = Assert.Throws<CommonException>(() => executor.SendAndReceiveMessage(
                new HttpProvUploadConfig(new Dictionary<string, Stream> { { "bad.xml", new MemoryStream(Encoding.UTF8.GetBytes("not xml")) } })));
            Assert.Equal(CommonErrorCode.HttpProvConfigFileRejected, rejected.ErrorCode);

            var version = new HttpProvGetVersion();
            executor.SendAndReceiveMessage(version);
            Assert.Equal("TC2", version.VersionData.TcVersion);
            var cfs = new HttpProvGetCfs();
            executor.SendAndReceiveMessage(cfs);
            Assert.Equal("CFS-42", cfs.CFSHardwareID);
            var serial = new HttpProvGetSerialNumber();
            // The serial request is sent wrapped with 0, yet the inner message still receives the
            // parsed serial number.
            executor.SendAndReceiveMessage(new MultiPipeMessageWrapper(0, serial));
            Assert.Equal(device.SerialNumber, serial.SerialNumber);
            // The new password keeps its space intact on the device side.
            executor.SendAndReceiveMessage(new HttpProvUpdatePassword("n3w pass"));
            Assert.Equal("n3w pass", device.ConfigUserPassword);

            // Asking for a config file the device lacks gives HttpReplyUnexpectedStatus, not an
            // empty result.
            var notFound = Assert.Throws<CommonException>(() => executor.SendAndReceiveMessage(new HttpProvGetConfig("none")));
            Assert.Equal(CommonErrorCode.HttpReplyUnexpectedStatus, notFound.ErrorCode);
        }

        [Fact]
        public void JsonRoundTripsTheModels()
        {
            // InnerInventory takes its values by position: "LEX L10" is the model and 30 the
            // inactivity timer, which the parsed copy must keep.
            var inventory = new DeviceInventory(new InnerInventory("S1", "M", "LEX L10", "I1", "1.0", 30, "no", "R", "P", "C", 0, "B", "CP", "H"));
            DeviceInventory back = JSONHelper.Parse<DeviceInventory>(JSONHelper.ToString(inventory));
            Assert.Equal("LEX L10", back.deviceInventory.model);
            Assert.Equal(30, back.deviceInventory.inactivityTimer);
            // AuthenticatePassword serializes to a single Password property and nothing else.
            Assert.Equal("{\"Password\":\"pw\"}", JSONHelper.ToString(new AuthenticatePassword("pw")));
        }
    }
}
