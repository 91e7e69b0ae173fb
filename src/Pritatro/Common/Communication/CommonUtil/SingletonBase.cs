using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Pritatro.Common.Communication.CommonUtil
{
    /// <summary>
    /// One lazily made instance of T for the whole process.
    /// </summary>
    public class SingletonBase<T> where T : class, new()
    {
        private static readonly object Lock = new object();
        private static T _instance;

        /// <summary>
        /// Every call takes the lock, so at most one T is made even when threads race on the first
        /// call.
        /// </summary>
        public static T Instance()
        {
            lock (Lock)
            {
                return _instance ?? (_instance = new T());
            }
        }
    }

    /// <summary>
    /// Writes information and errors to System.Diagnostics.Trace.
    /// </summary>
    public class TraceLogger
    {
        public static readonly TraceLogger Instance = new TraceLogger();

        public void WriteInfo(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }
    }

    public static class ObjectClone
    {
        /// <summary>
        /// A deep copy of a serializable object, of the same runtime type.
        /// </summary>
        public static T Copy<T>(T source)
        {
            // The source and everything it reaches must be marked Serializable, or Serialize
            // throws.
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                // Rewind so Deserialize reads from the first byte written.
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }

    public static class BasicFunctions
    {
        /// <summary>
        /// A device programmed over the air; no connection type of this library reaches one.
        /// </summary>
        public static bool IsOtapDevice(DeviceInfo deviceInfo)
        {
            // Returns false for every device, null included.
            return false;
        }

        /// <summary>
        /// A PCR working through a remote repeater rather than locally.
        /// </summary>
        public static bool IsRRPDevice(DeviceInfo deviceInfo)
        {
            // A null or non-PCR device is not RRP; the as cast gives null instead of throwing.
            PCRDeviceInfo pcr = deviceInfo as PCRDeviceInfo;
            return pcr != null && pcr.DeviceWorkMode != RRPWorkMode.LOCAL;
        }
    }

    public interface IObserver
    {
    }

    public interface IObservable
    {
        void Register(IObserver anObserver);

        void UnRegister(IObserver anObserver);
    }
}
