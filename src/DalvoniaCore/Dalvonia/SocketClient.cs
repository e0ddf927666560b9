using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dalvonia
{
    // The engine's end of the UI socket: connects to the UI's port on this machine and reads ASCII messages each ended
    // by '$' (as the tester server's handleClinet does), raising each; sends its own messages the same way.
    class SocketClient
    {
        public delegate void ServerMessageRecievedDelegate(string sMessage);
        public delegate void ServerDisconectedDelegate();
        public event ServerMessageRecievedDelegate ServerMessageRecievedEvent;
        public event ServerDisconectedDelegate ServerDisconectedEvent;

        private TcpClient clientSocket = new TcpClient();

        public void vConnect(int nPort)
        {
            try
            {
                clientSocket.Connect(IPAddress.Loopback, nPort);
            }
            catch (SocketException)
            {
                ServerDisconectedEvent();
                return;
            }
            new Thread(vReadMessages) { IsBackground = true }.Start();
        }

        private void vReadMessages()
        {
            byte[] bytesFrom = new byte[10025];
            string sData = "";
            try
            {
                NetworkStream networkStream = clientSocket.GetStream();
                int bytesRead;
                while ((bytesRead = networkStream.Read(bytesFrom, 0, bytesFrom.Length)) > 0)
                {
                    sData += Encoding.ASCII.GetString(bytesFrom, 0, bytesRead);
                    for (int nEnd = sData.IndexOf('$'); nEnd >= 0; nEnd = sData.IndexOf('$'))
                    {
                        ServerMessageRecievedEvent(sData.Substring(0, nEnd));
                        sData = sData.Substring(nEnd + 1);
                    }
                }
            }
            catch (IOException)
            {
            }
            ServerDisconectedEvent();
        }

        public void vSendMessage(string sMessage)
        {
            byte[] data = Encoding.ASCII.GetBytes(sMessage + "$");
            try
            {
                lock (clientSocket)
                {
                    clientSocket.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
            }
        }
    }
}
