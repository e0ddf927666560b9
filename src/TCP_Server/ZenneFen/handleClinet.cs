/*
 * Serves one connected TCP client on its own thread and prints each dollar-terminated ASCII
 * message it receives to the console. startClient stores the socket, the client's number and the
 * shared client table, then starts doChat. doChat keeps reading until the peer closes the
 * connection or an I/O error occurs.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Globalization;

namespace ZenneFen
{
    public class handleClinet
    {
        TcpClient clientSocket;
        string clNo;
        Hashtable clientsList;

        public void startClient(TcpClient inClientSocket, string clineNo, Hashtable cList)
        {
            this.clientSocket = inClientSocket;
            this.clNo = clineNo;
            this.clientsList = cList;
            Thread ctThread = new Thread(doChat);
            ctThread.Start();
        }
        private void doChat()
        {
            // An empty culture name gives the invariant culture, so number formatting on this
            // thread does not depend on machine settings.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            int requestCount = 0;
            byte[] bytesFrom = new byte[10025];
            string dataFromClient = null;
            string rCount = null;
            requestCount = 0;

            while ((true))
            {
                try
                {
                    requestCount = requestCount + 1;
                    NetworkStream networkStream = clientSocket.GetStream();
                    int bytesRead = networkStream.Read(bytesFrom, 0, bytesFrom.Length);
                    // A read of zero bytes means the peer has closed the connection, which ends
                    // the loop and the thread.
                    if (bytesRead == 0)
                        break;
                    // The whole buffer is decoded and cut at the first $. A message without $
                    // makes IndexOf return -1, so Substring throws ArgumentOutOfRangeException,
                    // and the general catch below logs it and keeps reading.
                    dataFromClient = System.Text.Encoding.ASCII.GetString(bytesFrom);
                    dataFromClient = dataFromClient.Substring(0, dataFromClient.IndexOf("$"));

                    Console.WriteLine("From client - " + clNo + " : " + dataFromClient);
                    rCount = Convert.ToString(requestCount);
                }
                catch (System.IO.IOException ex)
                {
                    // An IOException, such as a reset connection, ends the loop.
                    Console.WriteLine(ex.ToString());
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception is printed and the loop continues with the next read.
                    Console.WriteLine(ex.ToString());
                }
            }
        }
    }
}
