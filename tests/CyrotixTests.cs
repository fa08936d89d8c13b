using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Stubs.Devices;
using Xunit;

namespace mibelia.Tests
{
    public class CyrotixTests
    {
        private static MIBELIAConfiguration Config(Bench bench, params string[] lines)
        {
            var all = new List<string> { "LocalIP 127.0.0.1", $"LocalPort {Bench.FreePort()}", "CommandDelay 0", "SerialTimeout 500" };
            all.AddRange(lines);
            return bench.Config(all.ToArray());
        }

        [Fact]
        public void Method4SendsEveryCommandToEveryConfiguredProjector()
        {
            using (var bench = new Bench())
            {
                var left = new CyrotixProjector();
                var right = new CyrotixProjector();
                bench.Cable("COM3", left);
                bench.Cable("COM4", right);
                var config = Config(bench, "CommunicationMethod 4", "BeamerSerialPorts COM3,COM4");
                var cyrotix = new MIBELIAToCyrotix(config, bench.AppendLog);
                var client = bench.Client(config.LocalPort);

                // The zero byte comes back as "#PWR=1" from both projectors and leaves both set to
                // 1, so it reaches each one as a power setting and not as a query.
                Bench.AssertAnswers(Bench.Ask(client, "\0"), "COM3:#PWR=1", "COM4:#PWR=1");
                Assert.Equal("1", left.State["PWR"]);
                Assert.Equal("1", right.State["PWR"]);

                // The right projector is changed directly, so the raw "#PWR?!" query passed
                // through must report each projector's own state.
                right.State["PWR"] = "0";
                Bench.AssertAnswers(Bench.Ask(client, "#PWR?!"), "COM3:#PWR=1", "COM4:#PWR=0");
            }
        }

        [Fact]
        public void PortWithNoProjectorAnswersErrWhileTheOtherAnswers()
        {
            using (var bench = new Bench())
            {
                bench.Cable("COM3", new CyrotixProjector());
                // COM4 has a cable but no device behind it and answers ERR, as COM9 does because
                // it cannot be opened, while COM3 gives its default "#PWR=0"; the port list here
                // is separated by spaces.
                bench.Cable("COM4");
                // COM9 is configured but not there, so it cannot be opened
                var config = Config(bench, "CommunicationMethod 4", "BeamerSerialPorts COM3 COM4 COM9");
                var cyrotix = new MIBELIAToCyrotix(config, bench.AppendLog);

                Bench.AssertAnswers(Bench.Ask(bench.Client(config.LocalPort), "#PWR?!"), "COM3:#PWR=0", "COM4:ERR", "COM9:ERR");
            }
        }

        [Fact]
        public void Method5FollowsTheDiscoveredPortList()
        {
            using (var bench = new Bench())
            {
                var first = new CyrotixProjector();
                var second = new CyrotixProjector();
                bench.Cable("COM3", first);
                bench.Cable("COM4", second);
                var config = Config(bench, "CommunicationMethod 5");
                // The dynamic list is filled before construction, so the first connect opens COM3
                // only.
                config.DynamicBeamerSerialPorts.Add("COM3");
                var cyrotix = new MIBELIAToCyrotix(config, bench.AppendLog);
                cyrotix.Connect();
                var client = bench.Client(config.LocalPort);
                Bench.AssertAnswers(Bench.Ask(client, "\0"), "COM3:#PWR=1");

                config.DynamicBeamerSerialPorts.Clear();
                config.DynamicBeamerSerialPorts.Add("COM4");
                cyrotix.UpdateCyrotixPortList(config.DynamicBeamerSerialPorts);

                // After the swap only COM4 answers. The connection count stays at 1, so the old
                // port was dropped and not kept beside the new one, and the first projector's PWR
                // is still 1 because it never got this command.
                Bench.AssertAnswers(Bench.Ask(client, "\u0001"), "COM4:#PWR=0");
                Assert.Equal(1, cyrotix.GetConnectionCount);
                Assert.Equal("1", first.State["PWR"]);
                Assert.Equal("0", second.State["PWR"]);
            }
        }

        [Fact]
        public void SingleByteKeysReachTheProjectors()
        {
            using (var bench = new Bench())
            {
                var projector = new CyrotixProjector();
                // BLK starts at 1, so an answer of "#BLK=0" shows that the key byte changed the
                // state.
                projector.State["BLK"] = "1";
                bench.Cable("COM3", projector);
                var config = Config(bench, "CommunicationMethod 4", "BeamerSerialPorts COM3");
                var cyrotix = new MIBELIAToCyrotix(config, bench.AppendLog);
                var client = bench.Client(config.LocalPort);

                // 0x0D: UNBLANK
                client.GetStream().WriteByte(0x0D);
                // ReadAnswer is used because the byte was written straight to the stream and not
                // through Ask.
                Bench.AssertAnswers(Bench.ReadAnswer(client), "COM3:#BLK=0");

                // 0xCA: STEREODYNAMIC, the dynamic preset with 3D on
                client.GetStream().WriteByte(0xCA);
                // One key byte expands into four commands; AssertAnswers checks the count 4 and
                // that each reply is present, and TDS ends at 2 because the later setting
                // overwrites the earlier 5.
                Bench.AssertAnswers(Bench.ReadAnswer(client), "COM3:#TDS=5", "COM3:#PST=0", "COM3:#TDS=2", "COM3:#BLK=0");
                Assert.Equal("0", projector.State["PST"]);
                Assert.Equal("2", projector.State["TDS"]);
            }
        }

        [Fact]
        public void StopEndsTheReceiveThatWaitsForTheClient()
        {
            using (var bench = new Bench())
            {
                var config = Config(bench, "CommunicationMethod 4");
                var cyrotix = new MIBELIAToCyrotix(config, bench.AppendLog);
                // Reflection reads the private _tcpServer field so that Stop can be called on the
                // server itself.
                var server = (TcpServer)typeof(MIBELIAToCyrotix).GetField("_tcpServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cyrotix);
                var client = bench.Client(config.LocalPort);
                // The pause lets the server accept the client and start its receive before Stop is
                // called.
                Thread.Sleep(300);

                server.Stop();

                // the server hung up, and the receive it left waiting ends on a pool thread
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                // The wait gives the pool thread time to drop the connection before
                // CurrentConnections is checked as 0.
                Thread.Sleep(300);
                Assert.Equal(0, server.CurrentConnections);
            }
        }

        [Fact]
        public void TcpServerTakesOneClientAndNeedsItsDelegates()
        {
            using (var bench = new Bench())
            {
                var config = Config(bench, "CommunicationMethod 4");
                var cyrotix = new MIBELIAToCyrotix(config, bench.AppendLog);
                // This first client stays open and takes the server's only slot.
                bench.Client(config.LocalPort);

                // The second client gets the busy text and is then closed, so ReadAnswer returns
                // that text without any closing LF CR.
                Assert.Equal("MIBELIA: TCP Server busy", Bench.ReadAnswer(bench.Client(config.LocalPort)));
                // A server constructed with null as its first, fifth and sixth arguments returns
                // false from Start.
                Assert.False(new TcpServer(null, "127.0.0.1", Bench.FreePort(), 1, null, null, bench.AppendLog).Start());
            }
        }
    }
}
