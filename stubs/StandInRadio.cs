// Stand-in for a Tetra radio on a serial link, for the tests: it opens a pseudo-terminal pair, gives the
// slave's path as the port name for TetraCommPipe, and answers the SBEP flash protocol, AT commands, RP
// messages and the RCE boot-loader download from its own memory image, identity and state. It is not the
// radio's firmware; it keeps just the state the protocols report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Pritatro.Common.Tests.StandIns
{
    public class StandInRadio : IDisposable
    {
        public const uint MemorySize = 0x40000;
        const byte Ack = 0x50, Busy = 0x60;

        readonly int _master, _slave;
        readonly Thread _thread;
        volatile bool _stop;
        readonly List<byte> _pending = new List<byte>();

        public StandInRadio()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("no pseudo-terminal");
            var name = new StringBuilder(128); // ptsname_r: the tests make radios on several threads at once
            ptsname_r(_master, name, (IntPtr)name.Capacity);
            PortName = name.ToString();
            // kept open so the master never sees a hang-up while the port is closed, and set raw (no echo)
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            for (uint i = 0; i < MemorySize; i++) Memory[i] = 0xFF;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public string PortName { get; private set; }

        // --- state the radio reports or changes ---
        public byte[] Memory = new byte[MemorySize];
        public ushort HwID = 0x1234;
        public ushort FlashVID = 0x0089, FlashPID = 0x8817;
        public uint SessionID = 0xA1B2C3D4;
        public byte[] TEI = { 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 };
        public byte[] UID = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
        public byte[] FDT = new byte[64];
        public byte[] HwConfig = { 0x48, 0x57, 0x43, 0x46, 0x01, 0x02 };
        public byte[] BootReason = { 0x02, 0, 0, 0, 0, 0 };
        public byte[] PlatformInfo = new byte[2000];
        public Dictionary<string, byte[]> CPData = new Dictionary<string, byte[]>();
        public ushort BufferSize = 0x0800;
        public byte FlashStatus = 0xFF;
        public bool Verify, FsInitialized, MagicKeyProgrammed, Compress, Decompress, CorruptFlag, RestoredPDV2, PoweredOff;
        public byte MemoryType = 0xFF, ResetMode = 0xFF;
        public ushort BaseHwID, ReadDataSize;
        public uint EraseBegin, EraseEnd = MemorySize - 1;
        public string CPBlockID;
        public uint CPOffset;

        // --- link behaviour ---
        /// <summary>Boot code R2.50: each request is acknowledged with 0x50 before its reply.</summary>
        public bool AckMode;
        /// <summary>Requests answered with busy (0x60) before one is accepted, in ACK mode.</summary>
        public int BusyReplies;
        /// <summary>The radio does not answer at all.</summary>
        public bool Silent;
        public int RequestCount;

        /// <summary>Sends bytes on the radio's own initiative.</summary>
        public void Send(byte[] data)
        {
            write(_master, data, (IntPtr)data.Length);
        }

        void Run()
        {
            var buffer = new byte[4096];
            while (!_stop)
            {
                var fds = new[] { new PollFd { fd = _master, events = 1 } };
                if (poll(fds, 1, 50) <= 0 || (fds[0].revents & 1) == 0) continue;
                int n = (int)read(_master, buffer, (IntPtr)buffer.Length);
                if (n <= 0) { Thread.Sleep(10); continue; }
                for (int i = 0; i < n; i++) _pending.Add(buffer[i]);
                while (!Silent && TakeFrame()) { }
                if (Silent) _pending.Clear();
            }
        }

        // The first byte tells the protocol: 0xFx SBEP, 0x00 RP, 'A' an AT command, "aA" auto-baud, 0x55/0xAA an RCE header.
        bool TakeFrame()
        {
            if (_pending.Count == 0) return false;
            byte first = _pending[0];
            if (first == 0x00) return TakeRp();
            if (first == 'A') return TakeAt();
            if (first == 'a') return TakeAutoBaud();
            if (first == 0x55 || first == 0xAA) return TakeRce();
            if ((first & 0xF0) != 0xF0) { _pending.RemoveAt(0); return true; }
            return TakeSbep();
        }

        // One SBEP request: code(2) [len] ... CS; low nibble of byte 0 = bytes after byte 1 (0xF: a 16-bit length follows).
        bool TakeSbep()
        {
            if (_pending.Count < 2) return false;
            int size = _pending[0] & 0x0F;
            int header = 2;
            if (size == 0x0F)
            {
                if (_pending.Count < 4) return false;
                size = (_pending[2] << 8) | _pending[3];
                header = 4;
            }
            size = Math.Max(size, 1); // F0 xx codes announce nothing but carry a checksum
            if (_pending.Count < header + size) return false;
            byte[] frame = _pending.GetRange(0, header + size).ToArray();
            _pending.RemoveRange(0, frame.Length);
            RequestCount++;
            if (AckMode)
            {
                if (BusyReplies > 0) { BusyReplies--; Send(new[] { Busy }); return true; }
                byte[] reply = Answer(frame, header);
                var acked = new byte[1 + (reply == null ? 0 : reply.Length)];
                acked[0] = Ack;
                if (reply != null) Array.Copy(reply, 0, acked, 1, reply.Length);
                Send(acked);
            }
            else
            {
                byte[] reply = Answer(frame, header);
                if (reply != null) Send(reply);
            }
            return true;
        }

        static uint Get(byte[] data, int offset, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }

        static byte[] Frame(ushort code, params byte[][] parts)
        {
            var body = new List<byte> { (byte)(code >> 8), (byte)code };
            foreach (var part in parts) body.AddRange(part);
            int sum = 0;
            foreach (byte b in body) sum += b;
            body.Add((byte)(0xFF - (sum & 0xFF)));
            return body.ToArray();
        }

        static byte[] Be(uint value, int count)
        {
            var bytes = new byte[count];
            for (int i = count - 1; i >= 0; i--, value >>= 8) bytes[i] = (byte)value;
            return bytes;
        }

        static byte[] Nak()
        {
            return Frame(0xF186);
        }

        byte[] Answer(byte[] f, int header)
        {
            int sum = 0;
            foreach (byte b in f) sum += b;
            if ((sum & 0xFF) != 0xFF) return Nak();
            switch ((f[0] << 8) | f[1])
            {
                case 0xF511: return Read(Get(f, 3, 3) | (Get(f, 3, 3) >= 0xF00000 ? 0xFF000000 : 0), f[2], 3);
                case 0xF741: return Read(Get(f, 4, 4), (int)Get(f, 2, 2), 4);
                case 0xF612: return CheckSum(Get(f, 4, 3), Get(f, 2, 2), 0xF381);
                case 0xF942: return CheckSum(Get(f, 6, 4), Get(f, 2, 4), 0xF3B1);
                case 0xF013: return Frame(0xF482, Be(BufferSize, 2), new byte[] { 0 });
                case 0xF014: return Frame(0xF583, new[] { FlashStatus }, Be(EraseBegin, 3));
                case 0xF144: return Frame(0xF6B3, new[] { FlashStatus }, Be(EraseBegin, 4));
                case 0xF015: Fill(0xFF); return Frame(0xF484, Be(EraseBegin, 3));
                case 0xF145: Fill(0xFF); return Frame(0xF5B4, Be(EraseBegin, 4));
                case 0xF016: Fill(0x00); return Frame(0xF484, Be(EraseBegin, 3));
                case 0xF146: Fill(0x00); return Frame(0xF5B4, Be(EraseBegin, 4));
                case 0xFF17: return Write(Get(f, 4, 3), f, 7, 3);
                case 0xFF47: return Write(Get(f, 4, 4), f, 8, 4);
                default: return Nak();
            }
        }

        void Fill(byte value)
        {
            for (uint a = EraseBegin; a <= EraseEnd && a < MemorySize; a++) Memory[a] = value;
            FlashStatus = value;
        }

        byte[] Pseudo(uint address)
        {
            switch (address)
            {
                case 0xFFFFFF01: return Be(HwID, 2);
                case 0xFFFFFF02: return Be(((uint)FlashVID << 16) | FlashPID, 4);
                case 0xFFFFFF1A: return Be(SessionID, 4).Concat(new byte[4]).ToArray();
                case 0xFFFFFF1B: return TEI;
                case 0xFFFFFF1C: return FDT;
                case 0xFFFFFF1E: return HwConfig;
                case 0xFFFFFF1F: return BootReason;
                case 0xFFFFFF20: return PlatformInfo;
                case 0xF0FFFF07: return UID;
                case 0xFFFFFF1D:
                    byte[] block;
                    if (CPBlockID == null || !CPData.TryGetValue(CPBlockID, out block) || CPOffset > block.Length) return null;
                    var data = new byte[block.Length - CPOffset];
                    Array.Copy(block, CPOffset, data, 0, data.Length);
                    return data;
                default: return null;
            }
        }

        byte[] Read(uint address, int length, int addressSize)
        {
            byte[] data = Pseudo(address);
            if (data != null)
            {
                if (data.Length > length) Array.Resize(ref data, length);
            }
            else
            {
                if (length == 0 || address >= MemorySize || address + length > MemorySize) return Nak();
                data = new byte[length];
                Array.Copy(Memory, address, data, 0, length);
            }
            return Frame(addressSize == 3 ? (ushort)0xFF80 : (ushort)0xFFB0, Be((uint)(addressSize + data.Length + 1), 2), Be(address, addressSize), data);
        }

        byte[] CheckSum(uint address, uint length, ushort code)
        {
            if (address + length > MemorySize) return Nak();
            uint sum = 0;
            for (uint i = 0; i < length; i++) sum += Memory[address + i];
            return Frame(code, Be(sum & 0xFFFF, 2));
        }

        byte[] Write(uint address, byte[] f, int dataOffset, int addressSize)
        {
            var data = new byte[f.Length - dataOffset - 1];
            Array.Copy(f, dataOffset, data, 0, data.Length);
            bool control = addressSize == 3 ? address == 0xFFFFFF : address == 0xFFFFFFFF;
            bool ok = control ? Control(data) : address + data.Length <= MemorySize;
            if (!control && ok) Array.Copy(data, 0, Memory, address, data.Length);
            if (control && data.Length > 0 && data[0] == 0x21) return null; // reset: the radio goes away
            ushort code = addressSize == 3 ? (ok ? (ushort)0xF484 : (ushort)0xF485) : (ok ? (ushort)0xF5B4 : (ushort)0xF5B5);
            return Frame(code, Be(address, addressSize));
        }

        // "DEP" control commands: the first data byte of a write to the pseudo-address.
        bool Control(byte[] d)
        {
            if (d.Length == 0) return false;
            switch (d[0])
            {
                case 0x03: PoweredOff = true; return true;
                case 0x06: Verify = d[1] != 0; return true;
                case 0x07: MemoryType = d[1]; return true;
                case 0x08: EraseBegin = Get(d, 1, 4); EraseEnd = Get(d, 5, 4); return d.Length == 9;
                case 0x10: Decompress = d[1] != 0; return true;
                case 0x11: FsInitialized = true; return true;
                case 0x12: MagicKeyProgrammed = true; return true;
                case 0x13: BaseHwID = (ushort)Get(d, 1, 2); return true;
                case 0x17: Compress = d[1] != 0; return true;
                case 0x18: ReadDataSize = (ushort)Get(d, 1, 2); return true;
                case 0x1A: SessionID = Get(d, 1, 4); return true;
                case 0x21: ResetMode = d[1]; return true;
                case 0x23: FDT = new byte[d.Length - 1]; Array.Copy(d, 1, FDT, 0, FDT.Length); return true;
                case 0x24: CPBlockID = new string(new[] { (char)d[1], (char)d[2] }); CPOffset = Get(d, 3, 4); return true;
                case 0x25: RestoredPDV2 = true; return true;
                case 0x26: CorruptFlag = false; return true;
                case 0x27: CorruptFlag = true; return true;
                default: return false;
            }
        }

        // --- AT state ---
        public string Manufacturer = "Pritatro", ModelType = "VT5366", AtTEI = "041AB926D5FE061", ISSI = "9999994300", GSSI = "9999990003";
        public string RadioVersion = "1.24.33.13", ControlHeadVersion = "4.24.03", OPTA = "B82", CpuId = "0050E";
        public string DmsText = "LINE1\r\nLINE2", AccessCode = "1234";
        public int FClass, RPState = -1;

        // AT command up to CR; verbose replies end with the final result OK, ERROR or +CME ERROR: 16 (incorrect password)
        bool TakeAt()
        {
            int end = _pending.IndexOf(0x0D);
            if (end < 0) return false;
            string command = Encoding.ASCII.GetString(_pending.GetRange(0, end).ToArray());
            _pending.RemoveRange(0, end + 1);
            string reply = At(command);
            Send(Encoding.ASCII.GetBytes(reply));
            return true;
        }

        string At(string command)
        {
            const string ok = "\r\nOK\r\n", badCode = "\r\n+CME ERROR: 16\r\n";
            string argument = command.Substring(command.IndexOf('=') + 1);
            if (command == "ATI")
                return string.Format("Manufacturer: {0}\r\nModel Type: {1}\r\nTEI: {2}\r\nBirth-OPTA: {3}\r\nISSI: {4}\r\nGSSI: {5}\r\n" +
                    "Radio_Ver: {6}\r\nCPU_HW_ID: {7}\r\nCtrl_Ver: {8}\r\nOK\r\n", Manufacturer, ModelType, AtTEI, OPTA, ISSI, GSSI, RadioVersion, CpuId, ControlHeadVersion);
            if (command.StartsWith("AT+MCDMSEXT="))
                return argument != AccessCode ? badCode : "\r\n" + DmsText + "\r\n" + ok;
            if (command.StartsWith("AT+MCDMSERS="))
            {
                if (argument != AccessCode) return badCode;
                DmsText = "";
                return ok;
            }
            if (command.StartsWith("AT+MCDMSCHCOD="))
            {
                string[] codes = argument.Split(',');
                if (codes[0] != AccessCode) return badCode;
                AccessCode = codes[1];
                return ok;
            }
            if (command.StartsWith("AT+FCLASS=")) { FClass = int.Parse(argument); return ok; }
            if (command.StartsWith("AT+MCRPS=")) { RPState = int.Parse(argument); return ok; }
            return "\r\nERROR\r\n";
        }

        // --- RP state ---
        public bool Mobile, ProtocolII;
        public bool PortableCPChanged, MobileControlHeadCPChanged, MobileTransCPChanged;
        public ushort PortableFw = 0x0102, MobileControlHeadFw = 0x0304, MobileTransFw = 0x0506;
        public List<byte[]> FlashPackets = new List<byte[]>();
        /// <summary>The radio's id: 15 hex digits of TEI (scheme MR5.5); null sends an invalid (all 0xFF) id.</summary>
        public string RpTEI = "123456789ABCDEF";
        /// <summary>Control-head serial number (16 hex digits below the scheme bits) and die ids; null: none.</summary>
        public string ControlHeadSN = "0000000000C0FFEE";
        public byte[] PortableDieID = Enumerable.Range(0, 16).Select(i => (byte)(0xD0 + i)).ToArray();
        public string MobileDieID = "00000000DEADBEEF";
        public byte TerminalStatus;
        public bool VersionReportAcknowledged;

        static byte[] Id(string hex, ulong scheme)
        {
            return hex == null ? Enumerable.Repeat((byte)0xFF, 8).ToArray() : BitConverter.GetBytes(Convert.ToUInt64(hex, 16) | scheme).Reverse().ToArray();
        }

        static byte[] Rp(byte messageId, params byte[][] parts)
        {
            var body = new List<byte> { messageId };
            foreach (var part in parts) body.AddRange(part);
            return new byte[] { 0, (byte)(body.Count >> 8), (byte)body.Count }.Concat(body).ToArray();
        }

        /// <summary>Sends a status indication of the radio's id and terminal status, as the radio does on its own.</summary>
        public void IndicateStatus()
        {
            Send(StatusIndication());
        }

        byte[] StatusIndication()
        {
            return Rp(0x00, Id(RpTEI, 0), new[] { TerminalStatus });
        }

        bool TakeRp()
        {
            if (_pending.Count < 3) return false;
            int length = (_pending[1] << 8) | _pending[2];
            if (_pending.Count < 3 + length) return false;
            byte[] message = _pending.GetRange(3, length).ToArray();
            _pending.RemoveRange(0, 3 + length);
            byte[] id = Id(RpTEI, 0);
            switch (message[0])
            {
                case 0x01: // version report request
                    var fields = new List<byte> { (byte)((ProtocolII ? 2 : 0) + (Mobile ? 1 : 0)) };
                    Func<bool, byte[]> flag = changed => ProtocolII ? new byte[] { (byte)(changed ? 1 : 0), 0 } : new byte[] { (byte)(changed ? 1 : 0) };
                    if (Mobile)
                    {
                        fields.AddRange(flag(MobileTransCPChanged));
                        fields.AddRange(flag(MobileControlHeadCPChanged));
                        fields.AddRange(Be(MobileTransFw, 2));
                        fields.AddRange(Be(MobileControlHeadFw, 2));
                    }
                    else
                    {
                        fields.AddRange(flag(PortableCPChanged));
                        fields.AddRange(Be(PortableFw, 2));
                    }
                    fields.Add((byte)FlashPackets.Count);
                    foreach (byte[] packet in FlashPackets) fields.AddRange(packet);
                    Send(Rp(0x02, id, fields.ToArray()));
                    break;
                case 0x04: VersionReportAcknowledged = true; break;
                case 0x06: // terminal id request
                    byte ids = (byte)(Mobile ? (ControlHeadSN != null || MobileDieID != null ? 2 : 0) : (PortableDieID != null ? 1 : 0));
                    byte[] terminal = { (byte)(ids * 2 + (Mobile ? 1 : 0)) };
                    if (Mobile)
                        Send(Rp(0x07, id, terminal, new byte[16], Id(ControlHeadSN, 0x4000000000000000), Id(MobileDieID, 0x8000000000000000)));
                    else
                        Send(Rp(0x07, id, terminal, PortableDieID ?? new byte[16]));
                    break;
                case 0x03: // reset: the radio answers with its status in the new mode, but not when going to RP mode
                    TerminalStatus = message[1];
                    if (message[1] != 3) Send(StatusIndication());
                    break;
            }
            return true;
        }

        // --- RCE boot-loader download ---
        public uint RceAddress;
        public byte[] RceImage;

        bool TakeAutoBaud()
        {
            if (_pending.Count < 2) return false;
            if (_pending[1] == 'A') Send(new[] { (byte)'Z' });
            _pending.RemoveRange(0, 2);
            return true;
        }

        // header 55 55 55 AA | address(4) | length(2) | 00 00, or AA 55 55 AA with a 4-byte length; then the body and a checksum
        bool TakeRce()
        {
            bool longFormat = _pending[0] == 0xAA;
            int headerLength = longFormat ? 14 : 12;
            if (_pending.Count < headerLength) return false;
            byte[] header = _pending.GetRange(0, headerLength).ToArray();
            uint length = Get(header, 8, longFormat ? 4 : 2);
            if (_pending.Count < headerLength + length + 1) return false;
            byte[] body = _pending.GetRange(headerLength, (int)length + 1).ToArray();
            _pending.RemoveRange(0, headerLength + (int)length + 1);
            byte sum = 0;
            for (int i = 4; i < headerLength; i++) sum += header[i];
            for (int i = 0; i < length; i++) sum += body[i];
            if ((byte)(0xFF - sum) != body[length]) return true; // a bad checksum gets no acknowledge
            RceAddress = Get(header, 4, 4);
            RceImage = body.Take((int)length).ToArray();
            Send(new byte[] { Ack });
            return true;
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
            close(_slave);
            close(_master);
        }

        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events, revents; }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern int ptsname_r(int fd, StringBuilder buffer, IntPtr length);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    }
}
