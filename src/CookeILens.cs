/*
 * Talks to a lens over a serial port at 9600 baud and parses its replies into the LensData struct
 * held here. Each command is text ending in a carriage return. The constructor opens the port and
 * hands it to the static FlashUpdate.port, so flash commands share this connection with
 * SendCommand_N and SendCommand_K4. Each send clears pending input, writes, waits a fixed time and
 * reads whatever has arrived. A reply that is too short, or I/O that throws, raises
 * serialConnectionLost instead of returning an error.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using BeltaTix.Logic;

namespace BeltaTix
{
    public class CookeILens
	{
        /// <summary>
        /// Set only by the constructor; it stays false when opening the port throws, because that
        /// exception is swallowed.
        /// </summary>
        public bool bConnectionEstablished { get; set; }

        public SerialPort comCooke;
        /// <summary>
        /// A struct field, so it always exists and keeps the results of earlier calls; each send
        /// method returns a copy of its nested struct.
        /// </summary>
        public LensData LensDataSet;

        public event EventHandler serialConnectionLost;
        //----------------------------------------------------------------------
        public CookeILens(string ComPortName)
        {
            try
            {
                comCooke = new SerialPort(ComPortName, 9600);
                // Bounds every blocking read on this port, including the byte-by-byte reads
                // FlashUpdate makes through the same object.
                comCooke.ReadTimeout = 500;
                comCooke.ErrorReceived += comCooke_ErrorReceived;
                comCooke.Open();
                bConnectionEstablished = comCooke.IsOpen;
                FlashUpdate.port = comCooke;
            }
            catch
            {
                if (comCooke?.IsOpen == true)
                {
                    comCooke.Close();
                }
                // After a failed open, the disposed port stays in comCooke and FlashUpdate.port
                // keeps its previous value.
                comCooke?.Dispose();
            }	
 	        
        }
        //----------------------------------------------------------------------
        private void comCooke_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            MessageBox.Show("Serial port error: " + e.ToString());
        }
        //----------------------------------------------------------------------
        protected void onSerialConnectionLost()
        {
            if (serialConnectionLost != null)
            {
                serialConnectionLost(this, EventArgs.Empty);
            }
        }
        //----------------------------------------------------------------------

        public LensData.N SendCommand_N(string sCommandString)
        {
            string lReceivedData = "";
            string lSendingData = sCommandString + "\r";

            try
            {
                // Drops stale bytes so the text read below belongs to this command alone.
                comCooke.DiscardInBuffer();
                comCooke.Write(lSendingData);                
                // ReadExisting does not wait, so the reply must arrive within this pause; anything
                // arriving later is not part of this reply.
                Thread.Sleep(100);
                lReceivedData = comCooke.ReadExisting();
                Thread.Sleep(200);
            }
            catch
            {
                // An exception here leaves the reply empty, so the length check below raises the
                // event a second time.
                onSerialConnectionLost();
            }

            LensDataSet.NDataset.CompleteCommand = lReceivedData.TrimEnd(new char[] { '\n', '\r', '\0' });
            // The reply uses fixed columns, each field preceded by a one-letter marker. For
            // example, S is at index 1, the serial number at 2–10, O at 11 and owner data at
            // 12–42. The firmware version at 61–64 is why at least 65 characters are needed.
            if (lReceivedData.Length >= 65)
            {
                LensDataSet.NDataset.SerialNumber = lReceivedData.Substring(2, 9);
                LensDataSet.NDataset.OwnerData = lReceivedData.Substring(12, 31);
                LensDataSet.NDataset.LensType = lReceivedData.Substring(44, 1);
                LensDataSet.NDataset.FocalLengthMin = lReceivedData.Substring(46, 3);
                LensDataSet.NDataset.FocalLengthMax = lReceivedData.Substring(50, 3);
                LensDataSet.NDataset.StartUpUnits = lReceivedData.Substring(54, 1);
                LensDataSet.NDataset.TransmissionFactor = lReceivedData.Substring(56, 2);
                LensDataSet.NDataset.FirmwareVersion = lReceivedData.Substring(61, 4);

                // Validate presence of the specific characters at known positions


                if (
                        (LensDataSet.NDataset.CompleteCommand[1] == 'S') &&
                        (LensDataSet.NDataset.CompleteCommand[11] == 'O') &&
                        (LensDataSet.NDataset.CompleteCommand[43] == 'L') &&
                        (LensDataSet.NDataset.CompleteCommand[45] == 'N') &&
                        (LensDataSet.NDataset.CompleteCommand[49] == 'M') &&                        
                        (LensDataSet.NDataset.CompleteCommand[53] == 'U') &&
                        (LensDataSet.NDataset.CompleteCommand[55] == 'T') &&
                        (LensDataSet.NDataset.CompleteCommand[60] == 'B')
                )
                {
                    LensDataSet.NDataset.CompatibleWithCooke = true;
                }
                else
                {
                    LensDataSet.NDataset.CompatibleWithCooke = false;
                }
                

                
                
            }
            else
            {
                // this was the serialConnection (com port) error event trigger

                onSerialConnectionLost();
            }
            return LensDataSet.NDataset;
        }
        //----------------------------------------------------------------------
        public LensData.K4 SendCommand_K4(string sCommandString)
        {
            string lReceivedData = "";
            string lSendingData = sCommandString + "\r";
            try
            {
                comCooke.DiscardInBuffer();
                comCooke.Write(lSendingData);                
                Thread.Sleep(100);
                lReceivedData = comCooke.ReadExisting();
                Thread.Sleep(100);
            }
            catch
            {
                onSerialConnectionLost();
            }

            // A reply of at least 32 characters is taken as a name: everything after the first two
            // characters becomes NameOfLensType, and those two are checked for K4.
            if (lReceivedData.Length >= 32)
            {
                LensDataSet.K4Dataset.CompleteCommand = lReceivedData.TrimEnd(new char[] { '\n', '\r', '\0' });
                LensDataSet.K4Dataset.NameOfLensType = LensDataSet.K4Dataset.CompleteCommand.Substring(2);

                if (LensDataSet.K4Dataset.CompleteCommand[0] == 'K' && LensDataSet.K4Dataset.CompleteCommand[1] == '4')
                {
                    LensDataSet.K4Dataset.CompatibleWithCooke = true;
                }
                else
                {
                    LensDataSet.K4Dataset.CompatibleWithCooke = false;
                }

            }
            else if (lReceivedData.Length > 2 && lReceivedData[lReceivedData.Length - 2] == '?')
            {
                // K4 command is missing from FW, return another string
                LensDataSet.K4Dataset.NameOfLensType = "K4 command not supported by lens firmware.";
            }
            else
            {
                // this was the serialConnection (com port) error event trigger
                onSerialConnectionLost();
            }
            return LensDataSet.K4Dataset;
        }
        //----------------------------------------------------------------------
        ~CookeILens()
        {
            // Runs on the finalizer thread when the object is collected, closing the port that
            // FlashUpdate.port may still reference.
            try
            {
                comCooke?.Close();
            }
            finally
            {
                comCooke?.Dispose();
            }
        }
    }
    //----------------------------------------------------------------------
    
}
