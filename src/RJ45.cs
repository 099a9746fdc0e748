/*
 * A TCP client for one device at an IPv4 address and port, built on the connection flag, events
 * and watcher of CommunicationDeviceClass. SetDevice stores the address and port, and drops an
 * open connection first. TestConnect makes a new socket, hands it to the base class, starts the
 * watcher thread and then connects; it returns whether that worked. SendCommand writes only while
 * the flag is set, and GetReceive waits briefly for data and returns what one read gives, or null.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Daldelor.Communication
{
    public class RJ45 : CommunicationDeviceClass
    {
        private Socket clientSocket;
        protected string newIP;         //_IP位址
        protected int serverPort;      //_Port值
        /// <summary>
        /// Holds the watcher thread of the latest TestConnect. Each call stops it and starts a new
        /// one.
        /// </summary>
        private Thread thrd = null;

        public RJ45(string IP, string Port)
        {

            SetDevice(IP, Port);

        }

        public override void SetDevice(string IP, string Port)
        {
            //_設定位址與Port值

            if (IsConnect) DisConnect();

            newIP = IP;
            // A Port that is not a number makes Convert.ToInt32 throw a FormatException out of
            // SetDevice and the constructor.
            serverPort = Convert.ToInt32(Port);



        }

        public override bool TestConnect()
        {
            try
            {
                if (thrd != null) thrd.Abort();
                thrd = null;
            }
            catch (Exception ex)
            {
                thrd = null;
            }

            try
            {
                if (clientSocket != null) clientSocket.Close();
            }
            catch (Exception ex)
            {
            }

            //_描_Socket狀態
            try
            {
                if (clientSocket != null && clientSocket.Connected)
                {
                    clientSocket.Close();
                    clientSocket = null;
                }
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                //_創建Socket

                IPAddress ipAddress = IPAddress.Parse(newIP);
                //_運行緩慢的函式

                IPEndPoint remoteEP = new IPEndPoint(ipAddress, serverPort);

                // Clearing the flag first raises DisConnectEvent for a previous connection. It
                // also keeps the new watcher from acting until Connect has succeeded.
                SetM_IsConnect(false);

                // Giving the base class the new socket ends any older watcher loop, since the
                // socket it captured no longer matches m_Socket.
                SetSocket(ref clientSocket);

                thrd = new Thread(CheckSocket);
                thrd.IsBackground = true;
                thrd.Start();

                // Connect blocks. A SocketException from it goes to the catch below, which returns
                // false.
                clientSocket.Connect(remoteEP);
                //_運行緩慢的函式

                SetM_IsConnect(true);

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                return true;
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.ToString());
                SetM_IsConnect(false);

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                // Closing the socket makes the watcher's Poll throw, and that ends the watcher
                // thread.
                clientSocket.Close();
                return false;
            }
        }

        #region "_寫入Command"
        public override void SendCommand(byte[] Command)
        {
            if (IsConnect)
            {
                try
                {
                    // A socket that is no longer connected is reopened once before sending, and
                    // nothing is sent when that fails; a failure during send closes it and clears the flag.
                    if (!clientSocket.Connected && !TestConnect()) return;

                    clientSocket.Send(Command, SocketFlags.None);
                }
                catch (SocketException e1)
                {
                    Console.WriteLine("Error: DevClassTCP _ SendCommand");
                    clientSocket.Close();
                    SetM_IsConnect(false);
                }
            }
            else
            {
            }
        }
        #endregion

        #region "_讀取Receive"
        public override byte[] GetReceive()
        {
            // One Receive reads at most 40960 bytes. The array is then cut to the count read, so
            // 20 bytes give a 20-byte array.
            Byte[] receiveBytes = new Byte[40960];
            int bytes;
            EndPoint ep;


            try
            {
                // Reading LocalEndPoint throws when clientSocket is null or closed, so null is
                // returned in those cases.
                ep = clientSocket.LocalEndPoint;
            }
            catch (Exception ex)
            {
                return null;
            }


            if (!clientSocket.Connected) SetM_IsConnect(false);

            try
            {
                int counter = 0;

                if (clientSocket == null) return null;

                // Waits in 100 ms steps for at least 14 bytes. After 10 tries (about one second)
                // it gives up and the flag is cleared, even if some bytes are waiting.
                while (clientSocket.Available < 14)
                {
                    //_Error
                    if (clientSocket == null)
                    {
                        break;
                    }

                    counter++;

                    Thread.Sleep(100);

                    if (counter == 10)
                    {
                        break;
                    }
                }

                if (counter == 10) SetM_IsConnect(false);


                // Any pending bytes are read, even fewer than 14. For example, 5 bytes still come
                // back after a timeout.
                if (clientSocket.Available > 0)
                {
                    bytes = clientSocket.Receive(receiveBytes);

                    Array.Resize<byte>(ref receiveBytes, bytes);

                    return receiveBytes;

                }
                else
                {

                    Console.WriteLine("DevClassTCP _ GetReceive => No Data");

                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: DevClassTCP _ GetReceive");

                return null;
            }
        }
        #endregion

        #region "_設定Socket連接中斷"
        public override void DisConnect()
        {
            try
            {
                if (clientSocket != null) clientSocket.Close();

            }
            catch (Exception ex)
            {
            }

            if (clientSocket != null) if (clientSocket.Connected) clientSocket.Close();

            // Every DisConnect blocks for 1.5 seconds before the flag is cleared. SetDevice on a
            // connected device waits this long too. DisConnectEvent fires only if the flag was
            // set.
            Thread.Sleep(1500);
            SetM_IsConnect(false);



            GC.Collect();

            GC.WaitForPendingFinalizers();

            GC.Collect();

        }
        #endregion
    }
}
