// Stand-in for an AVR lighting board on a serial cable. Lines end in CR LF: "get ID" answers the
// board's number; "LED on", "LED off", "LAMP on" and "LAMP off" switch, and with "LED status" and
// "LAMP status" they answer the state ("LAMP on"). Only the command at the end of a line counts, so
// the other protocols' probes before it are ignored; lines it does not know get no answer.
using System.Collections.Generic;

namespace Stubs.Devices
{
    public class AVRBoard : DeviceStandIn
    {
        private readonly int _id;

        public Dictionary<string, bool> On { get; } = new Dictionary<string, bool> { { "LED", false }, { "LAMP", false } };

        public AVRBoard(int id)
        {
            _id = id;
        }

        protected override char Terminator => '\n';

        protected override string Answer(string received)
        {
            string[] pieces = received.Substring(received.LastIndexOf('!') + 1).Split(new[] { '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length == 0)
            {
                return null;
            }
            string command = pieces[pieces.Length - 1];
            if (command == "get ID")
            {
                return $"{_id}\r\n";
            }
            string[] words = command.Split(' ');
            if (words.Length != 2 || !On.ContainsKey(words[0]))
            {
                return null;
            }
            if (words[1] == "on" || words[1] == "off")
            {
                On[words[0]] = (words[1] == "on");
            }
            else if (words[1] != "status")
            {
                return null;
            }
            return $"{words[0]} {(On[words[0]] ? "on" : "off")}\r\n";
        }
    }
}
