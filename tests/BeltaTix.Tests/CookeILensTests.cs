using System;
using BeltaTix;
using Xunit;

// FlashUpdate.port is static and there is one lens, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltaTix.Tests
{
    public class CookeILensTests
    {
        // The stand-in's port from stubs/run-with-lens; the tests fail where it is unset.
        public static string LensPort
        {
            get { return Environment.GetEnvironmentVariable("LENS_PORT") ?? throw new InvalidOperationException("LENS_PORT is not set: run the tests through stubs/run-with-lens"); }
        }

        [Fact]
        public void ConnectsOnlyToAnExistingPort()
        {
            Assert.True(new CookeILens(LensPort).bConnectionEstablished);
            // A port that does not exist leaves bConnectionEstablished false instead of throwing
            // from the constructor.
            Assert.False(new CookeILens("/dev/no-such-lens-port").bConnectionEstablished);
        }

        [Fact]
        public void ReadsTheNDatasetAndReportsABadReply()
        {
            var lens = new CookeILens(LensPort);
            var lost = 0;
            // Counts serialConnectionLost events, which the lens raises for a reply it cannot
            // parse as an N dataset.
            lens.serialConnectionLost += (sender, e) => lost++;

            var n = lens.SendCommand_N("N");
            Assert.Equal(0, lost);
            Assert.Equal("123456789", n.SerialNumber);
            // Fields keep their fixed width: the 19-character owner text comes back padded to 31.
            Assert.Equal("BeltaTix test bench".PadRight(31), n.OwnerData);
            Assert.Equal("P", n.LensType);
            Assert.Equal("032", n.FocalLengthMin);
            Assert.Equal("032", n.FocalLengthMax);
            Assert.Equal("M", n.StartUpUnits);
            Assert.Equal("23", n.TransmissionFactor);
            Assert.Equal("4.12", n.FirmwareVersion);
            Assert.True(n.CompatibleWithCooke);

            // An unknown command comes back echoed with a question mark; the raw reply is kept in
            // CompleteCommand and the event fires once more.
            n = lens.SendCommand_N("X");
            Assert.Equal(1, lost);
            Assert.Equal("X?", n.CompleteCommand);

            // A 64-character reply is one character short of the firmware version.
            lens.SendCommand_N(new string('N', 62));
            Assert.Equal(2, lost);
        }

        [Fact]
        public void ReadsTheK4NameOrSaysItIsNotSupported()
        {
            var lens = new CookeILens(LensPort);

            var k4 = lens.SendCommand_K4("K4");
            Assert.Equal("4K Prime 32mm".PadRight(30), k4.NameOfLensType);
            Assert.True(k4.CompatibleWithCooke);

            // A reply that is not a K4 dataset yields this fixed message in NameOfLensType.
            Assert.Equal("K4 command not supported by lens firmware.", lens.SendCommand_K4("K9").NameOfLensType);
        }
    }
}
