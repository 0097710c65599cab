using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MMM8x8;
using MMM8x8.Stubs;
using Xunit;

namespace MMM8x8.Tests
{
    /// <summary>
    /// ComPortDevice and FirmwareUpdater against the module stand-in over a socat pair, each test
    /// with a fresh stand-in.
    /// </summary>
    public class ModuleTests : IDisposable
    {
        private SocatPair pair;
        private ModuleStandIn standIn;
        private Thread standInThread;
        private SerialPort port;
        private ComPortDevice device;

        public ModuleTests()
        {
            this.pair = new SocatPair();
            this.standIn = new ModuleStandIn(this.pair.ModuleEnd, TextWriter.Null);
            this.standInThread = new Thread(this.standIn.Run);
            this.standInThread.Start();
            // As ButtonConnect_Click connects.
            this.port = new SerialPort(this.pair.PcEnd, 38400, Parity.None, 8, StopBits.One);
            this.port.Open();
            this.device = new ComPortDevice(this.port);
        }

        public void Dispose()
        {
            this.port.Close();
            this.standIn.Stop();
            this.standInThread.Join();
            this.pair.Dispose();
        }

        [Fact]
        public void TransferredPicturesAreStoredInOrder()
        {
            // Column 0 row 1 gives 0x02, column 1 row 4 gives 0x10, 1,6 s gives 0x10: bytes that
            // go escaped over the line.
            LedMatrix matrix = new LedMatrix();
            // Indexes are column * 8 + row, so these are column 0 row 1 and column 1 row 4.
            matrix.Leds[0 * 8 + 1].LedActive();
            matrix.Leds[1 * 8 + 4].LedActive();
            LedMatrixData first = new LedMatrixData();
            first.SetLeds(matrix);
            first.TimeSeconds = 1;
            first.TimeDecimalPlaces = 6;
            LedMatrixData second = new LedMatrixData(first);
            // The same matrix keeps its earlier LEDs, so the second picture holds both of the
            // first picture's LEDs plus column 7 row 0.
            matrix.Leds[7 * 8 + 0].LedActive();
            second.SetLeds(matrix);
            second.TimeSeconds = 0;
            second.TimeDecimalPlaces = 2;

            // As MatrixDataWriter_DoWork sends them.
            Assert.NotEmpty(this.device.SendCommandToDevice((byte)'G', first.GetDisplayData(), 10, 200));
            Assert.NotEmpty(this.device.SendCommandToDevice((byte)'I', second.GetDisplayData(), 10, 200));

            Assert.Equal(new[] { first.GetDisplayData(), second.GetDisplayData() }, this.standIn.Pictures);
            // Eight column bytes followed by one time byte: columns 0, 1 and 7 give 0x02, 0x10 and
            // 0x01, and TimeSeconds 0 with TimeDecimalPlaces 2 gives the last 0x02.
            Assert.Equal(new byte[] { 0x02, 0x10, 0, 0, 0, 0, 0, 0x01, 0x02 }, this.standIn.Pictures[1]);
        }

        [Fact]
        public void CommandsDuringATransferGetTheirOwnAnswers()
        {
            LedMatrixData picture = new LedMatrixData();
            ConcurrentQueue<int> pictureAnswers = new ConcurrentQueue<int>();
            ConcurrentQueue<int> versionAnswers = new ConcurrentQueue<int>();
            // As MatrixDataWriter_DoWork on its worker thread, while the window asks for the
            // version on its own thread.
            Thread worker = new Thread(() =>
            {
                for (int i = 0; i < 10; i++)
                {
                    // Records only the answer length, so a version answer handed to this thread
                    // would show up as a length other than 3.
                    pictureAnswers.Enqueue(this.device.SendCommandToDevice(i == 0 ? (byte)'G' : (byte)'I', picture.GetDisplayData(), 10, 200).Length);
                }
            });
            worker.Start();
            // Keeps sending version requests for as long as the picture thread runs, so the two
            // kinds of request interleave on the one port.
            while (worker.IsAlive)
            {
                versionAnswers.Enqueue(this.device.SendCommandToDevice((byte)'v', new byte[0], 15).Length);
            }
            worker.Join();

            // Any answer delivered to the wrong caller would break one of these lengths, 3 for a
            // picture and 9 for a version.
            Assert.All(pictureAnswers, length => Assert.Equal(3, length));
            Assert.All(versionAnswers, length => Assert.Equal(9, length));
            Assert.Equal(10, this.standIn.Pictures.Count);
        }

        [Fact]
        public void VersionIsReadAsTheInfoDialogReadsIt()
        {
            byte[] Version = this.device.SendCommandToDevice((byte)'v', new byte[0], 15);

            Assert.Equal(9, Version.Length);
            // Each version part is a big-endian pair of bytes: bytes 3 and 4 of 0x01 and 0x02 give
            // 258.
            Assert.Equal("Firmwareversion " + ModuleStandIn.VersionMajor + "." + ModuleStandIn.VersionMinor + "." + ModuleStandIn.VersionBuild,
                         "Firmwareversion " + (Version[3] * 256 + Version[4]) + "." + (Version[5] * 256 + Version[6]) + "." + (Version[7] * 256 + Version[8]));
        }

        [Fact]
        public void RefusedBadOrMissingAnswerGivesAnEmptyArray()
        {
            Assert.Empty(this.device.SendCommandToDevice((byte)'F', new byte[0], 10));

            using (SocatPair silent = new SocatPair())
            {
                SerialPort silentPort = new SerialPort(silent.PcEnd, 38400, Parity.None, 8, StopBits.One);
                SerialPort fakeModule = new SerialPort(silent.ModuleEnd, 38400, Parity.None, 8, StopBits.One);
                silentPort.Open();
                fakeModule.Open();
                ComPortDevice silentDevice = new ComPortDevice(silentPort);

                Stopwatch watch = Stopwatch.StartNew();
                // Nobody reads or answers at the module end here, so the call must give up on its
                // own: after at least 90 ms and within a second.
                Assert.Empty(silentDevice.SendCommandToDevice((byte)'A', new byte[0], 10));
                Assert.InRange(watch.ElapsedMilliseconds, 90, 1000);

                // An ACK frame whose checksum is off by one, sent once the command is in.
                Thread answer = new Thread(() =>
                {
                    // Waiting for the first command byte makes the bad frame arrive as an answer
                    // to this request, not before it.
                    fakeModule.ReadByte();
                    fakeModule.Write(new byte[] { 0x02, 0x00, 0x01, 0x06, 0x2E, 0x31 }, 0, 6);
                });
                answer.Start();
                Assert.Empty(silentDevice.SendCommandToDevice((byte)'A', new byte[0], 10));
                answer.Join();

                silentPort.Close();
                fakeModule.Close();
            }
        }

        [Fact]
        public void FirmwareUpdateWritesTheFileInTheBootloader()
        {
            Assert.NotEmpty(this.device.SendCommandToDevice((byte)'!', new byte[0], 20));
            // The updater opens the port itself, as after Disconnect in the window.
            this.port.Close();
            // 212 bytes: three full 64-byte blocks and a partial one, hence the four progress
            // steps asserted below.
            byte[] firmware = Enumerable.Range(0, 3 * 64 + 20).Select(i => (byte)(i * 7)).ToArray();

            ConcurrentQueue<int> progress = new ConcurrentQueue<int>();
            RunWorkerCompletedEventArgs completed = RunFirmwareUpdater(this.pair.PcEnd, firmware, progress);

            Assert.Null(completed.Error);
            Assert.Equal("Das Firmwareupdate wurde erfolgreich durchgeführt.", completed.Result);
            // Progress events arrive on pool threads and can come after completion, so the test
            // waits for 100 before comparing.
            Assert.True(SpinWait.SpinUntil(() => progress.Contains(100), 2000));
            // Sorting is needed because pool threads may enqueue the values out of order.
            Assert.Equal(new[] { 25, 50, 75, 100 }, progress.OrderBy(p => p));
            Assert.Equal(firmware, this.standIn.Firmware);
            Assert.Equal(ModuleMode.Normal, this.standIn.Mode);
        }

        [Fact]
        public void FirmwareUpdateOutsideTheBootloaderFailsWithAMessage()
        {
            this.port.Close();

            RunWorkerCompletedEventArgs completed = RunFirmwareUpdater(this.pair.PcEnd, new byte[100], new ConcurrentQueue<int>());

            Assert.Null(completed.Error);
            Assert.StartsWith("Block 1 von 2 wurde nicht bestätigt.", (string)completed.Result);
            Assert.Empty(this.standIn.Firmware);
        }

        /// <summary>
        /// Runs a FirmwareUpdater as UpdateFirmware starts it, with the firmware in a file.
        /// </summary>
        private static RunWorkerCompletedEventArgs RunFirmwareUpdater(string comport, byte[] firmware, ConcurrentQueue<int> progress)
        {
            string filename = Path.GetTempFileName();
            File.WriteAllBytes(filename, firmware);
            // Without a synchronization context the worker's events come on pool threads.
            SynchronizationContext.SetSynchronizationContext(null);
            RunWorkerCompletedEventArgs completed = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            FirmwareUpdater fwu = new FirmwareUpdater();
            fwu.ProgressChanged += (sender, e) => progress.Enqueue(e.ProgressPercentage);
            fwu.RunWorkerCompleted += (sender, e) =>
            {
                completed = e;
                done.Set();
            };

            fwu.Start(comport, filename);

            // The 30-second limit keeps a hung update from blocking the test run. The temp file is
            // deleted only after the update has ended.
            Assert.True(done.Wait(30000), "the firmware update did not end");
            File.Delete(filename);
            return completed;
        }
    }
}
