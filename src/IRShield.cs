/*
 * Sends and receives IRPacket contents as binary frames over a serial port. A frame is a 0xff
 * start byte, each header value as two big-endian bytes, six one-byte timing fields, a two-byte
 * big-endian bit length, the packed data and IRPacket's checksum. Incoming bytes are pulled from
 * the port into a shared queue. read_byte consumes that queue one byte at a time for both receive
 * and send's acknowledgement check.
 */
namespace IRcmd
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;

    public class IRShield
    {
        /// <summary>
        /// Holds bytes already taken from the port but not yet consumed; send clears it before
        /// writing so only the reply can count as the ack.
        /// </summary>
        private Queue<byte> fifo = new Queue<byte>();
        public IRPacket pkt;
        protected SerialPort port;

        public IRShield(SerialPort p)
        {
            this.port = p;
            this.pkt = new IRPacket();
        }

        /// <summary>
        /// Any zero field fails the frame, and the last byte must be exactly 0xff.
        /// </summary>
        private bool recieve_length(IRPacket p)
        {
            p.header_h = (this.read_byte() * 0x100) + this.read_byte();
            if (p.header_h == 0)
            {
                return false;
            }
            p.header_l = (this.read_byte() * 0x100) + this.read_byte();
            if (p.header_l == 0)
            {
                return false;
            }
            p.data1_h = this.read_byte();
            if (p.data1_h == 0)
            {
                return false;
            }
            p.data1_l = this.read_byte();
            if (p.data1_l == 0)
            {
                return false;
            }
            p.data0_h = this.read_byte();
            if (p.data0_h == 0)
            {
                return false;
            }
            p.data0_l = this.read_byte();
            if (p.data0_l == 0)
            {
                return false;
            }
            p.trailer_h = this.read_byte();
            if (p.trailer_h == 0)
            {
                return false;
            }
            p.trailer_l = this.read_byte();
            return (p.trailer_l == 0xff);
        }

        private int read_data()
        {
            if (this.port.BytesToRead == 0)
            {
                return 0;
            }
            byte[] buffer = new byte[this.port.BytesToRead];
            this.port.Read(buffer, 0, buffer.Length);
            foreach (byte b in buffer)
            {
                this.fifo.Enqueue(b);
            }
            return buffer.Length;
        }

        /// <summary>
        /// Polls in 1 ms sleeps and compares the number of empty polls with ReadTimeout, so
        /// ReadTimeout acts as a rough millisecond limit: 500 allows 501 sleeps before throwing.
        /// </summary>
        private byte read_byte()
        {
            for (int i = 0; (this.fifo.Count == 0) && (this.read_data() == 0); i++)
            {
                if (i > this.port.ReadTimeout)
                {
                    throw new Exception("serial read timeout");
                }
                Thread.Sleep(1);
            }
            return this.fifo.Dequeue();
        }

        public IRPacket receive()
        {
            return this.receive(500);
        }

        public IRPacket receive(int timuout)
        {
            this.port.ReadTimeout = timuout;
            // Returns null at once when nothing is waiting, so timuout only matters once a frame
            // has begun arriving.
            if ((this.port.BytesToRead == 0) && (this.fifo.Count == 0))
            {
                return null;
            }
            byte start = this.read_byte();
            if (start != 0xff)
            {
                return null;
            }
            IRPacket p = new IRPacket();
            if (!this.recieve_length(p))
            {
                throw new Exception("palse length error");
            }
            p.len = (this.read_byte() * 0x100) + this.read_byte();
            // Lengths outside 1 to 400 bits are rejected, capping the data at 50 bytes.
            if ((p.len > 400) || (p.len <= 0))
            {
                throw new Exception("out of length");
            }
            p.data = new byte[p.bytes()];
            for (int i = 0; i < p.bytes(); i++)
            {
                p.data[i] = this.read_byte();
            }
            byte sum = this.read_byte();
            if (sum != p.checksum())
            {
                throw new Exception("checksum error");
            }
            return p;
        }

        public int send(IRPacket p)
        {
            return this.send(p, false);
        }

        public int send(IRPacket p, bool chk_ack)
        {
            // 0x3e8 is 1000, giving read_byte about one second to see the ack byte.
            this.port.ReadTimeout = 0x3e8;
            List<byte> list = new List<byte>();
            if ((p.len <= 0) || (p.data == null))
            {
                return 0;
            }
            list.Add(0xff);
            list.Add((byte) (p.header_h >> 8));
            list.Add((byte) (p.header_h & 0xff));
            list.Add((byte) (p.header_l >> 8));
            list.Add((byte) (p.header_l & 0xff));
            list.Add((byte) p.data1_h);
            list.Add((byte) p.data1_l);
            list.Add((byte) p.data0_h);
            list.Add((byte) p.data0_l);
            list.Add((byte) p.trailer_h);
            list.Add((byte) p.trailer_l);
            list.Add((byte) (p.len >> 8));
            list.Add((byte) (p.len & 0xff));
            for (int i = 0; i < p.bytes(); i++)
            {
                list.Add(p.data[i]);
            }
            byte sum = p.checksum();
            list.Add(sum);
            try
            {
                if (chk_ack)
                {
                    // Moving pending port bytes into the queue before clearing it discards stale
                    // input, so the byte read after the write is the reply, which must echo the
                    // checksum.
                    this.read_data();
                }
                this.fifo.Clear();
                this.port.Write(list.ToArray(), 0, list.Count);
                if (chk_ack && (this.read_byte() != sum))
                {
                    throw new Exception("Check sum does not match.");
                }
            }
            catch (Exception exception)
            {
                // Any failure, including an ack timeout or mismatch, is printed and becomes -1;
                // success returns the bit length, and a packet without data returns 0.
                Console.Error.WriteLine(exception.ToString());
                return -1;
            }
            return p.len;
        }
    }
}
