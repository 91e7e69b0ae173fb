/*
 * Checks the virtual-radio simulator end to end: a class fixture writes device containers and
 * configuration files into the simulator's folder, and the tests start the shared
 * VirtualDeviceDetector, collect its attach and detach events, and drive devices made by
 * VirtualDeviceFactory. The detector is one shared instance, so each test subscribes its own
 * handlers in the constructor and removes them in Dispose, and the event lists are filled under a
 * lock. WaitFor polls those lists instead of blocking, so a missing event shows up as a failed
 * assertion after the polling limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Communication.Simulator;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.DeviceDiscovery;
using Pritatro.Common.Communication.Pba;
using Xunit;

namespace Pritatro.Common.Tests
{
    // Radios and configuration files in the VirtualRadios folder beside the library, written once:
    // the simulator's managers read them when first used.
    public class VirtualRadiosFolder
    {
        /// <summary>
        /// The LE system the device list links to SN496; a test later opens a separately built
        /// PCRIPSystemInfo with the same values and expects it to be accepted.
        /// </summary>
        public static readonly PCRIPSystemInfo LE = new PCRIPSystemInfo { AuthenticationKey = new byte[] { 1, 2, 3 }, RemoteHostNameOrAddress = "127.0.0.1", RemotePort = 4000, SystemAlias = "LE1" };

        public VirtualRadiosFolder()
        {
            string folder = VRDefinitions.VirtualDeviceFolder;
            // Deleting and recreating the folder keeps files from an earlier run from adding
            // radios to the four-attach counts the tests wait for.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            Write("pbb.xpba", new PBBDeviceInfo { SerialNumber = "PBB-1" });
            // The Pac serial number is stored as Base64 of its ASCII text, yet scans and reads are
            // expected to report PAC-7.
            Write("pac.xpba", new AstroDeviceInfo { Family = ProductFamily.Pac, SerialNumber = Convert.ToBase64String(Encoding.ASCII.GetBytes("PAC-7")) });
            Write("astro.xpba", new AstroDeviceInfo { SerialNumber = "AST-2" });
            Write("le.xpba", new PCRDeviceInfo { Family = ProductFamily.Pcr496, SerialNumber = "SN496" });
            // Not a PBA+ container; the scan is expected to list only the four real devices, so
            // this file must be skipped.
            File.WriteAllText(Path.Combine(folder, "junk.xpba"), "not a PBA+ container");

            // SN496 is mapped to a PCRIP connection and radio ID and listed under the LE system,
            // which is how the LE test finds it when that system opens.
            var map = new DeviceTypeMap();
            map.DeviceTypeList["SN496"] = new DeviceIDInfo(ConnectionType.ViaPcrip, "LE-RADIO-7");
            map.SaveToFile();
            var leDevices = new VirtualLEDevices();
            leDevices.LESysDeviceList.Add(new LESystemDevicesInfo { LESystem = LE, DeviceIdList = { "SN496" } });
            leDevices.SaveToFile();
        }

        static void Write(string name, DeviceInfo info)
        {
            // Wraps the serialized sample PbaObject and the given device info into PBA+ bytes, so
            // every file carries the same codeplug and differs only in its device info.
            File.WriteAllBytes(Path.Combine(VRDefinitions.VirtualDeviceFolder, name), PbaTests.PbaPlus(PbaTests.Sample().SerializeToBytes(), info));
        }
    }

    public class SimulatorTests : IClassFixture<VirtualRadiosFolder>, IDisposable
    {
        /// <summary>
        /// Shared singleton; handlers come and go with each test instance so one test's events do
        /// not land in another's lists.
        /// </summary>
        readonly VirtualDeviceDetector detector = VirtualDeviceDetector.Instance();
        readonly List<DeviceMsgEventArgs> attached = new List<DeviceMsgEventArgs>(), detached = new List<DeviceMsgEventArgs>();

        public SimulatorTests()
        {
            detector.deviceAttached += OnAttached;
            detector.deviceDetached += OnDetached;
        }

        public void Dispose()
        {
            detector.deviceAttached -= OnAttached;
            detector.deviceDetached -= OnDetached;
        }

        /// <summary>
        /// Events may arrive on another thread, so each list is changed and read under its own
        /// lock.
        /// </summary>
        void OnAttached(object sender, DeviceMsgEventArgs e) { lock (attached) attached.Add(e); }

        void OnDetached(object sender, DeviceMsgEventArgs e) { lock (detached) detached.Add(e); }

        /// <summary>
        /// Polls every 50 ms up to 100 times, about five seconds, until count events arrived, then
        /// flattens each event's RadioInfoSet; it returns whatever arrived even if count was not
        /// reached, leaving the check to the caller.
        /// </summary>
        List<IRadioProfile> WaitFor(List<DeviceMsgEventArgs> events, int count)
        {
            for (int i = 0; i < 100 && events.Count < count; i++) Thread.Sleep(50);
            lock (events) return events.SelectMany(e => e.RadioInfoSet).ToList();
        }

        IRadioProfile StartAndFind(string pid, RadioType type)
        {
            Assert.True(detector.Start());
            // Four attaches are awaited because the folder holds four valid containers; then the
            // profile with the given PID and radio type is picked.
            return WaitFor(attached, 4).First(p => p.PID == pid && p.RadioType == type);
        }

        class Progress : IProgressIndicator
        {
            public readonly List<double> Fractions = new List<double>();
            public void UpdateProgress(double fraction) { Fractions.Add(fraction); }
        }

        class OtherProfile : RadioProfileBase
        {
            public override string RadioIdString { get { return "other"; } }
        }

        [Fact]
        public void StartRaisesOneAttachPerRadio()
        {
            Assert.Equal(DeviceDetectorType.DT_Virtual, detector.DetectorType);
            Assert.True(detector.Start());
            var profiles = WaitFor(attached, 4);
            // The extra pause lets any duplicate attach arrive before the count is checked, so a
            // fifth event fails the test.
            Thread.Sleep(200);
            Assert.Equal(4, attached.Count);
            Assert.True(attached.All(e => e.PnPAction == DevPnPAction.Attached));
            // Ordinal order puts digits before the underscore ('9' is 0x39, '_' is 0x5F), so the
            // two numeric PIDs come first; the PBB and Pac files share the _PBB_VirtualDevice PID.
            Assert.Equal(new[] { "99998", "99999", "_PBB_VirtualDevice", "_PBB_VirtualDevice" }, profiles.Select(p => p.PID).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Contains(profiles, p => p.RadioType == RadioType.MTI_PCR_RADIO && p.RadioIdString == "SN496");
            // The PCR radio keeps its serial number as its ID, while the Astro radio gets a
            // generated ID starting with VR_.
            Assert.Contains(profiles, p => p.RadioType == RadioType.ASTRO_DIGITAL_RADIO && p.RadioIdString.StartsWith("VR_"));
        }

        [Fact]
        public void ScanAttachAndDetachFromCode()
        {
            StartAndFind("99999", RadioType.ASTRO_DIGITAL_RADIO);
            lock (attached) attached.Clear();
            // A scan after Start is expected to raise the four attaches again and to return the
            // device infos with the Pac serial already decoded.
            List<DeviceInfo> scanned = detector.ScanVirtualDevices();
            Assert.Equal(new[] { "AST-2", "PAC-7", "PBB-1", "SN496" }, scanned.Select(d => d.SerialNumber).OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(4, attached.Count);
            Assert.NotEmpty(VirtualDeviceManager.Instance.GetBufferedDevices(ConnectionType.ViaPcrip, "SN496"));

            var device = new KeyValuePair<DeviceInfo, PbaObject>(new PBBDeviceInfo { SerialNumber = "NEW-1", RadioID = "KEEP" }, PbaTests.Sample());
            // Passing true as the third argument keeps the given RadioID KEEP; without it the same
            // device gets a generated VR_ ID.
            detector.AttachDevice(device, false, true);
            IRadioProfile profile = attached.Last().RadioInfoSet.Single();
            Assert.Equal("KEEP", profile.RadioIdString);
            detector.AttachDevice(device, false);
            Assert.StartsWith("VR_", attached.Last().RadioInfoSet.Single().RadioIdString);

            // Detaching raises one detach event carrying the very profile object that was
            // attached.
            Assert.True(detector.DetachDevice(profile));
            Assert.Same(profile, detached.Single().RadioInfoSet.Single());
        }

        [Fact]
        public void FactoryMakesDevicesForItsPids()
        {
            var factory = new VirtualDeviceFactory();
            Assert.IsType<VirtualMotoDevice>(factory.CreateDevice(StartAndFind("99998", RadioType.MTI_PCR_RADIO)));
            Assert.IsType<VirtualMotoDevice>(factory.CreateDevice(StartAndFind("_PBB_VirtualDevice", RadioType.MOTOTRBO_DISPLAY_RADIO)));
            // An unknown PID on a different profile type yields null rather than a device.
            Assert.Null(factory.CreateDevice(new OtherProfile { PID = "12345" }));
        }

        [Fact]
        public void ReadAndWriteAVirtualRadio()
        {
            Assert.True(detector.Start());
            var factory = new VirtualDeviceFactory();
            // The PBB and Pac files share this PID, so the Pac radio is the one whose created
            // device reports AstroDeviceInfo.
            IRadioProfile pac = WaitFor(attached, 4).Single(p => p.PID == "_PBB_VirtualDevice" && factory.CreateDevice(p).DeviceInfo is AstroDeviceInfo);
            IMotoDevice radio = factory.CreateDevice(pac);
            var progress = new Progress();
            // The device is initialized with its own DeviceInfo and a progress sink before the
            // session opens; the test expects 0 from OpenSession.
            radio.Init(radio.DeviceInfo, RadioOperation.READ, progress);
            Assert.Equal(0, radio.OpenSession(RadioOperation.READ, new SessionParameter()));
            Assert.Equal("PAC-7", radio.ReadDeviceInfo().SerialNumber);
            Assert.IsType<AstroDeviceInfo>(radio.ReadExtendedDeviceInfo());

            PbaObject read = radio.ReadDevice(null);
            // The sample codeplug item keyed by IshHeader(2, 20, 1) holds 4, 5, 6, and a full read
            // ends with a progress fraction of 1.0.
            Assert.Equal(new byte[] { 4, 5, 6 }, read.GetCodeplugInIshItemCollection()[new IshHeader(2, 20, 1)].Data);
            Assert.Equal(1.0, progress.Fractions.Last());
            PbaObject blocks = radio.ReadBlocks(new List<IshHeader> { new IshHeader(1, 10, 2) });
            Assert.Equal(new byte[] { 3 }, blocks.GetCodeplugInIshItemCollection().Single().Value.Data);
            // Closing a read session raises no detach; closing the write session below raises
            // exactly one, with the same radio ID, while the serial number stays PAC-7.
            radio.CloseSession(false);
            Assert.Empty(detached);

            var written = new PbaObject();
            written.SetCodeplug(new byte[] { 7, 7 });
            radio.OpenSession(RadioOperation.WRITE, new SessionParameter());
            radio.WriteDevice(written, null);
            radio.CloseSession(false);
            Assert.Single(detached);
            Assert.Equal("PAC-7", radio.DeviceInfo.SerialNumber);
            Assert.Equal(pac.RadioIdString, detached.Single().RadioInfoSet.Single().RadioIdString);
            Assert.Equal(new byte[] { 7, 7 }, radio.ReadDevice(null).GetCodeplugInImage());

            var update = new PbaObject();
            update.SetCodeplug(new byte[] { 8 });
            // UpdateDevice replaces the codeplug with no session open, as the next read shows.
            radio.UpdateDevice(update);
            Assert.Equal(new byte[] { 8 }, radio.ReadDevice(null).GetCodeplugInImage());
        }

        [Fact]
        public void LogicEngineAttachesAndDetachesItsRadios()
        {
            StartAndFind("99998", RadioType.MTI_PCR_RADIO);
            lock (attached) attached.Clear();
            // Built separately with the fixture's values; opening it is expected to attach SN496
            // alone.
            var copy = new PCRIPSystemInfo { AuthenticationKey = new byte[] { 1, 2, 3 }, RemoteHostNameOrAddress = "127.0.0.1", RemotePort = 4000, SystemAlias = "LE1" };
            Assert.True(VirtualLeManager.Instance.OpenVirtualLE(copy));
            IRadioProfile profile = WaitFor(attached, 1).Single();
            Assert.Equal("SN496", profile.RadioIdString);

            // a write re-attaches the radio; the re-opened LE brings it back with the written codeplug
            IMotoDevice radio = new VirtualDeviceFactory().CreateDevice(profile);
            radio.Init(radio.DeviceInfo, RadioOperation.WRITE, new Progress());
            radio.OpenSession(RadioOperation.WRITE, new SessionParameter());
            var written = new PbaObject();
            written.SetCodeplug(new byte[] { 9 });
            radio.WriteDevice(written, null);
            radio.CloseSession(false);
            // Two detaches of SN496 are expected: one from closing the write session and one from
            // closing the LE.
            Assert.True(VirtualLeManager.Instance.CloseVirtualLE(copy));
            Assert.Equal(new[] { "SN496", "SN496" }, WaitFor(detached, 2).Select(p => p.RadioIdString));
            lock (attached) attached.Clear();
            // Reopening the LE brings SN496 back, and a fresh device reads the written byte 9, so
            // the write persists across closing and reopening the LE.
            Assert.True(VirtualLeManager.Instance.OpenVirtualLE(copy));
            radio = new VirtualDeviceFactory().CreateDevice(WaitFor(attached, 1).Single());
            radio.Init(radio.DeviceInfo, RadioOperation.READ, new Progress());
            Assert.Equal(new byte[] { 9 }, radio.ReadDevice(null).GetCodeplugInImage());
            // An alias absent from the LE device list is refused.
            Assert.False(VirtualLeManager.Instance.OpenVirtualLE(new PCRIPSystemInfo { SystemAlias = "unknown" }));
        }

        [Fact]
        public void ConfigurationFilesRoundTrip()
        {
            // Loads the files the fixture saved and checks that the map entry and the LE system,
            // with its key and port, come back intact.
            DeviceIDInfo id = DeviceTypeMap.LoadFromFile().DeviceTypeList["SN496"];
            Assert.Equal(ConnectionType.ViaPcrip, id.ConnType);
            Assert.Equal("LE-RADIO-7", id.RadioID);
            LESystemDevicesInfo le = VirtualLEDevices.LoadFromFile().LESysDeviceList.Single();
            Assert.Equal(new[] { "SN496" }, le.DeviceIdList);
            Assert.Equal(new byte[] { 1, 2, 3 }, le.LESystem.AuthenticationKey);
            Assert.Equal(4000, le.LESystem.RemotePort);
        }
    }
}
