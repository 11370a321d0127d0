// Example of a caller's use: reads the identity and type name of the lens on the port given as
// the argument, then corrects the first aperture limit for shading in its flash, with a backup.
using System;
using BeltaTix;
using BeltaTix.Logic;

namespace Example
{
    class Program
    {
        const int apertureAddress = 320;
        const int blockSize = 4096;

        //----------------------------------------------------------------------
        static int Main(string[] args)
        {
            var lens = new CookeILens(args[0]);
            if (!lens.bConnectionEstablished)
            {
                Console.WriteLine("No connection to a lens on " + args[0]);
                return 1;
            }
            lens.serialConnectionLost += (sender, e) => Console.WriteLine("Serial connection lost");

            var n = lens.SendCommand_N("N");
            Console.WriteLine("Serial number:       " + n.SerialNumber);
            Console.WriteLine("Owner data:          " + n.OwnerData);
            Console.WriteLine("Lens type:           " + n.LensType);
            Console.WriteLine("Focal length:        " + n.FocalLengthMin + " to " + n.FocalLengthMax);
            Console.WriteLine("Start-up units:      " + n.StartUpUnits);
            Console.WriteLine("T-factor:            " + n.TransmissionFactor);
            Console.WriteLine("Firmware version:    " + n.FirmwareVersion);
            Console.WriteLine("Compatible:          " + n.CompatibleWithCooke);
            Console.WriteLine("Name of lens type:   " + lens.SendCommand_K4("K4").NameOfLensType);

            // Start of the block holding the address: 320 - 320 % 4096 = 0, so the block is bytes
            // 0 to 4095 and the two aperture bytes sit at offset 320 in it.
            var blockAddress = apertureAddress - apertureAddress % blockSize;
            // The flash calls below need programming mode; in normal mode readFlashData throws, as
            // the tests check.
            FlashUpdate.setProgrammingMode();
            if (FlashUpdate.doesBackupFileExist())
            {
                // An earlier run stopped part way: its block is put back first.
                FlashUpdate.eraseBlockOfAddress(apertureAddress);
                FlashUpdate.writeFlashData(blockAddress, FlashUpdate.readBackupFile());
            }

            if (FlashUpdate.isFirstApertureLimitForShadingIncorrect())
            {
                // The whole block is read because erasing clears all 4096 bytes, so every other
                // byte must be written back along with the two changed ones; progress runs up to
                // 1.0, which P0 prints as a percentage.
                var block = FlashUpdate.readFlashData(blockAddress, blockSize, progress => Console.Write("\rReading block:  {0,4:P0}", progress));
                Console.WriteLine();
                // The backup is saved before the erase, so if the run stops between erase and
                // write, the next run restores the block from it.
                FlashUpdate.writeBackupFile(block);
                // Offset 320 - 0 = 320 in the block; the pair 1, 37 is what the shading check
                // reports as correct.
                block[apertureAddress - blockAddress] = 1;
                block[apertureAddress - blockAddress + 1] = 37;
                FlashUpdate.eraseBlockOfAddress(apertureAddress);
                FlashUpdate.writeFlashData(blockAddress, block, progress => Console.Write("\rWriting block:  {0,4:P0}", progress));
                Console.WriteLine();
                // The flash is checked again after the write, so a successful update prints False
                // here.
                Console.WriteLine("First aperture limit for shading incorrect: " + FlashUpdate.isFirstApertureLimitForShadingIncorrect());
                // Deleted only after the rewrite, so a failure before this point keeps the backup
                // for the next run.
                FlashUpdate.deleteBackupFile();
            }
            else
            {
                Console.WriteLine("The first aperture limit for shading is correct.");
            }
            // Leaves the lens in normal mode once the flash work is done.
            FlashUpdate.setNormalMode();
            return 0;
        }
    }
}
