/*
 * Builds a virtual radio file, waits for the virtual detector to report it, and then drives the
 * device the factory makes through three steps: a read, a write of one changed codeplug block, and
 * a read back. The result is then saved. Data moves from a PbaObject built in memory, into the
 * PBA+ container on disk, and back out through the device. Calls follow the order Init, then
 * OpenSession, ReadDevice or WriteDevice, and CloseSession for each operation.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Common.Communication.Simulator;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;

// Programs a virtual radio the way a caller of the library does: discovery, device factory, read, write, save.
class Program
{
    /// <summary>
    /// The P0 format scales by 100 and rounds to a whole percentage, so 0.256 prints as about 26%.
    /// The trailing space keeps successive updates readable on one line.
    /// </summary>
    class ConsoleProgress : IProgressIndicator
    {
        public void UpdateProgress(double fraction)
        {
            Console.Write("{0:P0} ", fraction);
        }
    }

    static void Main()
    {
        // 1. A virtual radio file: a "PBA+" container of the radio's PBA and its DeviceInfo.
        var pba = new PbaObject();
        var items = new IshItemCollection();
        // This header (partition 1, type 100, ID 1) is the one looked up after each read. The item
        // size 2 matches the two data bytes.
        items.Add(new IshHeader(1, 100, 1), new IshItem(2, new byte[] { 0x10, 0x20 }, SequenceManagerResult.Unknown));
        pba.SetCodeplug(items);
        Directory.CreateDirectory(VRDefinitions.VirtualDeviceFolder);
        string radioFile = Path.Combine(VRDefinitions.VirtualDeviceFolder, "example.xpba");
        File.WriteAllBytes(radioFile, PbaPlus(pba.SerializeToBytes(), new PBBDeviceInfo { SerialNumber = "EXAMPLE-1" }));
        Console.WriteLine("Created virtual radio " + radioFile);

        // 2. Discovery: the factory makes the device for the attached radio.
        IMotoDevice radio = null;
        // The attached handler may run on another thread, and this event lets Main block until the
        // handler has run once.
        var attached = new ManualResetEvent(false);
        VirtualDeviceDetector detector = VirtualDeviceDetector.Instance();
        detector.deviceAttached += (sender, e) =>
        {
            foreach (IRadioProfile profile in e.RadioInfoSet)
            {
                Console.WriteLine("Attached radio {0} (PID {1}, {2})", profile.RadioIdString, profile.PID, profile.RadioType);
                // The ?? keeps the first device made. CreateDevice returns null for a profile
                // whose PID the factory does not list, so a later profile in the set can still
                // fill radio.
                radio = radio ?? new VirtualDeviceFactory().CreateDevice(profile);
            }
            // The event is set even when no profile yielded a device, so the null check after the
            // wait handles that case.
            attached.Set();
        };
        detector.Start();
        // Either a 10 s timeout or an attached set with no usable profile ends the program with
        // exit code 1.
        if (!attached.WaitOne(TimeSpan.FromSeconds(10)) || radio == null)
        {
            Console.Error.WriteLine("No virtual radio attached");
            Environment.ExitCode = 1;
            return;
        }
        radio.Init(radio.DeviceInfo, RadioOperation.READ, new ConsoleProgress());

        // 3. Read, write a changed block, read back.
        radio.OpenSession(RadioOperation.READ, null);
        Console.Write("Reading: ");
        PbaObject read = radio.ReadDevice(null);
        radio.CloseSession(false);
        IshItemCollection codeplug = read.GetCodeplugInIshItemCollection();
        // A new IshHeader finds the stored entry because IshHeader compares by value. A missing
        // header makes the indexer throw KeyNotFoundException.
        Console.WriteLine("block 100/1 = {0}", BitConverter.ToString(codeplug[new IshHeader(1, 100, 1)].Data));

        // Update overwrites the existing entry for the same header, where Add would throw.
        codeplug.Update(new IshHeader(1, 100, 1), new IshItem(2, new byte[] { 0x11, 0x22 }, SequenceManagerResult.Unknown));
        var changed = new PbaObject();
        changed.SetCodeplug(codeplug);
        radio.OpenSession(RadioOperation.WRITE, null);
        Console.Write("Writing: ");
        radio.WriteDevice(changed, null);
        radio.CloseSession(false);
        Console.WriteLine("written");

        radio.OpenSession(RadioOperation.READ, null);
        Console.Write("Reading back: ");
        PbaObject readBack = radio.ReadDevice(null);
        radio.CloseSession(false);
        // If the write reached the radio, this prints 11-22 instead of the 10-20 from the first
        // read.
        Console.WriteLine("block 100/1 = {0}", BitConverter.ToString(readBack.GetCodeplugInIshItemCollection()[new IshHeader(1, 100, 1)].Data));

        // 4. Save the result encrypted.
        string saved = Path.Combine(VRDefinitions.BaseFolder, "example-result.pba");
        readBack.Serialize(saved);
        Console.WriteLine("Saved encrypted PBA to {0} ({1} bytes); it loads back with {2} partition(s)",
            saved, new FileInfo(saved).Length, PbaObject.DeserializeFrom(saved).CodeplugData.DataPartitions.Count);
    }

    /// <summary>
    /// Lays out "PBA+" followed by two parts, each as a 4-byte BitConverter length and then its
    /// bytes; this is the layout CombineTool.Decode splits. A 300-byte XML and a 120-byte
    /// DeviceInfo make 4 + (4 + 300) + (4 + 120) = 432 bytes.
    /// </summary>
    static byte[] PbaPlus(byte[] pbaXml, DeviceInfo deviceInfo)
    {
        var info = new MemoryStream();
        new BinaryFormatter().Serialize(info, deviceInfo);
        var container = new MemoryStream();
        container.Write(Encoding.ASCII.GetBytes("PBA+"), 0, 4);
        foreach (byte[] part in new[] { pbaXml, info.ToArray() })
        {
            container.Write(BitConverter.GetBytes(part.Length), 0, 4);
            container.Write(part, 0, part.Length);
        }
        return container.ToArray();
    }
}
