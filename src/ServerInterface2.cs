/*
 * Runs a TCP server that splits each client's incoming text into newline-ended commands and
 * dispatches them by name. TCPServer delivers raw text to RecvFunc, which buffers it in the
 * client's ClientInfo. That entry is created by ClientConnectEvent, and text from a client without
 * one is dropped. Each complete line is stored for a waiting SendData and then handed to a handler
 * registered with AddParseFunc, a wildcard handler or doCommon. Outgoing messages get a newline
 * appended.
 */
using System;
using System.Collections.Generic;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public class ServerInterface2
    {
        /// <summary>
        /// Per-connection state; RecvMsg holds text received after the last newline until the rest
        /// of the line arrives.
        /// </summary>
        public class ClientInfo
        {
            public string Client { set; get; }
            public bool Initing { set; get; }
            public string RecvMsg { set; get; }
            public ClientInfo()
            {
                Client = "";
                RecvMsg = "";
            }
        }
        /// <summary>
        /// Keyed by the client name TCPServer reports; entries are added and removed in
        /// ClientConnectEvent under a lock on this dictionary.
        /// </summary>
        private Dictionary<string, ClientInfo> clients = new Dictionary<string, ClientInfo>();
        public Dictionary<string, ClientInfo> Clients => clients;
        public event Func<string, object, bool> ReceivedEvent;
        public event Func<string, object, bool> ConnectedEvent;
        protected TCPServer mServer = new TCPServer();
        /// <summary>
        /// Handlers keyed by command name, called with the client name, the command and its
        /// parameter text.
        /// </summary>
        private Dictionary<string, Func<string, string, string, bool>> _parseFuncs = new Dictionary<string, Func<string, string, string, bool>>();
        public ServerInterface2()
        {
            mServer.ConnectEvent += ConnectNotify;
            mServer.ClientConnectEvent += ClientConnectEvent;
        }

        ~ServerInterface2()
        {
            mServer.ConnectEvent -= ConnectNotify;
            mServer.ClientConnectEvent -= ClientConnectEvent;
        }

        /// <summary>
        /// The IP defaults to the loopback address; RecvFunc is passed as the receive callback.
        /// </summary>
        public void Init(int Port, string IP = "127.0.0.1")
        {
            mServer.SetIP(IP);
            mServer.Init(Port, RecvFunc);
        }

        public bool HasClient()
        {
            return mServer.GetClientNum() > 0;
        }

        /// <summary>
        /// Registering a key twice makes Dictionary.Add throw.
        /// </summary>
        public void AddParseFunc(string key, Func<string, string, string, bool> func)
        {
            _parseFuncs.Add(key, func);
        }

        public void SendData(string client, string msg)
        {
            try
            {
                mServer.SendMsg(client, msg + "\n");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public void BroadcastData(string msg)
        {
            try
            {
                mServer.SendMsg("", msg + "\n");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Returns the next complete line the client sends, newline included, or an empty string.
        /// Pending signals on the client's semaphore are drained first so that an old reply is not
        /// taken as the answer. A waitTime of 0 sends once and returns at once. Each timeout
        /// resends, up to five sends in all, and after the fifth the client is disconnected. Any
        /// exception is logged and yields the empty string.
        /// </summary>
        public string SendData(string client, string msg, int waitTime)
        {
            string strRetRecv = "";
            int iTryCount = 5;

            try
            {
                while (mServer.ClientSems[client].WaitOne(1)) ;

                for (int i = 0; i < iTryCount; i++)
                {
                    mServer.SendMsg(client, msg + "\n");
                    if (waitTime == 0)
                    {
                        break;
                    }
                    if (!mServer.ClientSems[client].WaitOne(waitTime))
                    {
                        Log.Error(string.Format("Receive Data Timeout:{0} {1}", waitTime, msg));
                        Log.Error("Send Tried Time:" + (i + 1));
                        if (i != iTryCount - 1) continue;
                        Log.Error(string.Format("TCP客户端[{0}]发送数据{1}次无响应,与其断开连接.", client, i + 1));
                        mServer.DisConnect(client);
                        return "";
                    }

                    // A signal without a stored line ends the wait with an empty result.
                    if (!mServer.ClientRecvMsgs.ContainsKey(client))
                    {
                        break;
                    }
                    strRetRecv = mServer.ClientRecvMsgs[client];
                    // Removed so the same line is not returned to a later call.
                    mServer.ClientRecvMsgs.Remove(client);
                    break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return strRetRecv;
        }

        /// <summary>
        /// Sends the command, a space and the numeric ACK_ID; the result is true only for
        /// ACK_ID.NORMAL.
        /// </summary>
        public bool SendACK(string client, string strCmd, ACK_ID id)
        {
            mServer.SendMsg(client, strCmd + " " + (int)id + "\n");
            return id == ACK_ID.NORMAL;
        }

        public bool CallBack(string cmd, object obj)
        {
            if (ReceivedEvent == null)
            {
                return false;
            }

            return ReceivedEvent.Invoke(cmd, obj);
        }

        /// <summary>
        /// Splits at the first space into name and parameter and drops the parameter's final
        /// character, which for lines from RecvFunc is the newline. For "C1ssCN 5\n", idx is 6, the
        /// name is "C1ssCN" and the parameter is the one character at 7, "5". Without a space, only
        /// newlines are removed.
        /// </summary>
        public virtual string[] ParseStrFormat(string strCmd)
        {
            int idx = strCmd.IndexOf(' ');
            string[] ret = new string[2];
            if (idx < 0)
            {
                ret[0] = strCmd.Replace("\n", "");
                ret[1] = "";
            }
            else
            {
                ret[0] = strCmd.Substring(0, idx);
                ret[1] = strCmd.Substring(idx + 1, strCmd.Length - idx - 2);
            }
            return ret;
        }

        /// <summary>
        /// Reads the second character as a digit and makes it zero-based, so "C2ssCN" gives 1; a
        /// non-digit there makes Convert throw.
        /// </summary>
        public virtual int GetIndex(string strCmd)
        {
            return Convert.ToInt32(strCmd.Substring(1, 1)) - 1;
        }

        /// <summary>
        /// Raises ConnectedEvent with the current client count for both connects and disconnects.
        /// </summary>
        private void ConnectNotify(bool isConnect)
        {
            if (ConnectedEvent != null)
            {
                ConnectedEvent.Invoke("CMssCN", mServer.GetClientNum());
            }
        }

        /// <summary>
        /// A repeated connect keeps the existing ClientInfo and its buffered text; a disconnect
        /// drops any unfinished line.
        /// </summary>
        protected virtual void ClientConnectEvent(string client, bool isconnect)
        {
            try
            {
                lock (clients)
                {
                    if (isconnect)
                    {
                        if (!clients.ContainsKey(client))
                        {
                            clients.Add(client, new ClientInfo()
                            {
                                Client = client,
                                RecvMsg = ""
                            });
                        }
                    }
                    else
                    {
                        if (clients.ContainsKey(client))
                        {
                            clients.Remove(client);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// A chunk may hold several lines or part of one; every complete line is handled before
        /// returning.
        /// </summary>
        private void RecvFunc(string client, string strBuff)
        {
            try
            {
                if (!clients.ContainsKey(client))
                {
                    return;
                }

                ClientInfo info = clients[client];
                info.RecvMsg += strBuff;

                while (true)
                {
                    int idx = info.RecvMsg.IndexOf('\n');
                    string strCmd = "";
                    if (idx < 0)
                    {
                        break;
                    }
                    // The command keeps its newline so that ParseStrFormat can drop it from the
                    // parameter.
                    strCmd = info.RecvMsg.Substring(0, idx + 1);
                    info.RecvMsg = info.RecvMsg.Substring(idx + 1);

                    if (strCmd != "")
                    {
                        // Only the latest line is kept per client, and the semaphore is signalled
                        // for a waiting SendData before the handlers run.
                        mServer.ClientRecvMsgs[client] = strCmd;
                        try
                        {
                            mServer.ClientSems[client].Release();
                        }
                        catch
                        {
                        }

                        string[] sSplitCmd = ParseStrFormat(strCmd);
                        if (_parseFuncs.TryGetValue(sSplitCmd[0], out var fun))
                        {
                            fun(info.Client, sSplitCmd[0], sSplitCmd[1]);
                        }
                        else
                        {
                            // Second lookup with the second character replaced by 'X'. One key
                            // such as "CXssCN" then serves "C1ssCN", "C2ssCN" and so on. A name
                            // shorter than two characters, a blank line among them, goes to doCommon.
                            var cmd = sSplitCmd[0].Length > 1 ? sSplitCmd[0].Remove(1, 1).Insert(1, "X") : sSplitCmd[0];
                            if (_parseFuncs.TryGetValue(cmd, out fun))
                            {
                                fun(info.Client, sSplitCmd[0], sSplitCmd[1]);
                            }
                            else
                            {
                                doCommon(info.Client, sSplitCmd[0], sSplitCmd[1]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        private bool doCommon(string client, string strCmd, string strParam)
        {
            return true;
        }
    }
}
