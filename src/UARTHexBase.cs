/*
 * Talks to a device over a serial port with byte commands and keeps the link up from a background
 * thread. Run opens the port, starts the parse thread and calls HandShake and InitClient, then
 * calls PeriodSend repeatedly while connected; after a failure it retries every two seconds. Each
 * DataReceived event cuts one frame from the received bytes into sRecvBuff, queues it with the
 * command it answers and, when RecvMatchCmd accepts it, signals _sem for a waiting SendData.
 * RecvParseThread takes queued frames in order and calls the handler registered for the command's
 * bytes, or doCommon otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common;


public class UARTHexBase
{
    public delegate bool DataFunc(string cmd, object data);
    public delegate void PeriodFunc();
    public delegate bool ParseFunc(List<byte> strCmd, List<byte> strParam);

    protected uint PeriodCount = 0;
    private Thread _runThread = null;
    private bool bIsRunning = false;
    protected bool bIsConnect = false;

    private volatile bool bStopThread = false;
    private Thread _parseThread = null;
    private SerialPort _portUART = new SerialPort();

    /// <summary>
    /// Keys compare by byte content, so a new list with the same bytes finds the handler; the hash
    /// is only the length, so keys of the same length share a bucket.
    /// </summary>
    private Dictionary<List<byte>,ParseFunc> _parseFuncs = new Dictionary<List<byte>, ParseFunc>(EqualityComparer<List<byte>>.Create((a, b) => a.SequenceEqual(b), a => a.Count));

    public class ClientRecvd
    {
        public List<byte> Cmd; 
        public List<byte> Params;

        public ClientRecvd()
        {

        }

        public ClientRecvd(List<byte> c, List<byte> p)
        {
            Cmd = c;
            Params = p;
        }
    }
    private List<ClientRecvd> _recvList = new List<ClientRecvd>();

    /// <summary>
    /// Holds at most one signal; a second Release before a wait throws, and RecvThreadFunc ignores
    /// that.
    /// </summary>
    private Semaphore _sem = new Semaphore(0, 1);
    /// <summary>
    /// Bytes received but not yet cut into a frame; they persist across DataReceived events.
    /// </summary>
    private List<byte> sRecvTemp = [];
    protected List<byte> sSendCmd = [];
    protected List<byte> sRecvBuff = [];

    private string sPortName = "COM1";
    private int iBaudrate = 9600;
    public List<byte> TerminalBytes = [];
    public bool IsAutoReConnect = true;
    public UARTHexBase()
    {
    }

    /// <summary>
    /// Only configures the port as 8 data bits, no parity and one stop bit, then starts the Run
    /// thread; Run opens the port itself.
    /// </summary>
    public void Init(string port, int baudrate, bool DtrEnable = false, ThreadPriority priority = ThreadPriority.Normal)
    {
        bIsRunning = true;
        sPortName = port;
        iBaudrate = baudrate;
        _portUART.DataReceived += RecvThreadFunc;
        _portUART.BaudRate = iBaudrate;
        _portUART.Parity = Parity.None;
        _portUART.StopBits = StopBits.One;
        _portUART.DataBits = 8;
        _portUART.PortName = sPortName;
        _portUART.DtrEnable = DtrEnable;
        _runThread = new Thread(Run);
        _runThread.Name = "UARTRun";
        _runThread.IsBackground = true;
        _runThread.Priority = priority;
        _runThread.Start();
    }

    ~UARTHexBase()
    {
    }

    /// <summary>
    /// A key with the same bytes as one already registered makes Add throw.
    /// </summary>
    public void AddParseFunc(List<byte> key, ParseFunc func)
    {
        _parseFuncs.Add(key, func);
    }

    public bool IsConnected()
    {
        return bIsConnect;
    }

    public bool IsRunning()
    {
        return bIsRunning;
    }

    /// <summary>
    /// Appends TerminalBytes to the caller's list in place before writing. lock(this) lets only one
    /// send at a time set sSendCmd and wait; a reply signal still pending from an earlier send is
    /// dropped before writing. A waitTime of 0 returns an empty list without waiting,
    /// and so does a timeout.
    /// </summary>
    public virtual List<byte> SendData(List<byte> bsSend, int waitTime = 0)
    {
        List<byte> bsRet = new List<byte>();
        try
        {
            lock (this)
            {
                bsSend.AddRange(TerminalBytes);
                sSendCmd = ExtractCmd(bsSend);
                while (_sem.WaitOne(0)) ;
                // A closed port marks the link down and stops the parse thread, so Run reopens the
                // port on its next pass.
                if (!_portUART.IsOpen)
                {
                    bIsConnect = false;

                    bStopThread = true;
                    return bsRet;
                }
                try
                {
                    _portUART.Write(bsSend.ToArray(), 0, bsSend.Count);
                }
                catch
                {
                    bIsConnect = false;
                    bStopThread = true;
                    return bsRet;
                }
                if (waitTime != 0)
                {
                    if (!_sem.WaitOne(waitTime))
                    {
                        // With IsAutoReConnect off, a timeout keeps the link up and is not logged.
                        if (IsAutoReConnect)
                        {
                            bIsConnect = false;
                            Log.Error("[UART-Hex] Receive Data Timeout:" + waitTime + " cmd count:" + bsSend.Count);
                        }
                    }
                    else
                    {
                        // The filled list itself goes to the caller and the field gets a new one,
                        // so the next frame cannot change the result.
                        bsRet = sRecvBuff;
                        sRecvBuff = [];
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
        }
        return bsRet;
    }

    /// <summary>
    /// Formats cmd.cmd with one argument per paramList entry, converting the value to int or string
    /// according to the entry's type. An entry of any other type leaves a null argument, which
    /// formats as empty. Any failure is logged and yields an empty string.
    /// </summary>
    public string FillCmd(ClientCmd cmd, MtdValue data)
    {
        try
        {
            object[] val = new object[cmd.paramList.Count];
            for (int i = 0; i < val.Length; i++)
            {
                if (cmd.paramList[i].GetType() == typeof(int))
                {
                    val[i] = Convert.ToInt32(data.Params[i].Value);
                }
                else if (cmd.paramList[i].GetType() == typeof(string))
                {
                    val[i] = data.Params[i].Value.ToString();
                }
            }

            return string.Format(cmd.cmd, val);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            return "";
        }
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
    /// While connected, Run calls this with no other delay, so the one-second sleep sets the
    /// polling pace for any class that keeps it.
    /// </summary>
    protected virtual bool PeriodSend()
    {
        Thread.Sleep(1000);
        return true;
    }
    protected virtual void DealWithLeftRecv(ref List<byte> recvLeft)
    {
    }
    /// <summary>
    /// Run and the parse thread stop at their next loop check; the handler is detached and the port
    /// closed only when it is open, and errors are ignored.
    /// </summary>
    public virtual void DeInit()
    {
        try
        {
            bIsRunning = false;
            bIsConnect = false;
            bStopThread = true;
            if (_portUART != null && _portUART.IsOpen)
            {
                _portUART.DataReceived -= RecvThreadFunc;
                _portUART.Close();
            }
        }
        catch
        {
        }
    }

    public virtual List<byte> ExtractCmd(List<byte> strSend)
    {
        return strSend;
    }
    public virtual List<byte> SplitRecv(List<byte> strRecv)
    {
        return strRecv;
    }

    #region ReadFunc

    /// <summary>
    /// Before each PeriodSend, PeriodCount runs from 1 to 100 and then wraps to 0.
    /// </summary>
    private void Run()
    {
        while (bIsRunning)
        {
            try
            {
                if (bIsConnect)
                {
                    PeriodCount++;
                    if (PeriodCount > 100)
                    {
                        PeriodCount = 0;
                    }
                    PeriodSend();

                }
                else
                {

                    try
                    {
                        ConnectBeginTrying();
                        Log.Info("[UART-Hex] UART ConnectBeginTrying");
                        if (_portUART.IsOpen)
                        {
                            // Closed first so that each attempt starts from a fresh open.
                            _portUART.Close();
                        }
                        try
                        {
                            _portUART.Open();
                        }
                        catch
                        {
                            Log.Info("[UART-Hex] UART Open Error");
                        }
                        if (_portUART.IsOpen)
                        {
                            // The parse thread of the last connection ends before a new one starts.
                            bStopThread = true;
                            _parseThread?.Join();
                            bStopThread = false;
                            _parseThread = new Thread(RecvParseThread);
                            _parseThread.Name = "UARTRecv";
                            _parseThread.IsBackground = true;
                            _parseThread.Start();

                            // The parse thread is already running, so replies to handshake
                            // commands are dispatched as they arrive.
                            if (HandShake())
                            {
                                Log.Info("[UART-Hex] UART Connected");
                                bIsConnect = true;
                                InitClient();
                            }
                        }
                        if (!bIsConnect)
                        {
                            // After a failed attempt the port is closed and pending signals are
                            // drained, each wait taking up to 100 ms, so a stale signal cannot
                            // answer a later SendData; the parse thread is then told to stop.
                            _portUART.Close();
                            do
                            {

                            } while (_sem.WaitOne(100));
                            bStopThread = true;
                        }
                        ConnectTried();
                    }
                    catch
                    {
                        ConnectTried();
                    }
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// The number of bytes at the front of the buffer that form one frame; the default takes
    /// everything received so far.
    /// </summary>
    protected virtual int GetRecvCmdLength(List<byte> data)
    {
        return data.Count;
    }

    /// <summary>
    /// Decides whether a frame answers the sent command and so releases SendData; the default
    /// accepts every frame.
    /// </summary>
    protected virtual bool RecvMatchCmd(List<byte> cmd, List<byte> recv)
    {
        return true;
    }
    /// <summary>
    /// Runs on the port's event thread, and only one frame is cut per event: with 12 bytes buffered
    /// and a length of 8, eight go to sRecvBuff and four stay for DealWithLeftRecv. A length of 0
    /// queues an empty frame. A length above the buffered count throws, and the catch discards all
    /// buffered bytes.
    /// </summary>
    protected virtual void RecvThreadFunc(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            byte[] recvData = new byte[1024];
            int len = _portUART.Read(recvData, 0, recvData.Length);
            for (var i = 0; i < len; i++)
            {
                sRecvTemp.Add(recvData[i]);
            }

            var cmdLength = GetRecvCmdLength(sRecvTemp);
            lock (sRecvBuff)
            {
                sRecvBuff.Clear();
                if (cmdLength > 0)
                {
                    for (int i = 0; i < cmdLength; i++)
                    {
                        sRecvBuff.Add(sRecvTemp[0]);
                        sRecvTemp.RemoveAt(0);
                    }
                }
                lock (_recvList)
                {
                    // The current sSendCmd is queued with a copy of the frame, so a handler sees
                    // which command it answers and the next frame does not overwrite it.
                    _recvList.Add(new ClientRecvd(sSendCmd, new List<byte>(sRecvBuff)));
                }
            }
            if (RecvMatchCmd(sSendCmd, sRecvBuff))
            {
                try
                {
                    _sem.Release();
                }
                catch
                {
                }
            }
            if (sRecvTemp.Count > 100)
            {
                Log.Info($"[UART-Hex] sRecvTemp Count:{sRecvTemp.Count}");
            }
            DealWithLeftRecv(ref sRecvTemp);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            sRecvTemp.Clear();
        }
    }
    #endregion

    #region ParseFunc
    /// <summary>
    /// Takes frames in arrival order until bStopThread is set, sleeping 100 ms whenever the queue
    /// is empty.
    /// </summary>
    private void RecvParseThread()
    {
        while (!bStopThread)
        {
            try
            {
                ClientRecvd recv = null;
                lock (_recvList)
                {
                    if (_recvList.Count > 0)
                    {
                        recv = _recvList[0];
                        _recvList.RemoveAt(0);
                    }
                }
                if (_recvList.Count > 5)
                {
                    Log.Info($"[UART-Hex] _recvList Count:{_recvList.Count}");
                }
                if (recv == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // A handler registered as null falls through to doCommon.
                if (_parseFuncs.TryGetValue(recv.Cmd, out var fun) && fun!=null)
                {
                    fun(recv.Cmd, recv.Params);
                }
                else
                {
                    doCommon(recv.Cmd,recv.Params);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// The default for frames with no handler; it does nothing.
    /// </summary>
    protected virtual bool doCommon(List<byte> strCmd, List<byte> strParam)
    {
        return true;
    }

    #endregion
}
