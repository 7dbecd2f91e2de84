/*
 * Listens on one address and port, keeps each accepted connection in a map keyed by its remote end
 * point, and starts one receive thread per client that passes each decoded chunk straight to the
 * callback given to Init. A client leaves the map when its stream ends or fails, or when
 * DisConnect is called, and both events report each change. The maps are changed here only under
 * the lock on _clients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// TCP server that accepts clients in the background and hands each one's text to the
    /// receive callback as it arrives. A client is named by its remote end point ("ip:port").
    /// </summary>
    public class TCPServer
    {
        /// <summary>
        /// Raised with true after each accept and with false after each removal, on the accept or
        /// receive thread, outside the lock.
        /// </summary>
        public event Action<bool> ConnectEvent;
        public event Action<string, bool> ClientConnectEvent;
        /// <summary>
        /// One semaphore per client, maximum count 1: a Release past it throws.
        /// </summary>
        public Dictionary<string, Semaphore> ClientSems = new Dictionary<string, Semaphore>();
        public Dictionary<string, string> ClientRecvMsgs = new Dictionary<string, string>();

        private Dictionary<string, TcpClient> _clients = new Dictionary<string, TcpClient>();
        private TcpListener _listener = null;
        /// <summary>
        /// Has to be set through SetIP before Init, which parses it when it creates the listener.
        /// </summary>
        private string _ip = "127.0.0.1";
        private Action<string, string> _recv = null;

        public void SetIP(string ip)
        {
            _ip = ip;
        }

        public void Init(int port, Action<string, string> recv)
        {
            _recv = recv;
            // IPAddress.Parse throws on text that is not an address literal, and Start throws if
            // the port is taken.
            _listener = new TcpListener(IPAddress.Parse(_ip), port);
            _listener.Start();
            Thread accept = new Thread(AcceptThread);
            accept.Name = "TCPAccept";
            accept.IsBackground = true;
            accept.Start();
        }

        public int GetClientNum()
        {
            lock (_clients)
            {
                return _clients.Count;
            }
        }

        /// <summary>
        /// Sends to one client, or to every client when client is "".
        /// </summary>
        public void SendMsg(string client, string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            lock (_clients)
            {
                foreach (var item in _clients)
                {
                    if (client == "" || item.Key == client)
                    {
                        // A failed write throws out of SendMsg and ends the loop, so clients later
                        // in a broadcast get nothing.
                        item.Value.GetStream().Write(data, 0, data.Length);
                    }
                }
            }
        }

        public void DisConnect(string client)
        {
            TcpClient tcp;
            lock (_clients)
            {
                // A second call for the same client, such as from its receive thread after an
                // explicit DisConnect, returns here and raises no events.
                if (!_clients.TryGetValue(client, out tcp))
                {
                    return;
                }
                _clients.Remove(client);
                ClientSems.Remove(client);
                ClientRecvMsgs.Remove(client);
            }
            // Closing makes the client's pending Read fail, so its receive thread ends, and that
            // thread's own DisConnect call then finds nothing.
            tcp.Close();
            ClientConnectEvent?.Invoke(client, false);
            ConnectEvent?.Invoke(false);
        }

        private void AcceptThread()
        {
            while (true)
            {
                try
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    string client = tcp.Client.RemoteEndPoint.ToString();
                    lock (_clients)
                    {
                        // If the same end point string is accepted again, it replaces the old
                        // connection and its semaphore.
                        _clients[client] = tcp;
                        ClientSems[client] = new Semaphore(0, 1);
                    }
                    ClientConnectEvent?.Invoke(client, true);
                    ConnectEvent?.Invoke(true);
                    Thread recv = new Thread(() => RecvThread(client, tcp));
                    recv.Name = "TCPRecv";
                    recv.IsBackground = true;
                    recv.Start();
                }
                catch (Exception ex)
                {
                    // Any failure here, including the listener being stopped, ends the accept loop
                    // for good.
                    Log.Error(ex);
                    return;
                }
            }
        }

        private void RecvThread(string client, TcpClient tcp)
        {
            byte[] buff = new byte[4096];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[buff.Length];
            try
            {
                NetworkStream stream = tcp.GetStream();
                int len;
                while ((len = stream.Read(buff, 0, buff.Length)) > 0)
                {
                    // The decoder holds back an incomplete UTF-8 sequence until the next read.
                    // Chunks are still not cut at message boundaries, so one callback may carry
                    // part of a message or several messages.
                    int count = decoder.GetChars(buff, 0, len, chars, 0);
                    _recv?.Invoke(client, new string(chars, 0, count));
                }
            }
            catch (Exception)
            {
            }
            // Reached when the peer closes, so that Read returns 0, or when the stream fails.
            DisConnect(client);
        }
    }
}
