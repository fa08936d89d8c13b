// Stand-in for a Vivitek projector on a serial cable. Commands end in CR; "op status ?" answers
// "OP STATUS = n" from the projector's state, anything else gets no answer. Bytes up to a '!' belong
// to other protocols and are ignored.
namespace Stubs.Devices
{
    public class VivitekProjector : DeviceStandIn
    {
        public int OperationStatus { get; set; }

        protected override char Terminator => '\r';

        protected override string Answer(string received)
        {
            string command = received.Substring(received.LastIndexOf('!') + 1).Trim();
            return (command == "op status ?") ? $"OP STATUS = {OperationStatus}\r" : null;
        }
    }
}
