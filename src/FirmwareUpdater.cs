using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;

namespace MMM8x8
{
    /// <summary>
    /// Writes a firmware file (*.enc) to the module's bootloader in blocks of 64 bytes (command W),
    /// then ends the update with a W without data. Reports progress, and its Result is always a
    /// message for the user.
    /// </summary>
    public class FirmwareUpdater : BackgroundWorker
    {
        /// <summary>
        /// The bootloader takes the file in pieces of this size; only the last block may be
        /// shorter.
        /// </summary>
        private const int BlockSize = 64;

        private string comport;
        private string filename;

        public FirmwareUpdater()
        {
            // Without this, ReportProgress in DoWork throws InvalidOperationException.
            this.WorkerReportsProgress = true;
            this.DoWork += new DoWorkEventHandler(FirmwareUpdater_DoWork);
        }

        /// <summary>
        /// Starts the update of the module at comport with the firmware file filename.
        /// </summary>
        public void Start(string comport, string filename)
        {
            // DoWork reads both fields on the worker thread, so they must be set before
            // RunWorkerAsync. A second Start while the worker is busy throws from RunWorkerAsync.
            this.comport = comport;
            this.filename = filename;
            this.RunWorkerAsync();
        }

        private void FirmwareUpdater_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] firmware;
            try
            {
                firmware = File.ReadAllBytes(this.filename);
            }
            catch (Exception ex)
            {
                // Errors become the Result text and are never rethrown, so RunWorkerCompleted
                // always sees Error null.
                e.Result = "Die Firmware-Datei konnte nicht gelesen werden.\r\n" + ex.Message;
                return;
            }

            SerialPort port = null;
            try
            {
                port = new SerialPort(this.comport, 38400, Parity.None, 8, StopBits.One);
                port.Open();
                ComPortDevice device = new ComPortDevice(port);

                // Rounds up. 212 bytes give (212 + 63) / 64 = 4 blocks. An empty file gives 0
                // blocks, and only the closing W is sent.
                int blocks = (firmware.Length + BlockSize - 1) / BlockSize;
                for (int block = 0; block < blocks; block++)
                {
                    // Only the last block is shorter: for 212 bytes, 212 - 3 * 64 = 20.
                    byte[] data = new byte[Math.Min(BlockSize, firmware.Length - block * BlockSize)];
                    Array.Copy(firmware, block * BlockSize, data, 0, data.Length);
                    // An empty answer array means no valid answer came, so the update stops at
                    // this block.
                    if (device.SendCommandToDevice((byte)'W', data, 10, 100).Length == 0)
                    {
                        e.Result = "Block " + (block + 1) + " von " + blocks + " wurde nicht bestätigt. Das Firmwareupdate ist fehlgeschlagen.";
                        return;
                    }
                    // Integer percent: 4 blocks give 25, 50, 75, 100, and 3 give 33, 66, 100. The
                    // last block always gives 100.
                    this.ReportProgress((block + 1) * 100 / blocks);
                }

                // The W without data closes the update after every block was confirmed.
                if (device.SendCommandToDevice((byte)'W', new byte[0], 10, 100).Length == 0)
                {
                    e.Result = "Die neue Firmware wurde nicht bestätigt. Das Firmwareupdate ist fehlgeschlagen.";
                    return;
                }
                e.Result = "Das Firmwareupdate wurde erfolgreich durchgeführt.";
            }
            catch (Exception ex)
            {
                e.Result = "Das Firmwareupdate ist fehlgeschlagen.\r\n" + ex.Message;
            }
            finally
            {
                // port stays null if the constructor threw. The finally block also runs on every
                // early return above.
                if (port != null)
                {
                    port.Close();
                }
            }
        }
    }
}
