// Stand-in for the lens, a device: plays a lens on the serial port given as the first argument,
// with the values of the key=value lens file given as the second, until it is stopped. It answers
// N, K4, the mode switches and the flash requests on a 1 MiB flash memory that starts erased.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace LensStandIn
{
    class LensStandIn
    {
        const int flashSize = 1024 * 1024;
        const int blockSize = 4096;

        static SerialPort port;
        static Dictionary<string, string> lens;
        static byte[] flash = Enumerable.Repeat((byte)0xFF, flashSize).ToArray();
        static bool programmingMode;

        //----------------------------------------------------------------------
        static void Main(string[] args)
        {
            lens = File.ReadAllLines(args[1]).Where(line => line.Contains('='))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
            port = new SerialPort(args[0], 9600);
            port.Open();
            Console.WriteLine("ready");

            // Requests end with CR; a write header is followed by its raw bytes, which may hold CR.
            var request = new StringBuilder();
            while (true)
            {
                var readByte = (char)port.ReadByte();
                if (readByte == '\r')
                {
                    answer(request.ToString());
                    request.Clear();
                    continue;
                }
                request.Append(readByte);
                var text = request.ToString();
                if (readByte == ',' && text.StartsWith("!WriteSPIFlashMAIN,") && text.Count(c => c == ',') == 3)
                {
                    writeFlash(text.Split(','));
                    request.Clear();
                }
            }
        }
        //----------------------------------------------------------------------
        static void answer(string request)
        {
            var fields = request.Split(',');
            int address, size;
            if (request == "N")
            {
                send("NS" + field("SerialNumber", 9) + "O" + field("OwnerData", 31) + "L" + field("LensType", 1)
                    + "N" + field("FocalLengthMin", 3) + "M" + field("FocalLengthMax", 3) + "U" + field("StartUpUnits", 1)
                    + "T" + field("TransmissionFactor", 2) + "  B" + field("FirmwareVersion", 4) + "\r");
            }
            else if (request == "K4" && lens.ContainsKey("NameOfLensType"))
            {
                send("K4" + field("NameOfLensType", 30) + "\r");
            }
            else if (request == "!CommandInterpretation,1" || request == "!CommandInterpretation,0")
            {
                programmingMode = request.EndsWith("1");
                send(programmingMode ? "Set Programming Mode\n\r" : "Set Normal Mode\n\r");
            }
            else if (fields[0] == "!ReadSPIFlashMAIN")
            {
                if (fields.Length == 3 && isInFlash(fields[1], fields[2], out address, out size))
                {
                    port.Write(flash, address, size);
                    send("\n\r");
                }
                else
                {
                    send("FAIL\n\r");
                }
            }
            else if (fields[0] == "!4kSESPIFlashMAIN")
            {
                if (fields.Length == 2 && isInFlash(fields[1], "1", out address, out size))
                {
                    var blockStart = address - address % blockSize;
                    for (int index = blockStart; index < blockStart + blockSize; index++)
                    {
                        flash[index] = 0xFF;
                    }
                    send("PASS\n\r");
                }
                else
                {
                    send("FAIL\n\r");
                }
            }
            else
            {
                send(request + "?\r");
            }
        }
        //----------------------------------------------------------------------
        static void writeFlash(string[] header)
        {
            int address, size;
            if (!int.TryParse(header[2], out size))
            {
                send("FAIL\n\r");
                return;
            }
            var data = new byte[size];
            for (int index = 0; index < size; index++)
            {
                data[index] = (byte)port.ReadByte();
            }
            port.ReadByte();

            if (!isInFlash(header[1], header[2], out address, out size))
            {
                send("FAIL\n\r");
                return;
            }
            // As on real flash, writing only clears bits: each byte becomes old AND new.
            for (int index = 0; index < size; index++)
            {
                flash[address + index] &= data[index];
            }
            send("PASS\n\r");
        }
        //----------------------------------------------------------------------
        static bool isInFlash(string addressText, string sizeText, out int address, out int size)
        {
            size = 0;
            return int.TryParse(addressText, out address) && int.TryParse(sizeText, out size)
                && programmingMode && address >= 0 && size >= 0 && address + size <= flashSize;
        }
        //----------------------------------------------------------------------
        static string field(string key, int width)
        {
            string value;
            lens.TryGetValue(key, out value);
            return (value ?? "").PadRight(width).Substring(0, width);
        }
        //----------------------------------------------------------------------
        static void send(string text)
        {
            port.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        }
    }
}
