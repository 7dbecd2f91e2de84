using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PelteTor.Logger;

namespace PelteTor.Common;

/// <summary>
/// Base for text-command TCP clients, the TCP counterpart of UARTHexBase. The run thread
/// connects and runs the periodic cycle. The receive thread cuts lines at TerminalStr, hands
/// the reply a SendData waits for back to it, and queues every line for the parse thread.
/// </summary>
public class ClientInterface
{
    public delegate bool ParseFunc(string strCmd, string strParam);

    protected uint PeriodCount = 0;
    protected bool bIsConnect = false;
    protected string sSendCmd = "";
    public string TerminalStr = "\n";
    public bool IsAutoReConnect = true;

    private Thread _runThread = null;
    private bool bIsRunning = false;
    private TcpClient _client = null;
    private string sIP = "127.0.0.1";
    private int iPort = 0;
    private Dictionary<string, ParseFunc> _parseFuncs = new Dictionary<string, ParseFunc>();
    private BlockingCollection<string[]> _recvList = new BlockingCollection<string[]>();
    /// <summary>
    /// Maximum count of 1: at most one reply signal can be pending.
    /// </summary>
    private Semaphore _sem = new Semaphore(0, 1);
    private string sRecvReply = "";

    public ClientInterface()
    {
    }

    /// <summary>
    /// Starts the run and parse threads; the connection is made in the run thread.
    /// </summary>
    public void Init(string ip, int port)
    {
        sIP = ip;
        iPort = port;
        bIsRunning = true;
        _runThread = new Thread(Run);
        _runThread.Name = "TCPClientRun";
        _runThread.IsBackground = true;
        _runThread.Start();
        Thread parse = new Thread(RecvParseThread);
        parse.Name = "TCPClientParse";
        parse.IsBackground = true;
        parse.Start();
    }

    public virtual void DeInit()
    {
        bIsRunning = false;
        bIsConnect = false;
        _client?.Close();
        _recvList.CompleteAdding();
    }

    public void AddParseFunc(string key, ParseFunc func)
    {
        _parseFuncs.Add(key, func);
    }

    public bool IsConnected()
    {
        return bIsConnect;
    }

    /// <summary>
    /// Appends TerminalStr and writes. With a waitTime, returns the first reply line whose
    /// SplitRecv name equals sSendCmd, or "" on time-out.
    /// </summary>
    public virtual string SendData(string strSend, int waitTime = 0)
    {
        string strRet = "";
        try
        {
            lock (this)
            {
                strSend += TerminalStr;
                sSendCmd = ExtractCmd(strSend);
                while (_sem.WaitOne(0)) ;
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(strSend);
                    _client.GetStream().Write(data, 0, data.Length);
                }
                catch
                {
                    bIsConnect = false;
                    return strRet;
                }
                if (waitTime != 0)
                {
                    if (!_sem.WaitOne(waitTime))
                    {
                        if (IsAutoReConnect)
                        {
                            bIsConnect = false;
                            Log.Error("[TCP] Receive Data Timeout:" + waitTime + " cmd:" + sSendCmd);
                        }
                    }
                    else
                    {
                        strRet = sRecvReply;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
        }
        return strRet;
    }

    protected virtual void ConnectBeginTrying()
    {
    }

    protected virtual void ConnectTried()
    {
    }

    protected virtual bool HandShake()
    {
        return true;
    }

    protected virtual void InitClient()
    {
    }

    /// <summary>
    /// The default cycle only waits 1 s. Overrides set their own polling pace.
    /// </summary>
    protected virtual bool PeriodSend()
    {
        Thread.Sleep(1000);
        return true;
    }

    /// <summary>
    /// Hook that picks the command name kept in sSendCmd: the text before the first space.
    /// </summary>
    public virtual string ExtractCmd(string strSend)
    {
        return strSend.Replace(TerminalStr, "").Split(' ')[0];
    }

    /// <summary>
    /// Splits a reply line into name and parameters at the first space.
    /// </summary>
    public virtual string[] SplitRecv(string strRecv)
    {
        int idx = strRecv.IndexOf(' ');
        return idx < 0 ? new string[] { strRecv, "" } : new string[] { strRecv.Substring(0, idx), strRecv.Substring(idx + 1) };
    }

    protected virtual bool doCommon(string strCmd, string strParam)
    {
        return true;
    }

    /// <summary>
    /// Loops until DeInit. While connected it runs the periodic cycle. Otherwise it connects and
    /// shakes hands, trying again every 2 s.
    /// </summary>
    private void Run()
    {
        while (bIsRunning)
        {
            try
            {
                if (bIsConnect)
                {
                    PeriodSend();
                    continue;
                }
                ConnectBeginTrying();
                _client?.Close();
                try
                {
                    _client = new TcpClient();
                    _client.Connect(sIP, iPort);
                    TcpClient client = _client;
                    Thread recv = new Thread(() => RecvThread(client));
                    recv.Name = "TCPClientRecv";
                    recv.IsBackground = true;
                    recv.Start();
                    if (HandShake())
                    {
                        Log.Info("[TCP] Connected " + sIP + ":" + iPort);
                        bIsConnect = true;
                        InitClient();
                    }
                }
                catch
                {
                    Log.Info("[TCP] Connect Error " + sIP + ":" + iPort);
                }
                ConnectTried();
                if (!bIsConnect)
                {
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
    }

    private void RecvThread(TcpClient client)
    {
        byte[] buff = new byte[4096];
        Decoder decoder = Encoding.UTF8.GetDecoder();
        char[] chars = new char[buff.Length];
        string sRecvTemp = "";
        try
        {
            NetworkStream stream = client.GetStream();
            int len;
            while ((len = stream.Read(buff, 0, buff.Length)) > 0)
            {
                sRecvTemp += new string(chars, 0, decoder.GetChars(buff, 0, len, chars, 0));
                int idx;
                while ((idx = sRecvTemp.IndexOf(TerminalStr)) >= 0)
                {
                    string line = sRecvTemp.Substring(0, idx);
                    sRecvTemp = sRecvTemp.Substring(idx + TerminalStr.Length);
                    string[] recv = SplitRecv(line);
                    if (recv[0] == sSendCmd)
                    {
                        sRecvReply = line;
                        try
                        {
                            _sem.Release();
                        }
                        catch
                        {
                        }
                    }
                    _recvList.Add(recv);
                }
            }
        }
        catch
        {
        }
        // A dropped link is tried again by Run.
        if (client == _client)
        {
            bIsConnect = false;
        }
    }

    /// <summary>
    /// Hands each received line to the handler added under its name, or to doCommon.
    /// </summary>
    private void RecvParseThread()
    {
        try
        {
            foreach (string[] recv in _recvList.GetConsumingEnumerable())
            {
                try
                {
                    if (_parseFuncs.TryGetValue(recv[0], out var fun) && fun != null)
                    {
                        fun(recv[0], recv[1]);
                    }
                    else
                    {
                        doCommon(recv[0], recv[1]);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
            }
        }
        catch
        {
        }
    }
}
