// Stand-in for a Cyrotix projector on a serial cable. "#KEYv!" sets KEY to v, "#KEY?!" asks for it;
// both are answered "#KEY=v!" from the projector's state. Bytes before the last '#' belong to
// other protocols and are ignored.
using System.Collections.Generic;

namespace Stubs.Devices
{
    public class CyrotixProjector : DeviceStandIn
    {
        public Dictionary<string, string> State { get; } = new Dictionary<string, string> { { "PWR", "0" } };

        protected override char Terminator => '!';

        protected override string Answer(string received)
        {
            int start = received.LastIndexOf('#');
            if (start < 0 || received.Length - start < 5)
            {
                return null;
            }
            string key = received.Substring(start + 1, 3);
            string value = received.Substring(start + 4);
            if (value != "?")
            {
                State[key] = value;
            }
            return State.TryGetValue(key, out value) ? $"#{key}={value}!" : null;
        }
    }
}
