/*
 * Reads, writes and erases memory on the connected device at numeric addresses, and switches its
 * command mode, over the static port set by the CookeILens constructor. Each request is ASCII
 * text, sometimes followed by raw bytes, and ends in a carriage return. readData collects each
 * reply up to an LF CR pair and strips that pair. Reads and writes are split into 128-byte blocks,
 * with progress reported from 0 to 1, and any unexpected reply throws a bare Exception. A backup
 * copy of data can be kept in a local file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace BeltaTix.Logic
{
    public class FlashUpdate
    {
        /// <summary>
        /// Must be set before any other method here runs, since every request goes through it.
        /// </summary>
        public static SerialPort port;
        
        public static bool isFirstApertureLimitForShadingIncorrect()
        {
            // This also throws if the device returns anything but exactly two bytes, because
            // readFlashData checks the block size.
            var data = readFlashData(320, 2);
            return !(data[0] == 1 && data[1] == 37);
        }

        //
        //  MARK: - Backup File
        //

        public static bool doesBackupFileExist()
        {
            return (File.Exists(backupFilePath()));
        }

        public static byte[] readBackupFile()
        {
            return File.ReadAllBytes(backupFilePath());
        }

        public static void writeBackupFile(byte[] data)
        {
            File.WriteAllBytes(backupFilePath(), data);
        }

        public static void deleteBackupFile()
        {
            File.Delete(backupFilePath());
        }

        private static string backupFilePath()
        {
            // The file sits in the parent folder of the per-user local app-data path, not inside
            // that path.
            string dir = Directory.GetParent(Application.LocalUserAppDataPath).ToString();
            return Path.Combine(dir, "backup.bin");
        }

        //
        //  MARK: - Flash Data
        //

        public static byte[] readFlashData(int address, int size, Action<float> progressNotification = null)
        {
            var data = new List<byte>();

            const int step = 128;
            // Rounds up: a size of 300 gives 2 + 1 = 3 blocks of 128, 128 and 44 bytes, at
            // address, address + 128 and address + 256. A size of 0 skips the loop and returns an
            // empty array after reporting 0.
            var stepCount = size / step + (size % step == 0 ? 0 : 1);

            if (progressNotification != null) progressNotification(0.0f);

            for (int counter = 0; counter < stepCount; counter++)
            {
                var offset = counter * step;
                var currentAddress = address + offset;
                var currentSize = Math.Min(size - offset, step);

                // The address goes out as six decimal digits, so 320 becomes 000320; the size is
                // sent unpadded.
                var addressString = currentAddress.ToString().PadLeft(6, '0');
                var sendingString = "!ReadSPIFlashMAIN," + addressString + "," + currentSize;

                var readBlock = sendRequestAndReceiveResponse(Encoding.ASCII.GetBytes(sendingString), currentSize);
                // readData has already stripped the LF CR, so any extra or missing byte in the
                // reply fails here.
                if (readBlock.Length != currentSize) throw new Exception();

                data.AddRange(readBlock);

                // Progress runs from 0 to 1 over the bytes read so far.
                var progress = (float)(offset + currentSize) / size;
                if (progressNotification != null) progressNotification(progress);

            }

            return data.ToArray();
        }

        public static void writeFlashData(int address, byte[] data, Action<float> progressNotification = null)
        {
            const int step = 128;
            // Same block split as readFlashData; an empty array sends nothing.
            var stepCount = data.Length / step + (data.Length % step == 0 ? 0 : 1);
            
            if (progressNotification != null) progressNotification(0.0f);

            for (int counter = 0; counter < stepCount; counter++)
            {
                var offset = counter * step;
                var currentAddress = address + offset;
                var currentSize = Math.Min(data.Length - offset, step);

                var writingData = new byte[currentSize];
                Array.Copy(data, offset, writingData, 0, currentSize);

                var addressString = currentAddress.ToString().PadLeft(6, '0');
                // Unlike the read command, the size is padded to three digits, so a 44-byte block
                // at address 0 gets the header "!WriteSPIFlashMAIN,000000,044,".
                var sizeString = currentSize.ToString().PadLeft(3, '0');
                var headerString = "!WriteSPIFlashMAIN," + addressString + "," + sizeString + ",";

                var resultingData = new List<byte>();
                // The raw bytes follow the ASCII header directly.
                resultingData.AddRange(Encoding.ASCII.GetBytes(headerString));
                resultingData.AddRange(writingData);

                // No payload size is passed, so the reply ends at the first LF CR and must read
                // exactly PASS.
                var receivedData = sendRequestAndReceiveResponse(resultingData.ToArray());
                if (Encoding.ASCII.GetString(receivedData) != "PASS") throw new Exception();

                var progress = (float)(offset + currentSize) / data.Length;
                if (progressNotification != null) progressNotification(progress);
            }
            
        }

        public static void eraseBlockOfAddress(int address)
        {
            var addressString = address.ToString().PadLeft(6, '0');
            var sendingString = "!4kSESPIFlashMAIN," + addressString;
            var expectedReceivedString = "PASS";

            // Only an exact PASS reply counts; anything else, including extra characters, throws.
            if (!sendRequestAndCheckIfResponseIsAsExpected(sendingString, expectedReceivedString))
            {
                throw new Exception();
            }
        }



        //
        //  MARK: - Commands Interpretation Mode
        //

        public static void setNormalMode()
        {
            var sendingString = "!CommandInterpretation,0";
            var expectedReceivedString = "Set Normal Mode";

            // The reply must match this text exactly, case included, with nothing else before the
            // LF CR.
            if (!sendRequestAndCheckIfResponseIsAsExpected(sendingString, expectedReceivedString))
            {
                throw new Exception();
            }
        }

        public static void setProgrammingMode()
        {
            var sendingString = "!CommandInterpretation,1";
            var expectedReceivedString = "Set Programming Mode";

            if (!sendRequestAndCheckIfResponseIsAsExpected(sendingString, expectedReceivedString))
            {
                throw new Exception();
            }
        }


        //
        //  MARK: - Communication
        //

        private static bool sendRequestAndCheckIfResponseIsAsExpected(string requestString, string expectedResponseString)
        {
            var request = Encoding.ASCII.GetBytes(requestString);
            var response = sendRequestAndReceiveResponse(request);

            var responseString = Encoding.ASCII.GetString(response);
            return (responseString == expectedResponseString);
        }

        private static byte[] sendRequestAndReceiveResponse(byte[] request, int payloadSize = 0)
        {
            // Clearing input first keeps bytes left over from an earlier exchange out of this
            // reply.
            port.DiscardInBuffer();
            writeData(request);
            return readData(payloadSize);
        }

        //
        //  MARK: - Private implementation
        //

        private static void writeData(byte[] data)
        {
            // Copies the request into a buffer one byte longer so the CR terminator goes out in
            // the same Write call.
            var extendedData = new byte[data.Length + 1];
            data.CopyTo(extendedData, 0);
            extendedData[extendedData.Length - 1] = 0xD;

            port.Write(extendedData, 0, extendedData.Length);
        }

        private static byte[] readData(int payloadSize)
        {
            var response = new List<byte>();

            bool isResponseCompleted;
            do
            {
                // ReadByte blocks until a byte arrives, or throws TimeoutException once the port's
                // ReadTimeout passes; that exception propagates to every caller.
                var readByte = (byte)port.ReadByte();
                response.Add(readByte);
                
                // A reply ends only with LF followed by CR, in that order, after at least the expected
                // payload; CR LF does not end it.
                var endsWithLfCr = (readByte == 0xD && response.Count >= 2 && response[response.Count - 2] == 0xA);
                // The payload size matters for binary reads: a 128-byte block may itself contain
                // 0x0A 0x0D, and requiring payloadSize + 2 bytes keeps the loop from stopping
                // inside it.
                isResponseCompleted = endsWithLfCr && response.Count >= payloadSize + 2;

            } while (!isResponseCompleted);
            response.RemoveRange(response.Count - 2, 2);

            return response.ToArray();
        }
    }
}
