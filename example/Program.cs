/*
 * Runs one command-line exchange through RJ45: args[0] is the host, args[1] the port and args[2]
 * the ASCII command text. The process returns 1 if TestConnect fails, and 0 once the link is
 * closed.
 */
using System;
using System.Text;

namespace Daldelor.Communication.Example
{
    // Connects to the device at IP and port, sends it one command text and prints its reply.
    public class Program
    {
        public static int Main(string[] args)
        {
            RJ45 device = new RJ45(args[0], args[1]);
            device.ConnectEvent += () => Console.WriteLine("Connected to " + args[0] + ":" + args[1]);
            device.DisConnectEvent += () => Console.WriteLine("Disconnected");

            if (!device.TestConnect())
            {
                Console.WriteLine("Connecting to " + args[0] + ":" + args[1] + " failed");
                return 1;
            }

            device.SendCommand(Encoding.ASCII.GetBytes(args[2]));
            byte[] reply = device.GetReceive();
            // GetReceive can return null, which is printed as no reply instead of being decoded.
            Console.WriteLine(reply == null ? "No reply" : "Reply: " + Encoding.ASCII.GetString(reply));

            device.DisConnect();
            return 0;
        }
    }
}
