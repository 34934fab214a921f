// Program.Main writes to the shared console, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IRcmd.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Two pseudo-terminals joined by socat: the program's side opens a, the test plays the board
    /// on b.
    /// </summary>
    internal sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// Path of the symlink that socat makes to the program's pseudo-terminal; b is the board's
        /// end.
        /// </summary>
        public readonly string a;
        public readonly string b;
        private readonly string dir;
        private readonly Process socat;

        public PtyPair()
        {
            // Each pair gets its own temporary directory, so the link paths are new every time,
            // and Dispose deletes the directory along with the links.
            this.dir = Directory.CreateTempSubdirectory("ircmd-").FullName;
            this.a = Path.Combine(this.dir, "a");
            this.b = Path.Combine(this.dir, "b");
            // rawer puts both pseudo-terminals in raw mode without echo, so bytes such as 0xff and
            // 0x00 pass between the two ends unchanged.
            this.socat = Process.Start("socat", "pty,rawer,link=" + this.a + " pty,rawer,link=" + this.b);
            // socat creates the links asynchronously, and opening a link before it exists would
            // fail.
            IRcmdTests.wait_for(() => File.Exists(this.a) && File.Exists(this.b));
        }

        public static SerialPort open(string link)
        {
            // The arguments are the baud rate, no parity, 8 data bits and one stop bit.
            SerialPort port = new SerialPort(link, 0x4b00, Parity.None, 8, StopBits.One);
            port.Open();
            return port;
        }

        public void Dispose()
        {
            // Killing socat closes both pseudo-terminals; the tests' nested using blocks dispose
            // the ports before the pair.
            this.socat.Kill();
            this.socat.WaitForExit();
            Directory.Delete(this.dir, true);
        }
    }

    public class IRcmdTests
    {
        internal static void wait_for(Func<bool> done)
        {
            // Polls every 5 ms and throws TimeoutException once i passes 1000 with done still
            // false, which is roughly five seconds. done is called again each round, and the board
            // task relies on that to capture the packet it receives.
            for (int i = 0; !done(); i++)
            {
                if (i > 1000)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Builds a packet with fixed timings and a bit count of len; the callers pass the data
        /// bytes those bits need, four for 32 and two for 12.
        /// </summary>
        private static IRPacket packet(int len, params byte[] data)
        {
            IRPacket p = new IRPacket();
            p.header_h = 900;
            p.header_l = 450;
            p.data1_h = p.data0_h = p.data0_l = p.trailer_h = 56;
            p.data1_l = 169;
            p.trailer_l = 0xff;
            p.alloc_data(len);
            data.CopyTo(p.data, 0);
            return p;
        }

        /// <summary>
        /// Runs Program.Main as the program runs and returns its standard output and error.
        /// </summary>
        private static string[] run(params string[] args)
        {
            // The real writers are kept so that the finally block restores them even when Main
            // throws.
            TextWriter stdout = Console.Out;
            TextWriter stderr = Console.Error;
            StringWriter output = new StringWriter();
            StringWriter error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // Calls the entry point by reflection, with args as its single parameter, so Main
                // gets the arguments as it would from a command line.
                typeof(IRShield).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            return new string[] { output.ToString(), error.ToString() };
        }

        [Fact]
        public void Usage()
        {
            Assert.StartsWith("Usage: ircmd [port] [irpacket-file]\n", run()[0]);
        }

        [Fact]
        public async Task SendFileAcksTheRightEchoInReverseOrder()
        {
            IRPacket p1 = packet(32, 0x00, 0xff, 0x45, 0xba);
            IRPacket p2 = packet(12, 0x61, 0xd0);
            string file = Path.GetTempFileName();
            IRPacket.save(file, new IRPacket[] { p1, p2 });
            using (PtyPair pair = new PtyPair())
            using (SerialPort port = PtyPair.open(pair.b))
            {
                // The board echoes the first frame's checksum and a wrong byte for the second.
                Task<List<IRPacket>> board = Task.Run(() =>
                {
                    IRShield shield = new IRShield(port);
                    List<IRPacket> got = new List<IRPacket>();
                    while (got.Count < 2)
                    {
                        IRPacket p = null;
                        wait_for(() => (p = shield.receive()) != null);
                        got.Add(p);
                        // Echoes the checksum plus Count - 1. That adds 0 for the first frame,
                        // which the program reports as Ack, and 1 for the second, which it reports
                        // as Error.
                        port.Write(new byte[] { (byte) (p.checksum() + got.Count - 1) }, 0, 1);
                    }
                    return got;
                });
                // Main blocks here while the board task answers; the program sends p2 first, so p2
                // gets the correct echo.
                string[] result = run(pair.a, file);
                Assert.Equal("\r\n" + p2 + "\n=>Ack\n\r\n" + p1 + "\n=>Error\n", result[0]);
                // The five-second bound makes a board that never gets two frames fail the test
                // instead of hanging it.
                List<IRPacket> got = await board.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal(new string[] { p2.ToString(), p1.ToString() }, got.ConvertAll(p => p.ToString()));
            }
            File.Delete(file);
        }

        [Fact]
        public void SendErrorsReportAndSendNothing()
        {
            // GetTempFileName creates an empty file, and the second name does not exist; both must
            // give the same error and put no byte on the wire.
            string empty = Path.GetTempFileName();
            foreach (string file in new string[] { empty, empty + ".missing" })
            {
                using (PtyPair pair = new PtyPair())
                using (SerialPort port = PtyPair.open(pair.b))
                {
                    string[] result = run(pair.a, file);
                    Assert.Equal("", result[0]);
                    Assert.StartsWith("Cannot open the port " + pair.a, result[1]);
                    // Gives any stray write time to cross socat before the board's input is
                    // checked.
                    Thread.Sleep(200);
                    Assert.Equal(0, port.BytesToRead);
                }
            }
            File.Delete(empty);
        }

        [Fact]
        public void ReceiveReadsWhatSendWrites()
        {
            IRPacket p = packet(12, 0x61, 0xd0);
            using (PtyPair pair = new PtyPair())
            using (SerialPort a = PtyPair.open(pair.a))
            using (SerialPort b = PtyPair.open(pair.b))
            {
                IRShield sender = new IRShield(a);
                // receive returns null when nothing has arrived.
                Assert.Null(new IRShield(b).receive());
                Assert.Equal(12, sender.send(p));
                wait_for(() => b.BytesToRead > 0);
                Assert.Equal(p.ToString(), new IRShield(b).receive().ToString());

                // The frame as it goes on the wire, spoilt in one place at a time below.
                sender.send(p);
                // The frame is the 0xff start byte, twelve timing and bit-count bytes, p.bytes()
                // data bytes and one checksum byte.
                byte[] frame = new byte[13 + p.bytes() + 1];
                wait_for(() => b.BytesToRead >= frame.Length);
                b.Read(frame, 0, frame.Length);
                // The checksum is the byte sum, modulo 256, of everything between the start byte
                // and the checksum.
                Assert.Equal(frame[frame.Length - 1], (byte) frame.Skip(1).Take(frame.Length - 2).Sum(x => x));
                // change holds index and value pairs to overwrite in a copy of the frame.
                // Discarding the input first keeps leftovers from an earlier case out of the way.
                Func<int[], IRPacket> deliver = (change) =>
                {
                    byte[] bytes = (byte[]) frame.Clone();
                    for (int i = 0; i < change.Length; i += 2)
                    {
                        bytes[change[i]] = (byte) change[i + 1];
                    }
                    b.DiscardInBuffer();
                    a.Write(bytes, 0, bytes.Length);
                    wait_for(() => b.BytesToRead >= bytes.Length);
                    return new IRShield(b).receive();
                };
                // Without the start byte, receive finds no frame and returns null.
                Assert.Null(deliver(new int[] { 0, 0x00 }));
                Assert.Equal("checksum error", Assert.Throws<Exception>(() => deliver(new int[] { frame.Length - 1, frame[frame.Length - 1] ^ 1 })).Message);
                // Frame byte 10 is a timing byte just before the bit count.
                Assert.Equal("palse length error", Assert.Throws<Exception>(() => deliver(new int[] { 10, 0xfe })).Message);
                // Bytes 11 and 12 are the bit count, high byte first: 0x01 and 0x91 make 401 bits,
                // while only two data bytes follow.
                Assert.Equal("out of length", Assert.Throws<Exception>(() => deliver(new int[] { 11, 0x01, 12, 0x91 })).Message);

                // A board that does not answer fails the send; an empty packet sends nothing.
                Assert.Equal(-1, sender.send(p, true));
                // Drops the frame that the failed send wrote, so the check below sees only what
                // the empty packet sends.
                b.DiscardInBuffer();
                Assert.Equal(0, sender.send(new IRPacket()));
                Thread.Sleep(200);
                Assert.Equal(0, b.BytesToRead);
            }
        }

        [Fact]
        public void PacketFileRoundTripsAndRejectsBadInput()
        {
            IRPacket p1 = packet(32, 0x00, 0xff, 0x45, 0xba);
            IRPacket p2 = packet(12, 0x61, 0xd0);
            string file = Path.GetTempFileName();
            // The empty temp file loads as null, not as an empty array.
            Assert.Null(IRPacket.load(file));

            IRPacket.save(file, new IRPacket[] { p1, p2 });
            Assert.Equal(new string[] { p1.ToString(), p2.ToString() }, Array.ConvertAll(IRPacket.load(file), p => p.ToString()));

            // load skips a block whose first line differs from the header used below, so the count
            // stays at two.
            File.AppendAllText(file, "IPPACKET001\nHH:900 \n");
            Assert.Equal(2, IRPacket.load(file).Length);

            // A header with no packet fields after it raises an exception instead of loading as
            // empty.
            File.WriteAllText(file, "IRPACKET001\n");
            Assert.Equal("Invalid format", Assert.Throws<Exception>(() => IRPacket.load(file)).Message);
            File.Delete(file);
        }
    }
}
