/*
 * Checks how MIBELIAConfiguration reads a file of "Name value" lines: values replace the defaults,
 * a number that fails to parse stops the reading, a missing file leaves the defaults and logs it,
 * and AVR method 2 shares its port list. Parallel test runs are switched off for the whole
 * assembly, since Bench changes the process-wide current folder.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mibelia.Tests
{
    public class ConfigurationTests
    {
        private static MIBELIAConfiguration Read(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            return new MIBELIAConfiguration(file, s => { });
        }

        [Fact]
        public void FileValuesReplaceTheDefaults()
        {
            // Port lists split on commas with or without a following space; LocalArduinoPort is
            // not in the file and keeps its default of 30001.
            var config = Read("LocalIP 127.0.0.1", "LocalPort 31000", "BeamerSerialPorts COM3, COM4,COM5", "SerialParity Even");

            Assert.Equal("127.0.0.1", config.LocalIP);
            Assert.Equal(31000, config.LocalPort);
            Assert.Equal(new List<string> { "COM3", "COM4", "COM5" }, config.BeamerSerialPorts);
            Assert.Equal(Parity.Even, config.SerialParity);
            Assert.Equal(30001, config.LocalArduinoPort);
        }

        [Fact]
        public void NumberThatDoesNotParseStopsTheReading()
        {
            // The double space makes the SerialSpeed line fail to parse; LocalPort before it is
            // read, while CommandDelay after it keeps the default 3000.
            var config = Read("LocalPort 31000", "SerialSpeed  19200", "CommandDelay 5");

            Assert.Equal(31000, config.LocalPort);
            Assert.Equal(19200, config.SerialSpeed);
            Assert.Equal(3000, config.CommandDelay);
        }

        [Fact]
        public void MissingFileLeavesTheDefaults()
        {
            var log = new List<string>();
            var config = new MIBELIAConfiguration(Path.Combine(Path.GetTempPath(), "no-such-config.cfg"), log.Add);

            Assert.Equal("0.0.0.0", config.LocalIP);
            Assert.Equal(30000, config.LocalPort);
            Assert.Contains(log, l => l.Contains("was not found"));
        }

        [Fact]
        public void AVRMethod2MakesTheConfiguredPortsTheDynamicOnes()
        {
            var config = Read("AVRCommunicationMethod 2", "AVRPorts COM7");

            // Assert.Same requires one shared list object, so an update to either list shows in
            // the other.
            Assert.Same(config.AVRPorts, config.DynamicAVRPorts);
            Assert.Equal(new List<string> { "COM7" }, config.DynamicAVRPorts);
        }
    }
}
