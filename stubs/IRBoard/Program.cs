// Stand-in for the IR transmitter board, which is a device and is not rebuilt here. It reads the
// board's serial byte stream on standard input and answers on standard output; stubs/irboard.sh
// puts it behind a pseudo-terminal with socat, so that ircmd's real SerialPort code talks to it.
namespace IRBoard
{
    using System;
    using System.IO;

    /// <summary>
    /// Reads each frame as IRShield.send writes it: the 0xff start byte, 12 bytes of timings and
    /// bit count, the data bytes and the checksum byte. Echoes the byte sum, modulo 256, of the
    /// 12 bytes and the data that it read, and logs one line per frame to standard error.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b != 0xff)
                {
                    continue;
                }
                byte[] head = read(input, 12);
                if (head == null)
                {
                    return;
                }
                int len = (head[10] * 0x100) + head[11];
                byte[] data = read(input, ((len - 1) / 8) + 1);
                int sent = input.ReadByte();
                if ((data == null) || (sent < 0))
                {
                    return;
                }
                byte sum = 0;
                foreach (byte x in head)
                {
                    sum = (byte) (sum + x);
                }
                foreach (byte x in data)
                {
                    sum = (byte) (sum + x);
                }
                output.WriteByte(sum);
                output.Flush();
                Console.Error.WriteLine("IRBoard: frame of " + len + " bits, checksum " + sum.ToString("X2") + ", sent " + sent.ToString("X2"));
            }
        }

        /// <summary>
        /// Reads exactly n bytes, or returns null when the input ends first.
        /// </summary>
        private static byte[] read(Stream input, int n)
        {
            byte[] buffer = new byte[n];
            return (input.ReadAtLeast(buffer, n, false) == n) ? buffer : null;
        }
    }
}
