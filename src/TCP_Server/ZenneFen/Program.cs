using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace ZenneFen
{
    // The tester server: listens on this machine at the port it is given and prints what each client sends.
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener serverSocket = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            Hashtable clientsList = new Hashtable();
            serverSocket.Start();
            Console.WriteLine("Tester server listening on port " + args[0]);
            for (int counter = 1; ; counter++)
            {
                TcpClient clientSocket = serverSocket.AcceptTcpClient();
                clientsList[counter.ToString()] = clientSocket;
                new handleClinet().startClient(clientSocket, counter.ToString(), clientsList);
            }
        }
    }
}
