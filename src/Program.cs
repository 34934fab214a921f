/*
 * Opens the named serial port at 19200 baud (0x4b00) with 8 data bits, no parity and one stop bit.
 * It loads the packet file and sends each packet with an acknowledgement check, printing Ack or
 * Error for each. Packets go out in reverse of their file order. With a wrong argument count it
 * prints usage and the port names instead.
 */
namespace IRcmd
{
    using System;
    using System.IO.Ports;

    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                string[] portNames = SerialPort.GetPortNames();
                Console.WriteLine("Usage: ircmd [port] [irpacket-file]");
                Console.WriteLine("Follow ports are available on your system:");
                foreach (string str in portNames)
                {
                    Console.WriteLine(str);
                }
            }
            else
            {
                try
                {
                    using SerialPort port = new SerialPort(args[0], 0x4b00, Parity.None, 8, StopBits.One);
                    port.Open();
                    IRPacket[] ps = IRPacket.load(args[1]);
                    Array.Reverse(ps);
                    IRShield shield = new IRShield(port);
                    foreach (IRPacket packet in ps)
                    {
                        Console.WriteLine("\r\n" + packet.ToString());
                        if (shield.send(packet, true) < 0)
                        {
                            Console.WriteLine("=>Error");
                        }
                        else
                        {
                            Console.WriteLine("=>Ack");
                        }
                    }
                    port.Close();
                }
                catch (Exception exception)
                {
                    // Every exception in the block, including one from reading the packet file, is
                    // reported under this port message.
                    Console.Error.Write("Cannot open the port " + args[0] + exception.ToString());
                }
            }
        }
    }
}
