// Stand-in for the LED matrix module (Mini Matrix Modul 8x8), not the module itself: a plain
// program that answers over a serial port as shared/module-protocol.md says, keeps what the module
// would keep and prints one line per command, so that the editor's classes can run without the
// device (on Linux over a pseudo-terminal pair made by socat).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace MMM8x8.Stubs
{
    /// <summary>
    /// The module's modes: what A, B, C and ! switch to.
    /// </summary>
    public enum ModuleMode
    {
        Normal,
        PicturePreview,
        TextPreview,
        Bootloader
    }

    /// <summary>
    /// The stand-in: opens the port at 38400 8N1, reads command frames, answers ACK or NAK.
    /// </summary>
    public class ModuleStandIn
    {
        public const ushort VersionMajor = 1;
        public const ushort VersionMinor = 16;
        public const ushort VersionBuild = 258;

        private const byte STX = 0x02;
        private const byte ESC = 0x10;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private SerialPort port;
        private TextWriter log;
        private volatile bool stopped = false;

        private bool inFrame = false;
        private bool escaped = false;
        private List<byte> line = new List<byte>();
        private List<byte> values = new List<byte>();
        private ushort bodyChecksum = 0;

        /// <summary>
        /// Opens the port; Run then answers on it until Stop.
        /// </summary>
        public ModuleStandIn(string portName, TextWriter log)
        {
            this.log = log;
            this.Pictures = new List<byte[]>();
            this.MovingText = string.Empty;
            this.Mode = ModuleMode.Normal;
            this.Firmware = new List<byte>();
            this.port = new SerialPort(portName, 38400, Parity.None, 8, StopBits.One);
            this.port.ReadTimeout = 100;
            this.port.Open();
        }

        /// <summary>
        /// The stored pictures in order, each as its 9 display bytes.
        /// </summary>
        public List<byte[]> Pictures { get; private set; }

        public string MovingText { get; private set; }

        public byte TextSpeed { get; private set; }

        public ModuleMode Mode { get; private set; }

        /// <summary>
        /// The firmware bytes received in the bootloader since the last !.
        /// </summary>
        public List<byte> Firmware { get; private set; }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Aufruf: ModuleStandIn <Port>, z. B. /tmp/mmm8x8-module");
                return;
            }
            Console.WriteLine("Stand-in für das Mini Matrix Modul 8x8 (kein echtes Gerät) an " + args[0] + ", beenden mit Strg+C");
            new ModuleStandIn(args[0], Console.Out).Run();
        }

        /// <summary>
        /// Answers the commands that come in until Stop, then closes the port.
        /// </summary>
        public void Run()
        {
            while (!this.stopped)
            {
                int received;
                try
                {
                    received = this.port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                this.Receive((byte)received);
            }
            this.port.Close();
        }

        public void Stop()
        {
            this.stopped = true;
        }

        /// <summary>
        /// Takes one byte off the line: an STX starts a frame, ESC marks the next byte as escaped,
        /// and the frame is handled once its checksum is in.
        /// </summary>
        private void Receive(byte received)
        {
            if (received == STX)
            {
                this.inFrame = true;
                this.escaped = false;
                this.line.Clear();
                this.values.Clear();
            }
            if (!this.inFrame)
            {
                return;
            }
            this.line.Add(received);
            if (received == STX)
            {
                return;
            }
            if (received == ESC)
            {
                this.escaped = true;
                return;
            }
            this.values.Add(this.escaped ? (byte)(received & 0x7F) : received);
            this.escaped = false;

            if (this.values.Count < 2)
            {
                return;
            }
            int length = this.values[0] << 8 | this.values[1];
            if (this.values.Count == 2 + length)
            {
                this.bodyChecksum = Crc16(this.line);
            }
            else if (this.values.Count == 4 + length)
            {
                this.inFrame = false;
                byte[] answer = null;
                if (this.bodyChecksum != (this.values[2 + length] << 8 | this.values[3 + length]))
                {
                    this.log.WriteLine("Prüfsumme falsch: NAK");
                }
                else if (length == 0)
                {
                    this.log.WriteLine("Rahmen ohne Befehl: NAK");
                }
                else
                {
                    answer = this.Execute((char)this.values[2], this.values.GetRange(3, length - 1).ToArray());
                }
                this.SendAnswer(answer);
            }
        }

        /// <summary>
        /// Carries out one command. Returns the answer data after the ACK, or null for NAK.
        /// </summary>
        private byte[] Execute(char command, byte[] data)
        {
            if (this.Mode == ModuleMode.Bootloader)
            {
                if (command != 'W' || data.Length > 64)
                {
                    return this.Refuse(command, "im Bootloader nur W mit höchstens 64 Bytes");
                }
                if (data.Length == 0)
                {
                    this.Mode = ModuleMode.Normal;
                    this.log.WriteLine("W: Firmware mit " + this.Firmware.Count + " Bytes übernommen, Bootloader verlassen");
                }
                else
                {
                    this.Firmware.AddRange(data);
                    this.log.WriteLine("W: " + data.Length + " Bytes Firmware, bisher " + this.Firmware.Count);
                }
                return new byte[0];
            }

            int expectedLength = -1;
            if ("ABCX!v".IndexOf(command) >= 0)
            {
                expectedLength = 0;
            }
            else if ("DGI".IndexOf(command) >= 0)
            {
                expectedLength = 9;
            }
            else if (command == 'F')
            {
                expectedLength = 1;
            }
            else if (command != 'E' && command != 'J')
            {
                return this.Refuse(command, "unbekannter Befehl");
            }
            if (expectedLength >= 0 && data.Length != expectedLength)
            {
                return this.Refuse(command, data.Length + " statt " + expectedLength + " Datenbytes");
            }

            switch (command)
            {
                case 'A':
                    this.Mode = ModuleMode.Normal;
                    this.log.WriteLine("A: Normalmodus, " + this.Pictures.Count + " Bilder");
                    break;
                case 'B':
                    this.Mode = ModuleMode.PicturePreview;
                    this.log.WriteLine("B: Bildvorschau");
                    break;
                case 'C':
                    this.Mode = ModuleMode.TextPreview;
                    this.log.WriteLine("C: Textvorschau");
                    break;
                case 'D':
                    this.LogPicture("D: Vorschaubild", data);
                    break;
                case 'E':
                    this.log.WriteLine("E: Vorschautext \"" + Encoding.ASCII.GetString(data) + "\"");
                    break;
                case 'F':
                    this.TextSpeed = data[0];
                    this.log.WriteLine("F: Textgeschwindigkeit " + this.TextSpeed);
                    break;
                case 'G':
                    this.Pictures.Clear();
                    this.Pictures.Add(data);
                    this.LogPicture("G: erstes Bild", data);
                    break;
                case 'I':
                    this.Pictures.Add(data);
                    this.LogPicture("I: Bild " + this.Pictures.Count, data);
                    break;
                case 'J':
                    this.MovingText = Encoding.ASCII.GetString(data);
                    this.log.WriteLine("J: Lauftext \"" + this.MovingText + "\"");
                    break;
                case 'X':
                    this.Pictures.Clear();
                    this.MovingText = string.Empty;
                    this.log.WriteLine("X: Werksreset, Bilder und Lauftext gelöscht");
                    break;
                case '!':
                    this.Mode = ModuleMode.Bootloader;
                    this.Firmware.Clear();
                    this.log.WriteLine("!: Bootloader gestartet");
                    break;
                case 'v':
                    this.log.WriteLine("v: Firmwareversion " + VersionMajor + "." + VersionMinor + "." + VersionBuild);
                    return new byte[] { (byte)(VersionMajor >> 8), (byte)(VersionMajor & 0xFF), (byte)(VersionMinor >> 8),
                                        (byte)(VersionMinor & 0xFF), (byte)(VersionBuild >> 8), (byte)(VersionBuild & 0xFF) };
            }
            return new byte[0];
        }

        private byte[] Refuse(char command, string reason)
        {
            this.log.WriteLine(command + ": abgelehnt (" + reason + "): NAK");
            return null;
        }

        /// <summary>
        /// Prints a picture as its 8 rows, top row first, # for an LED that is on.
        /// </summary>
        private void LogPicture(string title, byte[] data)
        {
            StringBuilder text = new StringBuilder(title + ", " + data[8] / 10 + "," + data[8] % 10 + " s");
            for (int row = 0; row < 8; row++)
            {
                text.Append(Environment.NewLine + "  ");
                for (int column = 0; column < 8; column++)
                {
                    text.Append((data[column] >> row & 1) == 1 ? '#' : '.');
                }
            }
            this.log.WriteLine(text.ToString());
        }

        /// <summary>
        /// Sends ACK and the answer data, or NAK when answer is null, as an escaped frame.
        /// </summary>
        private void SendAnswer(byte[] answer)
        {
            List<byte> body = new List<byte>();
            body.Add(answer == null ? NAK : ACK);
            if (answer != null)
            {
                body.AddRange(answer);
            }
            List<byte> frame = new List<byte>();
            frame.Add(STX);
            foreach (byte value in new byte[] { (byte)(body.Count >> 8), (byte)body.Count })
            {
                AppendEscaped(frame, value);
            }
            foreach (byte value in body)
            {
                AppendEscaped(frame, value);
            }
            ushort checksum = Crc16(frame);
            AppendEscaped(frame, (byte)(checksum >> 8));
            AppendEscaped(frame, (byte)checksum);
            this.port.Write(frame.ToArray(), 0, frame.Count);
        }

        private static void AppendEscaped(List<byte> frame, byte value)
        {
            if (value == STX || value == ESC)
            {
                frame.Add(ESC);
                value |= 0x80;
            }
            frame.Add(value);
        }

        /// <summary>
        /// CRC-16, polynomial 0x8005, start 0xFFFF, most significant bit first, no final XOR.
        /// </summary>
        private static ushort Crc16(List<byte> bytes)
        {
            int crc = 0xFFFF;
            foreach (byte value in bytes)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    bool top = ((crc >> 15) ^ (value >> bit) & 1) == 1;
                    crc = (crc << 1) & 0xFFFF;
                    if (top)
                    {
                        crc ^= 0x8005;
                    }
                }
            }
            return (ushort)crc;
        }
    }
}
