/*
 * Holds one infrared pulse pattern as integer timing fields plus a bit-packed data array, and
 * moves it to and from a text file. Each packet takes eleven lines in that file: a marker line,
 * nine NAME:value lines and one line of hex bytes. save writes them through ToString, and load_one
 * reads them back in the same order. IRShield appends checksum to its serial frame and compares it
 * on receipt, so the byte order used there must stay in step with that frame.
 */
namespace IRcmd
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public class IRPacket
    {
        /// <summary>
        /// checksum and ToString index this array up to bytes(), so len and data must stay matched,
        /// as alloc_data keeps them.
        /// </summary>
        public byte[] data;
        public int data0_h;
        public int data0_l;
        public int data1_h;
        public int data1_l;
        public int header_h;
        public int header_l;
        public int len;
        public int trailer_h;
        public int trailer_l;

        public IRPacket()
        {
            this.header_h = this.header_l = this.data1_h = this.data1_l = this.data0_h = this.data0_l = this.trailer_h = this.trailer_l = this.len = 0;
            this.data = null;
        }

        public void alloc_data(int bits)
        {
            this.len = bits;
            this.data = new byte[this.bytes()];
        }

        /// <summary>
        /// Rounds the bit count up to whole bytes: len 12 gives (11/8)+1 = 2, and len 16 gives
        /// (15/8)+1 = 2. Integer division truncates toward zero, so len 0 gives (-1/8)+1 = 1.
        /// </summary>
        public int bytes()
        {
            return (((this.len - 1) / 8) + 1);
        }

        /// <summary>
        /// Sums the fields and data bytes modulo 256. The two header values are split into high and
        /// low bytes, as IRShield.send puts them on the wire. The other fields are added whole,
        /// which yields the same low byte as adding their truncated wire bytes.
        /// </summary>
        public byte checksum()
        {
            byte sum = (byte) ((this.header_h / 0x100) + (this.header_h & 0xff) + (this.header_l / 0x100) + (this.header_l & 0xff) + this.data1_h + this.data1_l + this.data0_h + this.data0_l + this.trailer_h + this.trailer_l);
            sum = (byte) (sum + ((byte) (this.len >> 8)));
            sum = (byte) (sum + ((byte) (this.len & 0xff)));
            for (int i = 0; i < this.bytes(); i++)
            {
                sum = (byte) (sum + this.data[i]);
            }
            return sum;
        }

        /// <summary>
        /// Returns null if the stream ends before all eleven lines are read, so a trailing partial
        /// packet is dropped. It closes the reader and throws if the first line is not the marker.
        /// </summary>
        private static IRPacket load_one(TextReader sr)
        {
            IRPacket packet = new IRPacket();
            // Splitting on both characters makes token 1 the value: "HH:123 " gives HH, 123 and an
            // empty token from the trailing space that ToString writes.
            char[] separator = new char[] { ':', ' ' };
            int line = 0;
            while (line < 11)
            {
                string str = sr.ReadLine();
                if (str == null)
                {
                    return null;
                }
                switch (line)
                {
                    case 0:
                        if (str != "IPPACKET001")
                        {
                            sr.Close();
                            throw new Exception("Invalid format");
                        }
                        break;

                    case 1:
                    {
                        packet.header_h = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 2:
                    {
                        packet.header_l = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 3:
                    {
                        packet.data1_h = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 4:
                    {
                        packet.data1_l = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 5:
                    {
                        packet.data0_h = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 6:
                    {
                        packet.data0_l = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 7:
                    {
                        packet.trailer_h = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 8:
                    {
                        packet.trailer_l = int.Parse(str.Split(separator)[1]);
                        break;
                    }
                    case 9:
                    {
                        packet.len = int.Parse(str.Split(separator)[1]);
                        packet.alloc_data(packet.len);
                        break;
                    }
                    case 10:
                    {
                        char[] space = new char[] { ' ' };
                        string[] tokens = str.Split(space);
                        // Only the first bytes() tokens are parsed, so the trailing empty token is
                        // ignored; fewer tokens than that makes the indexing throw.
                        for (int i = 0; i < packet.bytes(); i++)
                        {
                            packet.data[i] = byte.Parse(tokens[i], NumberStyles.HexNumber);
                        }
                        break;
                    }
                }
                line++;
            }
            return packet;
        }

        /// <summary>
        /// Returns the packets in file order, or null rather than an empty array when the file
        /// holds none.
        /// </summary>
        public static IRPacket[] load(string fname)
        {
            List<IRPacket> list = new List<IRPacket>();
            using StreamReader sr = new StreamReader(fname);
            IRPacket packet;
            while ((packet = load_one(sr)) != null)
            {
                list.Add(packet);
            }
            sr.Close();
            if (list.Count == 0)
            {
                return null;
            }
            return list.ToArray();
        }

        public void save(string fname)
        {
            using TextWriter w = new StreamWriter(fname);
            this.save(w);
            w.Close();
        }

        /// <summary>
        /// The last newline ends the hex line, which ToString leaves unterminated, so the next
        /// marker starts on its own line for load_one.
        /// </summary>
        public void save(TextWriter w)
        {
            w.Write("IPPACKET001\n");
            w.Write(this.ToString());
            w.Write("\n");
        }

        public static void save(string fname, IRPacket[] ps)
        {
            using TextWriter w = new StreamWriter(fname);
            foreach (IRPacket packet in ps)
            {
                packet.save(w);
            }
            w.Close();
        }

        public override string ToString()
        {
            string str = "";
            str = str + "HH:" + this.header_h + " \n";
            str = str + "HL:" + this.header_l + " \n";
            str = str + "D1H:" + this.data1_h + " \n";
            str = str + "D1L:" + this.data1_l + " \n";
            str = str + "D0H:" + this.data0_h + " \n";
            str = str + "D0L:" + this.data0_l + " \n";
            str = str + "TH:" + this.trailer_h + " \n";
            str = str + "TL:" + this.trailer_l + " \n";
            str = str + "LEN:" + this.len + " \n";
            for (int i = 0; i < this.bytes(); i++)
            {
                str = str + this.data[i].ToString("X2") + " ";
            }
            return str;
        }
    }
}
