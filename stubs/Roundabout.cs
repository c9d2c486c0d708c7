// Stand-in for the LAN discovery library Roundabout: servers announce themselves with UDP
// datagrams to one port, each datagram's UTF-8 text a server name, and the Finder records what it
// hears while it runs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Roundabout
{
    public class Finder
    {
        public const int Port = 47810;
        private readonly List<LookupItem> heard = new List<LookupItem>();
        private UdpClient socket;
        private Thread listener;

        public bool Run
        {
            get { return this.socket != null; }
            set
            {
                if (value == this.Run)
                    return;
                if (value)
                {
                    this.socket = new UdpClient();
                    this.socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    this.socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                    this.listener = new Thread(this.Listen) { IsBackground = true };
                    this.listener.Start(this.socket);
                }
                else
                {
                    this.socket.Close();
                    this.listener.Join();
                    this.socket = null;
                }
            }
        }

        public LookupItem[] GetServerList()
        {
            lock (this.heard)
                return this.heard.ToArray();
        }

        private void Listen(object state)
        {
            UdpClient client = (UdpClient)state;
            try
            {
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    string name = Encoding.UTF8.GetString(client.Receive(ref sender));
                    lock (this.heard)
                    {
                        if (!this.heard.Exists(item => item.Name == name && item.IP.Address.Equals(sender.Address)))
                            this.heard.Add(new LookupItem { Name = name, IP = sender });
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public class LookupItem
        {
            public string Name;
            public IPEndPoint IP;
        }
    }
}
