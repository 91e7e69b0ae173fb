using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using IACustomException;
using Pritatro.Common.Tests.StandIns;
using SSLMangrComp;
using SSLMangrComp.Packets;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class PresenceTests : IDisposable
    {
        readonly StandInPresenceServer server;

        public PresenceTests()
        {
            // The server certificate is loaded from PKCS#12 with the shared passphrase, and the CA
            // certificate as a public certificate only.
            server = new StandInPresenceServer(new X509Certificate2(Convert.FromBase64String(TestCertificates.Server), TestCertificates.Passphrase),
                new X509Certificate2(Convert.FromBase64String(TestCertificates.CA)));
            server.Present["1001"] = true;
            server.Addresses["1001"] = "192.0.2.1";
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Builds connection info that aims at the loopback address on the given port, with the
        /// radio as the device-ID entity. Client and server TLS settings share the CA and client
        /// certificate and offer only AES256-SHA by default.
        /// </summary>
        PNConnectionInfo Info(SubscriptionType mode, string radio, int port, string clientCertificate = TestCertificates.Client)
        {
            return new PNConnectionInfo
            {
                PNConnectionConfig = new ConnectionConfig
                {
                    PnIp = IPAddress.Loopback, PnPort = port, Expiration = 60, SubscriptionMode = mode,
                    EntityType = EntitiesTypes.DeviceID, EntityValue = radio, ConnectionAttemptTimeout = 4
                },
                TLSClientConfig = new SecureClientConfiguration { CACertificate = TestCertificates.CA, ClientCertificate = clientCertificate, ClientKeyPassphrase = TestCertificates.Passphrase, CipherSuites = "AES256-SHA" },
                TLSServerConfig = new SecureServerConfiguration { CACertificate = TestCertificates.CA, ClientCertificate = TestCertificates.Client, ClientKeyPassphrase = TestCertificates.Passphrase, CipherSuites = "AES256-SHA" }
            };
        }

        /// <summary>
        /// Each query uses a fresh ConnectionManager and stops its listener in finally, so a failed
        /// query does not leave a listener running for the next one. The int returned is compared
        /// with PresenceState values.
        /// </summary>
        static int Query(PNConnectionInfo info, out PresenceNotification notification)
        {
            var manager = new ConnectionManager(info, false);
            manager.PacketReceived += packet => { };
            notification = new PresenceNotification();
            var error = new ErrorReport();
            try { return manager.InitiateConnection(ref notification, ref error); }
            finally { manager.StopListener(); }
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times, 50 ms apart, for roughly five seconds in all, and returns
            // quietly on timeout so the assertion that follows reports the failure.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void OneShotQueryOverUdpAndTls()
        {
            PresenceNotification notification;
            // Over UDP, a present radio answers AVAILABLE and fills in its device ID, address and
            // Present event; an unknown radio answers UNAVAILABLE.
            Assert.Equal((int)PresenceState.AVAILABLE, Query(Info(SubscriptionType.Unreliable, "1001", server.UdpPort), out notification));
            Assert.Equal("1001", notification.DeviceId);
            Assert.Equal("192.0.2.1", notification.IPAddr);
            Assert.Equal(RequestEvent.Present, notification.EventValue);
            Assert.Equal((int)PresenceState.UNAVAILABLE, Query(Info(SubscriptionType.Unreliable, "2002", server.UdpPort), out notification));

            // The TLS port gives the same answers for both the Subscribe and the Reliable modes.
            Assert.Equal((int)PresenceState.AVAILABLE, Query(Info(SubscriptionType.Subscribe, "1001", server.TlsPort), out notification));
            Assert.Equal((int)PresenceState.UNAVAILABLE, Query(Info(SubscriptionType.Reliable, "2002", server.TlsPort), out notification));

            server.Silent = true;
            // When the server stays silent, the query returns MAX_PS instead of throwing.
            Assert.Equal((int)PresenceState.MAX_PS, Query(Info(SubscriptionType.Unreliable, "1001", server.UdpPort), out notification));

            // a manager that timed out answers the next time
            var manager = new ConnectionManager(Info(SubscriptionType.Unreliable, "1001", server.UdpPort), false);
            var error = new ErrorReport();
            Assert.Equal((int)PresenceState.MAX_PS, manager.InitiateConnection(ref notification, ref error));
            server.Silent = false;
            Thread.Sleep(500); // the timed-out listener has closed
            Assert.Equal((int)PresenceState.AVAILABLE, manager.InitiateConnection(ref notification, ref error));
            manager.StopListener();
        }

        /// <summary>
        /// Registers three radios and waits for a notification about each, then checks that a
        /// change on the server is pushed to the watcher. Deregistering 1001 cancels only that
        /// radio. closePN then cancels the rest, bringing the cancelled count to three and the
        /// active watchers to zero. A second closePN stops the callback listener, so connecting to
        /// its one port then fails.
        /// </summary>
        void Watch(PNConnectionInfo info)
        {
            var found = new List<PresenceNotification>();
            var watcher = new ConnectionManagerWatcher { ServerInfo = info };
            watcher.RadioFound += pn => { lock (found) found.Add(pn); };
            watcher.RegisterAsWatcher(new List<string> { "1001", "2002", "3003" });
            // RadioFound fires off the test thread, so the list is read under the same lock the
            // handler takes.
            WaitFor(() => found.Count >= 3);
            lock (found)
            {
                Assert.Contains(found, pn => pn.DeviceId == "1001" && pn.PresenceState == PresenceState.AVAILABLE);
                Assert.Contains(found, pn => pn.DeviceId == "2002" && pn.PresenceState == PresenceState.UNAVAILABLE);
                found.Clear();
            }

            // Flipping 2002 to present on the server must produce an AVAILABLE notification
            // without any new registration.
            server.SetPresent("2002", true);
            WaitFor(() => found.Count >= 1);
            Assert.Contains(found, pn => pn.DeviceId == "2002" && pn.PresenceState == PresenceState.AVAILABLE);

            watcher.DeregisterAsWatcher(new List<string> { "1001" });
            WaitFor(() => server.Cancelled.Contains("1001"));
            Assert.Equal(new[] { "1001" }, server.Cancelled);
            watcher.closePN();
            WaitFor(() => server.Cancelled.Count == 3);
            Assert.Equal(0, server.ActiveWatchers);
            watcher.closePN(); // with nothing left to cancel, it stops the listener
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, server.CallbackPorts.Single()));
        }

        [Fact]
        public void WatchRadiosReliably()
        {
            // The watcher takes its radios from RegisterAsWatcher, so the entity value is left
            // empty here.
            Watch(Info(SubscriptionType.Reliable, "", server.UdpPort));
        }

        [Fact]
        public void WatchRadiosOverTls()
        {
            Watch(Info(SubscriptionType.BestEffort, "", server.TlsPort));
        }

        [Fact]
        public void LinkLayerSendsAndReceivesPackets()
        {
            var packets = new List<PacketBase>();
            var link = new LinkManager();
            var errors = new List<ErrorReport>();
            link.PacketSentOrRecived += p => { lock (packets) packets.Add(p); };
            link.ErrorReceived += errors.Add;
            link.SetTimeOut(2, null); // counted from the subscription, not from the listener's start-up

            // Subscribes with expiry 60, radio 1001 and event "12" over UDP; both the sent
            // subscription and the received notify raise PacketSentOrRecived.
            link.Subscribe(60, EntitiesTypes.DeviceID, "1001", "12", SubscriptionType.Unreliable, IPAddress.Loopback, server.UdpPort);
            WaitFor(() => packets.Count >= 2);
            // The descriptions are sorted so the check does not depend on whether the send or the
            // receive was reported first.
            Assert.Equal(new[] { "Unreliable Notify Message", "Unreliable Subscription Message" }, packets.Select(p => p.getPacketDescription()).OrderBy(d => d));
            Assert.Empty(errors);

            PNConnectionInfo info = Info(SubscriptionType.Reliable, "1001", server.TlsPort);
            // The reliable subscription goes to the TLS port and needs both TLS configurations;
            // Skip(2) leaves out the two UDP packets above.
            link.Subscribe(60, EntitiesTypes.DeviceID, "1001", "12", SubscriptionType.Reliable, IPAddress.Loopback, server.TlsPort, false, info.TLSClientConfig, info.TLSServerConfig);
            WaitFor(() => packets.Count >= 4);
            Assert.Equal(new[] { "Reliable Notify Message", "Reliable Subscription Message" }, packets.Skip(2).Select(p => p.getPacketDescription()).OrderBy(d => d));
            link.shutDownListen(SubscriptionType.Reliable);

            packets.Clear();
            var watcher = new LinkManagerWatcher { serverInfo = Info(SubscriptionType.Reliable, "1001", server.UdpPort) };
            watcher.PacketSentOrRecived += p => { lock (packets) packets.Add(p); };
            // The order is listener, connection, then one subscription per radio; EntityValue is
            // changed between the two Subscribe calls to pick the second radio.
            watcher.StartListener();
            watcher.ClientConnect();
            watcher.Subscribe("12");
            watcher.serverInfo.PNConnectionConfig.EntityValue = "2002";
            watcher.Subscribe("12");
            WaitFor(() => packets.Count >= 4);
            // After 1001 is cancelled by name, cancelling all sends a cancel only for 2002, which
            // gives exactly two cancel messages and an empty active list.
            watcher.CancelExistingSubscription(new List<string> { "1001" });
            watcher.CancelAllSubscriptions();
            watcher.ClientClose();
            watcher.shutDownListen();
            Assert.Equal(2, packets.Count(p => p.getPacketDescription() == "Reliable Notify Message"));
            Assert.Equal(2, packets.Count(p => p.getPacketDescription() == "Reliable Cancel Subscription Message"));
            Assert.Equal(new[] { "1001", "2002" }, server.Cancelled);
            Assert.Empty(watcher.ActiveSubscriptionList);

            // two watchers at once: each keeps its own listener and its own connection
            packets.Clear();
            var first = new LinkManagerWatcher { serverInfo = Info(SubscriptionType.BestEffort, "1001", server.TlsPort) };
            var second = new LinkManagerWatcher { serverInfo = Info(SubscriptionType.BestEffort, "2002", server.TlsPort) };
            var secondErrors = new List<ErrorReport>();
            second.PacketSentOrRecived += p => { lock (packets) packets.Add(p); };
            second.ErrorReceived += secondErrors.Add;
            first.StartListener();
            second.StartListener();
            first.ClientConnect();
            second.ClientConnect();
            // Closing the first watcher's connection before the second subscribes must not disturb
            // the second: it still gets its notify and reports no error.
            first.ClientClose();
            second.Subscribe("12");
            WaitFor(() => packets.Count >= 2);
            second.ClientClose();
            first.shutDownListen();
            second.shutDownListen();
            Assert.Empty(secondErrors);
            Assert.Contains(packets, p => p.getPacketDescription() == "Reliable Notify Message");

            // the unreliable listener reports a silent server's time out, and a port in use to its caller
            server.Silent = true;
            var silent = new LinkManager();
            var timeouts = new List<ErrorReport>();
            silent.ErrorReceived += timeouts.Add;
            silent.SetTimeOut(2, null);
            // With the server silent, the 2-second time out set above is reported once as
            // SSL_PE_PackageTimeout through ErrorReceived.
            silent.Subscribe(60, EntitiesTypes.DeviceID, "1001", "12", SubscriptionType.Unreliable, IPAddress.Loopback, server.UdpPort);
            WaitFor(() => timeouts.Count > 0);
            Assert.Equal((uint)IACommonErrorCode.SSL_PE_PackageTimeout, timeouts.Single().ErrorID);
            // A UDP socket bound to an ephemeral port with ReuseAddress off holds that port, so
            // starting a listener on the same port throws SocketException.
            using (var taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                taken.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                taken.Bind(new IPEndPoint(IPAddress.Any, 0));
                Assert.Throws<SocketException>(() => new SSLMangrComp.ConnectionLayer.UDPCConnector().StartListner(((IPEndPoint)taken.LocalEndPoint).Port));
            }
        }

        [Fact]
        public void PacketCodec()
        {
            var unreliable = new UnreliableSubscriptionPacket(7, 60, EntitiesTypes.DeviceID, "1001", "12");
            // Expected layout: message type; dialog ID 7 as two little-endian bytes; Expiry tag,
            // length 4, and 60 as a little-endian 32-bit value; DeviceID tag, length 8, then
            // "1001" in UTF-16LE at two bytes per character; Event tag, length 4, then "12".
            byte[] expected = new byte[] { (byte)MessageType.SubscribeUnreliable, 7, 0, (byte)TlvTags.Expiry, 4, 60, 0, 0, 0, (byte)TlvTags.DeviceID, 8 }
                .Concat(Encoding.Unicode.GetBytes("1001")).Concat(new byte[] { (byte)TlvTags.Event, 4 }).Concat(Encoding.Unicode.GetBytes("12")).ToArray();
            Assert.Equal(expected, unreliable.getData());

            // a watcher with no connection still makes its reliable subscription, and reports that nobody answered
            var errors = new List<ErrorReport>();
            var watcher = new LinkManagerWatcher { serverInfo = Info(SubscriptionType.Reliable, "1001", server.UdpPort) };
            watcher.ErrorReceived += errors.Add;
            watcher.Subscribe("12");
            Assert.Equal((uint)IACommonErrorCode.SSL_LE_PNServerNotResponding, errors.Single().ErrorID);
            // The subscription is kept in ActiveSubscriptionList even though the server never
            // answered.
            var reliable = (SubscriptionPacket)watcher.ActiveSubscriptionList.Single();
            byte[] data = reliable.getData();
            Assert.Equal((byte)MessageType.SubscribeReliable, data[0]);
            // Type (1 byte), dialog ID (2) and the Expiry TLV (1+1+4) take bytes 0 to 8, so byte 9
            // being the TcpPort tag puts the port TLV right after the expiry.
            Assert.Equal((byte)TlvTags.TcpPort, data[9]);
            Assert.Equal("Reliable Refresh Subscription Message", reliable.CreateRefreshSubscription(120).getPacketDescription());
            SubscriptionPacket cancel = reliable.CreateCancelSubscription();
            Assert.Equal("Reliable Cancel Subscription Message", cancel.getPacketDescription());
            // Bytes 5 to 8 are the expiry value, after the type, the dialog ID, the tag and the
            // length, and a cancel sets that value to zero.
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, cancel.getData().Skip(5).Take(4));

            // A reliable notify body: dialog ID 9, an active subscription state, an expiry of 30
            // in two bytes, the DeviceID "1001", an IPv4Subnet of "7" and an event of "1", each
            // text in UTF-16LE.
            byte[] body = new byte[] { (byte)MessageType.NotifyReliable, 9, 0, (byte)TlvTags.Subscription_State, 1, (byte)SubscriptionState.Active, (byte)TlvTags.Expiry, 2, 30, 0, (byte)TlvTags.DeviceID, 8 }
                .Concat(Encoding.Unicode.GetBytes("1001")).Concat(new byte[] { (byte)TlvTags.IPv4Subnet, 2, (byte)'7', 0, (byte)TlvTags.Event, 2, (byte)'1', 0 }).ToArray();
            // The reliable form is framed with a two-byte length, in host byte order, ahead of the
            // body and parsed with 2 as the second argument; the unreliable form below is the bare
            // body parsed with 0.
            var notify = (Notify)PacketFactory.GetPacket(BitConverter.GetBytes((ushort)body.Length).Concat(body).ToArray(), 2);
            Assert.Equal("Reliable Notify Message", notify.getPacketDescription());
            Assert.Equal(9, notify.DialogID);
            Assert.Equal(30u, notify.Expires);
            Assert.Equal("1001", notify.Entities);
            Assert.Equal("Present", notify.Event);
            string[,] parameters = notify.GetAllParameters();
            // The two-column parameter table is flattened into name=value rows. The device ID
            // appears as Entities, not as an attribute row.
            var rows = Enumerable.Range(0, parameters.GetLength(0)).Select(i => parameters[i, 0] + "=" + parameters[i, 1]).ToList();
            Assert.Contains("Attribute(IPv4Subnet)=7", rows);
            Assert.DoesNotContain(rows, r => r.StartsWith("Attribute(DeviceID)"));
            // Only the first byte is changed to the unreliable notify type, and the same body then
            // parses as an unreliable notify.
            Assert.Equal("Unreliable Notify Message", PacketFactory.GetPacket(body.Select((b, i) => i == 0 ? (byte)MessageType.NotifyUnreliable : b).ToArray(), 0).getPacketDescription());

            // The dialog ID is read little-endian from the second and third bytes: 5 + 1 × 256 =
            // 261.
            var keepAlive = (KeepAlive)PacketFactory.GetPacket(new byte[] { 11, 5, 1 }, 0);
            Assert.Equal(KeepAliveType.Ack, keepAlive.KeepAliveType);
            Assert.Equal(261, keepAlive.DialogID);
            Assert.Equal("KeepAlive Ack", keepAlive.getPacketDescription());
            Assert.Equal("Ack", keepAlive.GetAllParameters()[2, 1]);
            // A buffer that GetPacket cannot map gives null rather than an exception.
            Assert.Null(PacketFactory.GetPacket(new byte[] { 99, 0, 0 }, 0));
        }

        static X509Certificate2 Certificate(string pkcs12)
        {
            return new X509Certificate2(Convert.FromBase64String(pkcs12), TestCertificates.Passphrase);
        }

        [Fact]
        public void TlsChecksRefuseForeignAndExpiredPeers()
        {
            var watcher = new LinkManagerWatcher { serverInfo = Info(SubscriptionType.BestEffort, "1001", server.TlsPort) };
            watcher.StartListener();
            // A first connect with the default AES256-SHA succeeds, which shows that the later
            // failure comes from the changed cipher list alone.
            watcher.ClientConnect();
            watcher.ClientClose();
            watcher.serverInfo.TLSClientConfig.CipherSuites = "AES128-SHA:AES256-SHA"; // the server takes the first: too weak
            Assert.Equal(IACommonErrorCode.SSL_PE_CipherStrengthFail, Assert.Throws<IACommonException>(() => watcher.ClientConnect()).ErrorCode);
            watcher.shutDownListen();

            // Each tuple pairs a server certificate with the error that ClientConnect must raise.
            // A foreign or untrusted chain gives UnableToOpenSocket, while an expired certificate
            // has its own code.
            foreach (var bad in new[] { Tuple.Create(TestCertificates.ForeignServer, IACommonErrorCode.SSL_LE_UnableToOpenSocket), Tuple.Create(TestCertificates.ExpiredServer, IACommonErrorCode.SSL_CE_CertificateExpired),
                Tuple.Create(TestCertificates.UntrustedChain, IACommonErrorCode.SSL_LE_UnableToOpenSocket) })
            {
                using (var other = new StandInPresenceServer(Certificate(bad.Item1), new X509Certificate2(Convert.FromBase64String(TestCertificates.CA))))
                {
                    watcher.serverInfo = Info(SubscriptionType.BestEffort, "1001", other.TlsPort);
                    watcher.StartListener();
                    var error = Assert.Throws<IACommonException>(() => watcher.ClientConnect());
                    Assert.Equal(bad.Item2, error.ErrorCode);
                    watcher.shutDownListen();
                    var link = new LinkManager();
                    // A LinkManager doing a reliable subscription against the same bad server must
                    // also throw, and its reliable listener is shut down afterwards.
                    Assert.Throws<IACommonException>(() => link.Subscribe(60, EntitiesTypes.DeviceID, "1001", "12", SubscriptionType.Reliable, IPAddress.Loopback, other.TlsPort, false, watcher.serverInfo.TLSClientConfig, watcher.serverInfo.TLSServerConfig));
                    link.shutDownListen(SubscriptionType.Reliable);
                }
            }

            // a server calling back with a certificate of an untrusted chain, or an expired one, is refused; the expiry is reported
            var packets = new List<PacketBase>();
            var errors = new List<ErrorReport>();
            watcher.serverInfo = Info(SubscriptionType.BestEffort, "1001", server.TlsPort);
            watcher.PacketSentOrRecived += p => { lock (packets) packets.Add(p); };
            watcher.ErrorReceived += e => { lock (errors) errors.Add(e); };
            watcher.StartListener();
            watcher.ClientConnect();
            foreach (string callback in new[] { TestCertificates.UntrustedChain, TestCertificates.ExpiredServer })
            {
                // CallbackCertificate is the certificate the server presents when it calls back
                // the watcher's listener; the subscription itself goes over the good connection.
                server.CallbackCertificate = Certificate(callback);
                watcher.Subscribe("12");
                WaitFor(() => packets.Any(p => p is Notify));
                lock (packets)
                {
                    Assert.Equal(255, packets.OfType<Notify>().Single().MessageID); // the listener's own "refused" notify
                    packets.Clear();
                }
            }
            watcher.ClientClose();
            watcher.shutDownListen();
            // Of the two refused callbacks, only the expired one raises an error report, so the
            // list holds exactly one entry.
            Assert.Equal((uint)IACommonErrorCode.SSL_CE_CertificateExpired, errors.Single().ErrorID);

            // the same for the link manager's listener
            packets.Clear();
            errors.Clear();
            var reliable = new LinkManager();
            reliable.PacketSentOrRecived += p => { lock (packets) packets.Add(p); };
            reliable.ErrorReceived += e => { lock (errors) errors.Add(e); };
            foreach (string callback in new[] { TestCertificates.ExpiredServer, TestCertificates.UntrustedChain })
            {
                server.CallbackCertificate = Certificate(callback);
                reliable.Subscribe(60, EntitiesTypes.DeviceID, "1001", "12", SubscriptionType.Reliable, IPAddress.Loopback, server.TlsPort, false, watcher.serverInfo.TLSClientConfig, watcher.serverInfo.TLSServerConfig);
                // Each refused callback ends with a LinkShutdownFail report; no real notify gets
                // through, and only the expired certificate adds a CertificateExpired report.
                WaitFor(() => errors.Any(e => e.ErrorID == (uint)IACommonErrorCode.SSL_LE_LinkShutdownFail));
                Assert.DoesNotContain(packets, p => p.getPacketDescription() == "Reliable Notify Message");
                Assert.Equal(callback == TestCertificates.ExpiredServer, errors.Any(e => e.ErrorID == (uint)IACommonErrorCode.SSL_CE_CertificateExpired));
                errors.Clear();
            }
            reliable.shutDownListen(SubscriptionType.Reliable);
        }

        [Fact]
        public void ErrorReporterReportsTheLastError()
        {
            var reports = new List<ErrorReport>();
            // Instance is shared, so the test sets the category and ID itself and resets them at
            // the end.
            ErrorReporter reporter = ErrorReporter.Instance;
            reporter.SetErrorReportCategory(ErrorCategory.PROTOCOL);
            reporter.SetErrorReportId((ErrorID)IACommonErrorCode.SSL_PE_PackageTimeout);
            reporter.SendReportOnError((ref ErrorReport report) => reports.Add(report));
            // PROTOCOL and the package-timeout ID read back as 300 and 1073 in the report that is
            // handed to the callback.
            Assert.Equal(300u, reports.Single().ErrCat);
            Assert.Equal(1073u, reports.Single().ErrorID);
            reporter.ResetErrorReport();
            // After ResetErrorReport this call adds nothing to the list, and the category reads
            // back as 0.
            reporter.SendReportOnError(null);
            Assert.Single(reports);
            Assert.Equal(0u, reporter.ReportCategory);
        }
    }
}
