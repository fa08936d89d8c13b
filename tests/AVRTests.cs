using System.Collections.Generic;
using System.Threading;
using Stubs.Devices;
using Xunit;

namespace mibelia.Tests
{
    public class AVRTests
    {
        /// <summary>
        /// The base lines go first and the test's own lines after them; FreePort gives a loopback
        /// port that was free when it was probed.
        /// </summary>
        private static MIBELIAConfiguration Config(Bench bench, params string[] lines)
        {
            var all = new List<string> { "LocalIP 127.0.0.1", $"LocalAVRPort {Bench.FreePort()}", "AVRTimeOut 1000" };
            all.AddRange(lines);
            return bench.Config(all.ToArray());
        }

        [Fact]
        public void Method1SendsEveryCommandToEveryConfiguredBoard()
        {
            using (var bench = new Bench())
            {
                var left = new AVRBoard(17);
                var right = new AVRBoard(42);
                bench.Cable("COM5", left);
                bench.Cable("COM6", right);
                var config = Config(bench, "AVRCommunicationMethod 1", "AVRPorts COM5,COM6");
                var avr = new MIBELIAToAVR(config, bench.AppendLog);
                avr.Connect();
                var client = bench.Client(config.LocalArduinoPort);

                // The single space comes back as each board's id, 17 and 42, which AVRBoard gives
                // only for "get ID"; AssertAnswers checks the leading count 2 and each "port:reply
                // " piece.
                Bench.AssertAnswers(Bench.Ask(client, " "), "COM5:17", "COM6:42");
                Bench.AssertAnswers(Bench.Ask(client, "LAMP on\r\n"), "COM5:LAMP on", "COM6:LAMP on");
                // The right board's lamp is switched off behind the program's back, so the status
                // answer must come from each board's own state: on for COM5, off for COM6.
                right.On["LAMP"] = false;
                Bench.AssertAnswers(Bench.Ask(client, "LAMP status\r\n"), "COM5:LAMP on", "COM6:LAMP off");
                // Asking for the status did not change the left board's lamp.
                Assert.True(left.On["LAMP"]);
            }
        }

        [Fact]
        public void EmptyLineGetsNoAnswerAndTheNextCommandIsAnswered()
        {
            using (var bench = new Bench())
            {
                bench.Cable("COM5", new AVRBoard(17));
                var config = Config(bench, "AVRCommunicationMethod 1", "AVRPorts COM5");
                var avr = new MIBELIAToAVR(config, bench.AppendLog);
                avr.Connect();
                var client = bench.Client(config.LocalArduinoPort);

                // A bare CR LF must produce no reply at all; the 300 ms wait gives any stray
                // answer time to arrive before Available is checked as 0.
                client.GetStream().Write(new byte[] { 13, 10 }, 0, 2);
                Thread.Sleep(300);
                Assert.Equal(0, client.Available);
                // The next key byte is still answered with the single reply from COM5, so the
                // empty line did not block the following command or offset its answer.
                Assert.Equal("1COM5:LED on \n\r", Bench.Ask(client, "\u0006"));
            }
        }

        [Fact]
        public void LoneLineFeedIsTheLampOffKey()
        {
            using (var bench = new Bench())
            {
                var board = new AVRBoard(17);
                // The lamp starts on, so finding it off afterwards proves the lone LF reached the
                // board as a switch and not only as a status query.
                board.On["LAMP"] = true;
                bench.Cable("COM5", board);
                var config = Config(bench, "AVRCommunicationMethod 1", "AVRPorts COM5");
                var avr = new MIBELIAToAVR(config, bench.AppendLog);
                avr.Connect();

                Assert.Equal("1COM5:LAMP off \n\r", Bench.Ask(bench.Client(config.LocalArduinoPort), "\n"));
                Assert.False(board.On["LAMP"]);
            }
        }

        [Fact]
        public void DisabledModuleConnectsAndTakesCommandsWithNoBoards()
        {
            using (var bench = new Bench())
            {
                var avr = new MIBELIAToAVR(Config(bench, "AVRCommunicationMethod 3"), bench.AppendLog);

                avr.Connect();
                // processCommand is called directly, with no TCP client, and with no boards the
                // answer list stays empty.
                avr.processCommand("LAMP on");
                Assert.Empty(avr.getAnswers());
            }
        }

        [Fact]
        public void Method2FollowsTheDiscoveredPortList()
        {
            using (var bench = new Bench())
            {
                bench.Cable("COM5", new AVRBoard(17));
                bench.Cable("COM6", new AVRBoard(42));
                var config = Config(bench, "AVRCommunicationMethod 2");
                // The dynamic list is filled before the module is built, so its first connect
                // opens COM5 only.
                config.DynamicAVRPorts.Add("COM5");
                var avr = new MIBELIAToAVR(config, bench.AppendLog);
                avr.Connect();
                var client = bench.Client(config.LocalArduinoPort);
                Assert.Equal("1COM5:17 \n\r", Bench.Ask(client, " "));

                config.DynamicAVRPorts.Clear();
                config.DynamicAVRPorts.Add("COM6");
                // After the list's contents are swapped, UpdateAVRPortList moves the module to
                // COM6, and the same client connection now gets 42.
                avr.UpdateAVRPortList(config.DynamicAVRPorts);

                Assert.Equal("1COM6:42 \n\r", Bench.Ask(client, " "));
            }
        }
    }
}
