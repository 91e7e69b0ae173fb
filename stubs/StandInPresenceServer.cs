// Stand-in for the presence/notification ("PN") server, for the tests: on 127.0.0.1 it takes subscriptions over
// UDP and over TLS (client certificate required), keeps its own table of radios and their presence, and answers
// each subscription with a Notify built from that table: to the UDP source for an unreliable one, and over a
// TCP (UDP subscription) or TLS (TLS subscription) connection back to the subscriber's TcpPort for a reliable
// one; it notifies the watchers again when a radio's presence changes. Expiry 0 cancels a subscription.
// The TLS connections back present CallbackCertificate when one is set, else the server's own certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using SSLMangrComp.Packets;

namespace Pritatro.Common.Tests.StandIns
{
    public class StandInPresenceServer : IDisposable
    {
        class Subscription
        {
            public string Entity;
            public EntitiesTypes EntityType;
            public ushort Dialog;
            public int TcpPort;
            public IPAddress Address;
            public bool Tls;
            public bool Cancel;
        }

        readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly TcpListener _tls = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 _certificate, _ca;
        readonly List<Subscription> _watchers = new List<Subscription>();
        volatile bool _stop;

        public StandInPresenceServer(X509Certificate2 certificate, X509Certificate2 ca)
        {
            _certificate = certificate;
            _ca = ca;
            _tls.Start();
            new Thread(ReceiveUdp) { IsBackground = true }.Start();
            new Thread(AcceptTls) { IsBackground = true }.Start();
        }

        public int UdpPort { get { return ((IPEndPoint)_udp.Client.LocalEndPoint).Port; } }

        public int TlsPort { get { return ((IPEndPoint)_tls.LocalEndpoint).Port; } }

        /// <summary>Radios by id: present or not. A radio not listed is absent.</summary>
        public readonly Dictionary<string, bool> Present = new Dictionary<string, bool>();
        public readonly Dictionary<string, string> Addresses = new Dictionary<string, string>();
        public readonly List<string> Cancelled = new List<string>();
        /// <summary>The ports subscribers asked to be notified on.</summary>
        public readonly HashSet<int> CallbackPorts = new HashSet<int>();
        public int Subscriptions;
        /// <summary>The server takes subscriptions but does not answer.</summary>
        public bool Silent;
        public X509Certificate2 CallbackCertificate;

        public int ActiveWatchers { get { lock (_watchers) return _watchers.Count; } }

        /// <summary>Changes a radio's presence and notifies its watchers.</summary>
        public void SetPresent(string radio, bool present)
        {
            lock (Present) Present[radio] = present;
            List<Subscription> watchers;
            lock (_watchers) watchers = _watchers.Where(w => w.Entity == radio).ToList();
            foreach (Subscription watcher in watchers) NotifyBack(watcher);
        }

        void ReceiveUdp()
        {
            while (!_stop)
            {
                try
                {
                    var source = new IPEndPoint(IPAddress.Any, 0);
                    byte[] datagram = _udp.Receive(ref source);
                    int offset = 0;
                    Subscription subscription = Parse(datagram, ref offset, source.Address, false);
                    if (subscription == null || subscription.Cancel || Silent) continue;
                    if (datagram[0] == (byte)MessageType.SubscribeUnreliable)
                    {
                        byte[] notify = Notify(subscription, MessageType.NotifyUnreliable);
                        _udp.Send(notify, notify.Length, source);
                    }
                    else NotifyBack(subscription);
                }
                catch (Exception) { }
            }
        }

        void AcceptTls()
        {
            while (!_stop)
            {
                TcpClient client;
                try { client = _tls.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => ServeTls(client)) { IsBackground = true }.Start();
            }
        }

        bool TrustedPeer(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null) return false;
            var built = new X509Chain();
            built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            built.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            built.ChainPolicy.ExtraStore.Add(_ca);
            var peer = new X509Certificate2(certificate);
            built.Build(peer);
            X509Certificate2 root = built.ChainElements[built.ChainElements.Count - 1].Certificate;
            return root.Thumbprint == _ca.Thumbprint && DateTime.Now >= peer.NotBefore && DateTime.Now <= peer.NotAfter;
        }

        // subscriptions, unprefixed, one after another on the connection
        void ServeTls(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false, TrustedPeer))
            {
                try
                {
                    ssl.AuthenticateAsServer(_certificate, true, SslProtocols.Tls, false);
                    var received = new List<byte>();
                    var buffer = new byte[1024];
                    int count;
                    while ((count = ssl.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        received.AddRange(buffer.Take(count));
                        byte[] data = received.ToArray();
                        int offset = 0;
                        Subscription subscription;
                        while ((subscription = Parse(data, ref offset, ((IPEndPoint)client.Client.RemoteEndPoint).Address, true)) != null)
                        {
                            received.RemoveRange(0, offset);
                            data = received.ToArray();
                            offset = 0;
                            if (!Silent && !subscription.Cancel) NotifyBack(subscription);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        // [message id][dialog LE16] then TLVs [tag][length][value] up to the Event TLV; null until complete
        Subscription Parse(byte[] data, ref int offset, IPAddress address, bool tls)
        {
            int position = offset + 3;
            if (data.Length < position) return null;
            var subscription = new Subscription { Dialog = BitConverter.ToUInt16(data, offset + 1), Address = address, Tls = tls };
            int expiry = -1;
            while (true)
            {
                if (position + 2 > data.Length || position + 2 + data[position + 1] > data.Length) return null;
                byte tag = data[position], length = data[position + 1];
                if (tag == (byte)TlvTags.Expiry) expiry = BitConverter.ToInt32(data, position + 2);
                else if (tag == (byte)TlvTags.TcpPort) subscription.TcpPort = BitConverter.ToInt32(data, position + 2);
                else if (tag != (byte)TlvTags.Event)
                {
                    subscription.EntityType = (EntitiesTypes)tag;
                    subscription.Entity = Encoding.Unicode.GetString(data, position + 2, length);
                }
                position += 2 + length;
                if (tag == (byte)TlvTags.Event) break;
            }
            offset = position;
            Subscriptions++;
            lock (_watchers)
            {
                _watchers.RemoveAll(w => w.Entity == subscription.Entity && w.TcpPort == subscription.TcpPort);
                if (expiry == 0)
                {
                    lock (Cancelled) Cancelled.Add(subscription.Entity);
                    subscription.Cancel = true;
                    return subscription;
                }
                if (subscription.TcpPort != 0)
                {
                    _watchers.Add(subscription);
                    CallbackPorts.Add(subscription.TcpPort);
                }
            }
            return subscription;
        }

        static void Tlv(List<byte> packet, TlvTags tag, byte[] value)
        {
            packet.Add((byte)tag);
            packet.Add((byte)value.Length);
            packet.AddRange(value);
        }

        byte[] Notify(Subscription subscription, MessageType type)
        {
            bool present;
            lock (Present) Present.TryGetValue(subscription.Entity, out present);
            var packet = new List<byte> { (byte)type };
            packet.AddRange(BitConverter.GetBytes(subscription.Dialog));
            Tlv(packet, TlvTags.Subscription_State, new[] { (byte)SubscriptionState.Active });
            Tlv(packet, TlvTags.Expiry, BitConverter.GetBytes(60));
            Tlv(packet, (TlvTags)subscription.EntityType, Encoding.Unicode.GetBytes(subscription.Entity));
            string address;
            if (Addresses.TryGetValue(subscription.Entity, out address))
                Tlv(packet, TlvTags.IPv4Subnet, Encoding.Unicode.GetBytes(address));
            Tlv(packet, TlvTags.Event, Encoding.Unicode.GetBytes(present ? "1" : "2"));
            return packet.ToArray();
        }

        // a reliable notify: length-prefixed, on a connection of its own to the subscriber's TcpPort
        void NotifyBack(Subscription subscription)
        {
            byte[] notify = Notify(subscription, MessageType.NotifyReliable);
            byte[] framed = BitConverter.GetBytes((ushort)notify.Length).Concat(notify).ToArray();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(subscription.Address, subscription.TcpPort);
                    Stream stream = client.GetStream();
                    if (subscription.Tls)
                    {
                        X509Certificate2 certificate = CallbackCertificate ?? _certificate;
                        var ssl = new SslStream(stream, false, TrustedPeer, (s, host, local, remote, issuers) => certificate);
                        ssl.AuthenticateAsClient("127.0.0.1", new X509CertificateCollection { certificate }, SslProtocols.Tls, false);
                        stream = ssl;
                    }
                    stream.Write(framed, 0, framed.Length);
                    stream.Flush();
                    Thread.Sleep(200);
                    stream.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            _stop = true;
            _udp.Close();
            _tls.Stop();
        }
    }
}
