using System;
using System.Collections.Generic;
using System.Linq;
using BeltaTix;
using BeltaTix.Logic;
using Xunit;

namespace BeltaTix.Tests
{
    public class FlashUpdateTests
    {
        // Kept referenced: its finalizer closes the port that FlashUpdate uses.
        private readonly CookeILens lens = new CookeILens(CookeILensTests.LensPort);

        [Fact]
        public void SwitchesModesAndRefusesFlashInNormalMode()
        {
            FlashUpdate.setProgrammingMode();
            FlashUpdate.setNormalMode();
            // Back in normal mode the flash request is refused and readFlashData throws.
            Assert.ThrowsAny<Exception>(() => FlashUpdate.readFlashData(0, 16));
        }

        [Fact]
        public void WritesAndReadsBackInChunksWithProgress()
        {
            // The pattern index * 7 wraps to a byte, e.g. index 37 gives 259, stored as 3.
            var data = Enumerable.Range(0, 300).Select(index => (byte)(index * 7)).ToArray();
            var writeProgress = new List<float>();
            var readProgress = new List<float>();
            FlashUpdate.setProgrammingMode();
            FlashUpdate.eraseBlockOfAddress(8192);

            FlashUpdate.writeFlashData(8192, data, writeProgress.Add);
            Assert.Equal(data, FlashUpdate.readFlashData(8192, data.Length, readProgress.Add));
            // Both progress callbacks end at exactly 1.0 once the last chunk is done.
            Assert.Equal(1.0f, writeProgress.Last());
            Assert.Equal(1.0f, readProgress.Last());

            // A LF CR pair inside the data does not end a chunk's reply.
            FlashUpdate.writeFlashData(8704, new byte[] { 0xA, 0xD, 1 });
            Assert.Equal(new byte[] { 0xA, 0xD, 1 }, FlashUpdate.readFlashData(8704, 3));
        }

        [Fact]
        public void ErasesTheWholeBlock()
        {
            FlashUpdate.setProgrammingMode();
            // 12288 is 3 * 4096, the start of a block; the 200 zero bytes give the erase something
            // to clear.
            FlashUpdate.writeFlashData(12288, new byte[200]);

            // 16288 lies in the same block (12288 to 16383), so the whole block, zeros included,
            // must read back as 0xFF.
            FlashUpdate.eraseBlockOfAddress(12288 + 4000);
            Assert.All(FlashUpdate.readFlashData(12288, 4096), value => Assert.Equal(0xFF, value));
        }

        [Fact]
        public void ChecksTheFirstApertureLimitForShading()
        {
            FlashUpdate.setProgrammingMode();
            // Block 0 holds address 320; once erased, its bytes read 0xFF, which the check reports
            // as incorrect.
            FlashUpdate.eraseBlockOfAddress(320);
            Assert.True(FlashUpdate.isFirstApertureLimitForShadingIncorrect());

            FlashUpdate.writeFlashData(320, new byte[] { 1, 37 });
            Assert.False(FlashUpdate.isFirstApertureLimitForShadingIncorrect());
        }

        [Fact]
        public void KeepsTheBackupFile()
        {
            var data = new byte[] { 1, 37, 0, 255 };
            FlashUpdate.writeBackupFile(data);
            Assert.True(FlashUpdate.doesBackupFileExist());
            Assert.Equal(data, FlashUpdate.readBackupFile());

            FlashUpdate.deleteBackupFile();
            Assert.False(FlashUpdate.doesBackupFileExist());
        }
    }
}
