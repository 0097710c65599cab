using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MMM8x8
{
    /// <summary>
    /// Talks to the module over an open serial port: sends one command frame and waits for the
    /// module's answer frame (STX, length, body, CRC-16, with STX and ESC escaped).
    /// </summary>
    public class ComPortDevice
    {
        private const byte STX = 0x02;
        private const byte ESC = 0x10;
        private const byte ACK = 0x06;

        private SerialPort port;

        public ComPortDevice(SerialPort port)
        {
            this.port = port;
        }

        /// <summary>
        /// Sends the command and looks for the answer up to tries times, 10 ms apart.
        /// </summary>
        public byte[] SendCommandToDevice(byte command, byte[] data, int tries)
        {
            return this.SendCommandToDevice(command, data, tries, 10);
        }

        /// <summary>
        /// Sends the command and looks for the answer up to tries times, interval ms apart.
        /// Returns the answer after the STX, unescaped and without the checksum: length (2 bytes),
        /// status, answer data. Returns an empty array when no whole answer came in time, when its
        /// checksum is wrong or when the module answered NAK. Errors of the port itself are thrown.
        /// One exchange at a time: a call from another thread, such as the picture transfer's
        /// worker, waits until the running one has its answer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] SendCommandToDevice(byte command, byte[] data, int tries, int interval)
        {
            this.port.DiscardInBuffer();

            List<byte> frame = new List<byte>();
            frame.Add(STX);
            int length = data.Length + 1;
            AddEscaped(frame, (byte)(length >> 8));
            AddEscaped(frame, (byte)length);
            AddEscaped(frame, command);
            foreach (byte b in data)
            {
                AddEscaped(frame, b);
            }
            ushort crc = Crc16(frame);
            AddEscaped(frame, (byte)(crc >> 8));
            AddEscaped(frame, (byte)crc);
            this.port.Write(frame.ToArray(), 0, frame.Count);

            List<byte> received = new List<byte>();
            for (int i = 0; i < tries; i++)
            {
                Thread.Sleep(interval);
                int count = this.port.BytesToRead;
                if (count > 0)
                {
                    byte[] buffer = new byte[count];
                    count = this.port.Read(buffer, 0, count);
                    for (int j = 0; j < count; j++)
                    {
                        received.Add(buffer[j]);
                    }
                }

                byte[] answer = DecodeAnswer(received);
                if (answer != null)
                {
                    return answer;
                }
            }
            return new byte[0];
        }

        private static void AddEscaped(List<byte> frame, byte value)
        {
            if (value == STX || value == ESC)
            {
                frame.Add(ESC);
                frame.Add((byte)(value | 0x80));
            }
            else
            {
                frame.Add(value);
            }
        }

        /// <summary>
        /// Returns null while the answer is not yet whole, an empty array for a bad checksum or a
        /// NAK, and otherwise the unescaped answer without STX and checksum.
        /// </summary>
        private static byte[] DecodeAnswer(List<byte> received)
        {
            int start = received.IndexOf(STX);
            if (start < 0)
            {
                return null;
            }

            List<byte> values = new List<byte>();
            int bodyEnd = -1;
            int pos = start + 1;
            while (pos < received.Count)
            {
                if (received[pos] == ESC)
                {
                    if (pos + 1 >= received.Count)
                    {
                        return null;
                    }
                    pos++;
                    values.Add((byte)(received[pos] & 0x7F));
                }
                else
                {
                    values.Add(received[pos]);
                }
                pos++;
                if (values.Count < 2)
                {
                    continue;
                }

                int length = values[0] << 8 | values[1];
                if (values.Count == 2 + length)
                {
                    // The checksum covers the line bytes from the STX to the last body byte.
                    bodyEnd = pos;
                }
                else if (values.Count == 4 + length)
                {
                    ushort crc = (ushort)(values[values.Count - 2] << 8 | values[values.Count - 1]);
                    if (crc != Crc16(received.GetRange(start, bodyEnd - start)) ||
                        values.Count < 5 || values[2] != ACK)
                    {
                        return new byte[0];
                    }
                    return values.GetRange(0, values.Count - 2).ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// CRC-16 with polynomial 0x8005, start value 0xFFFF, most significant bit first, no
        /// reflection and no final XOR.
        /// </summary>
        private static ushort Crc16(List<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x8005);
                    }
                    else
                    {
                        crc = (ushort)(crc << 1);
                    }
                }
            }
            return crc;
        }
    }
}
