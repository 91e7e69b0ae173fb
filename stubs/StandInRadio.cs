// Stand-in for a Tetra radio on a serial link, for the tests: it opens a pseudo-terminal pair, gives the
// slave's path as the port name for TetraCommPipe, and answers the SBEP flash protocol from its own memory
// image and identity values. It is not the radio's firmware; it keeps just the state the protocol reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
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

        // One SBEP request: code(2) [len] ... CS; low nibble of byte 0 = bytes after byte 1 (0xF: a 16-bit length follows).
        bool TakeFrame()
        {
            if (_pending.Count < 2) return false;
            if ((_pending[0] & 0xF0) != 0xF0) { _pending.RemoveAt(0); return true; }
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
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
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
