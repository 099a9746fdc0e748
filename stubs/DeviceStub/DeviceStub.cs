// Stand-in for the network instrument, which is a device and is not rebuilt here: it listens on
// 127.0.0.1, answers each command it receives with the same bytes, and Stop() drops its links.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Daldelor.Communication.Stubs
{
    public class DeviceStub
    {
        private readonly TcpListener listener;
        private readonly List<Socket> links = new List<Socket>();

        // Port 0 takes a free port; Port then tells which.
        public DeviceStub(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Socket link = listener.AcceptSocket();
                    lock (links) links.Add(link);
                    new Thread(() => Echo(link)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private static void Echo(Socket link)
        {
            byte[] buffer = new byte[40960];
            try
            {
                int n;
                while ((n = link.Receive(buffer)) > 0) link.Send(buffer, n, SocketFlags.None);
            }
            catch (Exception)
            {
                // The link was dropped.
            }
            link.Close();
        }

        public void Stop()
        {
            listener.Stop();
            lock (links) foreach (Socket link in links) link.Close();
        }

        public static void Main(string[] args)
        {
            DeviceStub device = new DeviceStub(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("Device stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
