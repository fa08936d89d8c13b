/*
 * Checks that the serial port manager sorts devices found on virtual cables into one port list per
 * device type, and raises one change event per list. Each test cables a Cyrotix, Sanyo, Vivitek
 * and AVR device on COM1 to COM4 and leaves COM5 empty. It then runs discovery, and the event
 * handlers count into a dictionary shared across threads. After a cable is removed or replaced,
 * the test waits until both the event count is reached and the log shows no probing pass still
 * running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs.Devices;
using Xunit;

namespace mibelia.Tests
{
    public class DiscoveryTests
    {
        // the manager's finalizer aborts threads, which .NET 10 refuses: keep them all alive
        private static readonly List<MIBELIASerialPortManager> Managers = new List<MIBELIASerialPortManager>();

        /// <summary>
        /// The keys must match the names passed to Count, because an unknown key would throw. xUnit
        /// builds a new instance for each test, so every count starts at zero.
        /// </summary>
        private readonly Dictionary<string, int> _events = new Dictionary<string, int> { { "Cyrotix", 0 }, { "Sanyo", 0 }, { "Vivitek", 0 }, { "AVR", 0 } };

        /// <summary>
        /// Set by Manager, so Probing and WaitFor must only run after Manager has been called.
        /// </summary>
        private List<string> _log;

        private MIBELIASerialPortManager Manager(Bench bench)
        {
            _log = bench.Log;
            var manager = new MIBELIASerialPortManager(bench.Config("AVRTimeOut 1000"), bench.AppendLog);
            Managers.Add(manager);
            // Count locks because these handlers can fire on the manager's own threads while the
            // test is reading the counts.
            manager.CyrotixChanged += (s, e) => Count("Cyrotix");
            manager.SanyoChanged += (s, e) => Count("Sanyo");
            manager.VivitekChanged += (s, e) => Count("Vivitek");
            manager.AVRChanged += (s, e) => Count("AVR");
            return manager;
        }

        private void Count(string list)
        {
            lock (_events)
            {
                _events[list]++;
            }
        }

        /// <summary>
        /// Waits for the event and for the end of the pass that raised it, whose probes would
        /// otherwise go on opening ports by name in the next test's folder.</summary>
        private void WaitFor(string list, int count)
        {
            // Polls at most 300 times at 100 ms, which is about 30 seconds. It stops early only
            // once the count is reached and no pass is probing, so a slow extra event still shows
            // up in the exact assert below.
            for (int i = 0; i < 300 && (_events[list] < count || Probing()); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(count, _events[list]);
        }

        private bool Probing()
        {
            lock (_log)
            {
                // A pass counts as running while "has detected" lines outnumber "is ready" lines.
                // For example, 2 detected lines against 1 ready line returns true.
                return _log.Count(l => l.StartsWith("PortManager has detected")) > _log.Count(l => l.StartsWith("Portmanager is ready"));
            }
        }

        private MIBELIASerialPortManager Discover(Bench bench, out VirtualSerialCable cyrotixCable)
        {
            cyrotixCable = bench.Cable("COM1", new CyrotixProjector());
            bench.Cable("COM2", new SanyoProjector());
            bench.Cable("COM3", new VivitekProjector());
            bench.Cable("COM4", new AVRBoard(7));
            // A cable with no device attached, so probing it finds nothing and COM5 must end up in
            // no list.
            bench.Cable("COM5");
            var manager = Manager(bench);
            // EveryDeviceIsLabelledOnce asserts straight after this call, so it relies on the
            // first pass having filled the lists by the time the call returns.
            manager.DiscoverSerialDevices();
            return manager;
        }

        private void AssertLists(MIBELIASerialPortManager manager, string[] cyrotix)
        {
            Assert.Equal(cyrotix, manager.activeCyrotixPorts);
            Assert.Equal(new[] { "COM2" }, manager.activeSanyoPorts);
            Assert.Equal(new[] { "COM3" }, manager.activeVivitekPorts);
            Assert.Equal(new[] { "COM4" }, manager.activeAVRPorts);
            // The Cyrotix count differs between tests, so each caller checks it itself.
            Assert.Equal(1, _events["Sanyo"]);
            Assert.Equal(1, _events["Vivitek"]);
            Assert.Equal(1, _events["AVR"]);
        }

        [Fact]
        public void EveryDeviceIsLabelledOnce()
        {
            using (var bench = new Bench())
            {
                var manager = Discover(bench, out _);

                AssertLists(manager, new[] { "COM1" });
                Assert.Equal(1, _events["Cyrotix"]);
            }
        }

        [Fact]
        public void ListsFollowACableTakenAwayAndPutBack()
        {
            using (var bench = new Bench())
            {
                var manager = Discover(bench, out VirtualSerialCable cyrotixCable);

                // Removing COM1 should raise the second Cyrotix event, the first having come from
                // discovery.
                cyrotixCable.Dispose();
                WaitFor("Cyrotix", 2);
                AssertLists(manager, new string[0]);

                bench.Cable("COM1", new CyrotixProjector());
                WaitFor("Cyrotix", 3);
                AssertLists(manager, new[] { "COM1" });
            }
        }
    }
}
