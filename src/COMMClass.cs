using System;
using System.Net.Sockets;
using System.Threading;

namespace Daldelor.Communication
{
    /// <summary>
    /// Callback signatures with no arguments, raised on link loss and connection.
    /// </summary>
    public delegate void DisConnectEvent();
    public delegate void ConnectEvent();

    /// <summary>
    /// Base of the communication devices: the connection flag, its two events and the link's watcher.
    /// </summary>
    public abstract class CommunicationDeviceClass
    {
        public event ConnectEvent ConnectEvent;
        public event DisConnectEvent DisConnectEvent;

        private bool m_IsConnect;
        private Socket m_Socket;
        private readonly object m_Lock = new object();

        public bool IsConnect { get { return m_IsConnect; } }

        public abstract void SetDevice(string IP, string Port);
        public abstract bool TestConnect();
        public abstract void SendCommand(byte[] Command);
        public abstract byte[] GetReceive();
        public abstract void DisConnect();

        // A change of the flag raises ConnectEvent when it turns true and DisConnectEvent when it turns false.
        protected void SetM_IsConnect(bool value)
        {
            lock (m_Lock)
            {
                if (m_IsConnect == value) return;
                m_IsConnect = value;
            }
            if (value) ConnectEvent?.Invoke();
            else DisConnectEvent?.Invoke();
        }

        protected void SetSocket(ref Socket socket)
        {
            m_Socket = socket;
        }

        // Watcher thread: while connected, a socket that reads as readable with nothing to read was closed by
        // the device, so the flag is cleared. It ends once its socket is lost, closed or replaced.
        protected void CheckSocket()
        {
            Socket socket = m_Socket;
            try
            {
                while (socket == m_Socket)
                {
                    if (!socket.Poll(100000, SelectMode.SelectRead)) continue;

                    if (IsConnect && socket.Available == 0 && socket == m_Socket)
                    {
                        SetM_IsConnect(false);
                        return;
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
                // The socket was closed.
            }
        }
    }
}
