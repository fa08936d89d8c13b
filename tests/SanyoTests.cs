/*
 * Checks that MIBELIAToSanyo takes command bytes from a TCP client on LocalPort and forwards the
 * matching configured command to each Sanyo projector. With method 2 it reaches projectors over
 * LAN at BeamerIPs; with method 0 it uses the serial ports in DynamicBeamerSerialPorts. Each
 * projector gets its own answer in the form "target:reply". A projector that refuses the PIN,
 * stays silent or sits on a port that fails to open answers ERR, while the other projectors still
 * answer.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Stubs.Devices;
using Xunit;

namespace mibelia.Tests
{
    public class SanyoTests
    {
        private static MIBELIAConfiguration Config(Bench bench, params string[] lines)
        {
            // A fresh free port on every call keeps tests from fighting over the listening socket.
            // The power-on and status-read command strings are ones every test here relies on.
            var all = new List<string> { "LocalIP 127.0.0.1", $"LocalPort {Bench.FreePort()}", "CMDsPowerON C00", "CMDsStatusRead CR0" };
            all.AddRange(lines);
            return bench.Config(all.ToArray());
        }

        [Fact]
        public void Method2ReachesTheLanProjectorsCommandAfterCommand()
        {
            using (var bench = new Bench())
            {
                int beamerPort = Bench.FreePort();
                using var first = new SanyoProjector();
                using var second = new SanyoProjector();
                first.ListenOnLan("127.0.0.1", beamerPort, "0000");
                // Both fake projectors share one TCP port but sit on different loopback addresses.
                // They accept the PIN "0000", which the config never overrides.
                second.ListenOnLan("127.0.0.2", beamerPort, "0000");
                var config = Config(bench, "CommunicationMethod 2", "BeamerIPs 127.0.0.1,127.0.0.2", $"BeamerTCPPort {beamerPort}");
                var sanyo = new MIBELIAToSanyo(config, bench.AppendLog);
                var client = bench.Client(config.LocalPort);

                // "\0" triggers power-on: both projectors reply "000" and really switch on. The
                // status that follows is then "00".
                Bench.AssertAnswers(Bench.Ask(client, "\0"), "127.0.0.1:000", "127.0.0.2:000");
                Assert.True(first.PowerOn && second.PowerOn);
                Bench.AssertAnswers(Bench.Ask(client, "\u003C"), "127.0.0.1:00", "127.0.0.2:00");
            }
        }

        [Fact]
        public void ProjectorThatRefusesThePinAnswersErrWhileTheOtherAnswers()
        {
            using (var bench = new Bench())
            {
                int beamerPort = Bench.FreePort();
                using var refusing = new SanyoProjector();
                using var taking = new SanyoProjector();
                refusing.ListenOnLan("127.0.0.1", beamerPort, "1234");
                taking.ListenOnLan("127.0.0.2", beamerPort, "0000");
                // The IPs here are separated by a space rather than the comma used above, and both
                // forms are accepted.
                var config = Config(bench, "CommunicationMethod 2", "BeamerIPs 127.0.0.1 127.0.0.2", $"BeamerTCPPort {beamerPort}");
                var sanyo = new MIBELIAToSanyo(config, bench.AppendLog);

                // The projector expecting "1234" gets ERR and never powers on. The other reports
                // "80", the status of a projector that was not powered on, against "00" after
                // power-on in the first test.
                Bench.AssertAnswers(Bench.Ask(bench.Client(config.LocalPort), "\u003C"), "127.0.0.1:ERR", "127.0.0.2:80");
                Assert.False(refusing.PowerOn);
            }
        }

        [Fact]
        public void ProjectorThatNeverAnswersGetsErrAfterTheStreamTimeout()
        {
            using (var bench = new Bench())
            {
                int beamerPort = Bench.FreePort();
                // takes the connection and never says a word
                var silent = new TcpListener(IPAddress.Parse("127.0.0.1"), beamerPort);
                silent.Start();
                using var taking = new SanyoProjector();
                taking.ListenOnLan("127.0.0.2", beamerPort, "0000");
                // The 300 ms stream timeout bounds the wait on the silent listener, so its ERR
                // comes back alongside the other projector's answer.
                var config = Config(bench, "CommunicationMethod 2", "BeamerIPs 127.0.0.1 127.0.0.2", $"BeamerTCPPort {beamerPort}", "NetworkStreamTimeout 300");
                var sanyo = new MIBELIAToSanyo(config, bench.AppendLog);

                Bench.AssertAnswers(Bench.Ask(bench.Client(config.LocalPort), "\u003C"), "127.0.0.1:ERR", "127.0.0.2:80");
                // The listener is not in a using block, so it has to be stopped by hand.
                silent.Stop();
            }
        }

        [Fact]
        public void PortThatFailsToOpenAnswersErrWhileTheOtherAnswers()
        {
            using (var bench = new Bench())
            {
                bench.Cable("COM3", new SanyoProjector());
                var config = Config(bench, "CommunicationMethod 0");
                // COM9 has no cable, so opening it fails and only that target answers ERR.
                config.DynamicBeamerSerialPorts.AddRange(new[] { "COM3", "COM9" });
                var sanyo = new MIBELIAToSanyo(config, bench.AppendLog);

                Bench.AssertAnswers(Bench.Ask(bench.Client(config.LocalPort), "\u003C"), "COM3:80", "COM9:ERR");
            }
        }

        [Fact]
        public void SingleByteKeysReachTheProjectors()
        {
            using (var bench = new Bench())
            {
                var projector = new SanyoProjector();
                bench.Cable("COM3", projector);
                var config = Config(bench, "CommunicationMethod 0", "CMDsUnBlank C00", "CMDsLampModeNormal C01");
                config.DynamicBeamerSerialPorts.Add("COM3");
                var sanyo = new MIBELIAToSanyo(config, bench.AppendLog);
                // Opens the configured ports before the client sends anything.
                sanyo.Connect();
                var client = bench.Client(config.LocalPort);

                // 13: UNHOLD
                client.GetStream().WriteByte(13);
                Bench.AssertAnswers(Bench.ReadAnswer(client), "COM3:000");
                Assert.True(projector.PowerOn);

                // 160: LampModeNormal
                client.GetStream().WriteByte(160);
                Bench.AssertAnswers(Bench.ReadAnswer(client), "COM3:000");
                Assert.False(projector.PowerOn);
            }
        }

        [Fact]
        public void Method0ReachesTheDiscoveredSerialProjectors()
        {
            using (var bench = new Bench())
            {
                var first = new SanyoProjector();
                var second = new SanyoProjector();
                bench.Cable("COM3", first);
                bench.Cable("COM4", second);
                var config = Config(bench, "CommunicationMethod 0");
                config.DynamicBeamerSerialPorts.Add("COM3");
                var sanyo = new MIBELIAToSanyo(config, bench.AppendLog);
                sanyo.Connect();
                var client = bench.Client(config.LocalPort);
                Bench.AssertAnswers(Bench.Ask(client, "\0"), "COM3:000");

                // Adding COM4 to the config list is not enough by itself: UpdateSanyoPortList has
                // to hand the list to MIBELIAToSanyo.
                config.DynamicBeamerSerialPorts.Add("COM4");
                sanyo.UpdateSanyoPortList(config.DynamicBeamerSerialPorts);

                // COM4 joined after the power-on, so it reports status "80" and stays off, while
                // COM3 reports "00".
                Bench.AssertAnswers(Bench.Ask(client, "\u003C"), "COM3:00", "COM4:80");
                Assert.True(first.PowerOn);
                Assert.False(second.PowerOn);
            }
        }
    }
}
