/*
 * Tests the serial classes against PtyDevice, a fake device on a Linux pseudo-terminal.
 * CountingPort derives from UARTHexBase to count handshakes and periodic sends and to collect the
 * frames that reach doCommon. Slave drives RS485Master from each slave's handshake and poll. The
 * tests cover connecting, sending with and without a wait, dispatch to parse functions, reopening
 * after an unanswered send, FillCmd formatting, and polling only slaves whose handshake succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using PelteTor.DataDef;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    /// <summary>
    /// The serial device, played on a pseudo-terminal pair: the port opens the slave path, the
    /// device reads and answers on the master side. It answers a frame with 0xAA and the frame,
    /// and ignores a frame that starts with 0xFF.
    /// </summary>
    class PtyDevice
    {
        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);

        public string PortName;
        public ConcurrentQueue<byte[]> Frames = new ConcurrentQueue<byte[]>();
        private FileStream _master;

        public PtyDevice()
        {
            // openpty writes the slave path into this buffer, ending it with a zero byte; the next
            // line cuts the path at that byte.
            byte[] name = new byte[4096];
            Assert.Equal(0, openpty(out int master, out int slave, name, IntPtr.Zero, IntPtr.Zero));
            PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // A one-byte buffer keeps writes from collecting in the FileStream, and the handle
            // owns the master descriptor.
            _master = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            // A background thread, so it does not keep the test process alive.
            var thread = new Thread(Answer) { IsBackground = true };
            thread.Start();
        }

        private void Answer()
        {
            byte[] buff = new byte[256];
            int len;
            try
            {
                // Each read of up to 256 bytes is taken as one frame.
                while ((len = _master.Read(buff, 0, buff.Length)) > 0)
                {
                    byte[] frame = buff.Take(len).ToArray();
                    Frames.Enqueue(frame);
                    // Frames starting with 0xFF get no reply, so a waited send of such a frame
                    // always times out.
                    if (frame[0] != 0xFF)
                    {
                        _master.Write(new byte[] { 0xAA }.Concat(frame).ToArray());
                        _master.Flush();
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }

    public class UARTHexBaseTests
    {
        private class CountingPort : UARTHexBase
        {
            /// <summary>
            /// The counters are bumped on the port's threads and read by the test through WaitFor.
            /// </summary>
            public int HandShakes, Periods;
            public ConcurrentQueue<List<byte>> Common = new ConcurrentQueue<List<byte>>();

            protected override bool HandShake()
            {
                HandShakes++;
                return true;
            }

            protected override bool PeriodSend()
            {
                Periods++;
                // The pause paces the periodic loop.
                Thread.Sleep(20);
                return true;
            }

            protected override bool doCommon(List<byte> strCmd, List<byte> strParam)
            {
                Common.Enqueue(strParam);
                return true;
            }
        }

        private static int ParseThreads()
        {
            return Directory.GetDirectories("/proc/self/task").Count(t => File.Exists(t + "/comm") && File.ReadAllText(t + "/comm").Trim() == "UARTRecv");
        }

        [Fact]
        public void Port_ConnectsSendsParsesAndCloses()
        {
            var device = new PtyDevice();
            var port = new CountingPort();
            var cmd = new List<byte> { 0x01, 0x03 };
            var parsed = new BlockingCollection<List<byte>>();
            port.AddParseFunc(cmd, (c, p) => { parsed.Add(new List<byte>(p)); return true; });

            port.Init(device.PortName, 9600);
            Assert.True(WaitFor(() => port.IsConnected() && port.Periods > 2));
            // The answer to a waited send comes back as 0xAA followed by the frame. The final
            // check shows it is also passed to doCommon.
            var answer = port.SendData(new List<byte> { 0x02, 0x05 }, 2000);
            // This answer, AA 01 03, goes to the parse function registered for 01 03 instead of to
            // doCommon.
            port.SendData(new List<byte>(cmd), 2000);
            // Two frames that no send waits for: each handler keeps its own.
            port.SendData(new List<byte> { 0x02, 0x06 });
            // After 02 06, doCommon holds the answers to 02 05 and 02 06, hence 2.
            Assert.True(WaitFor(() => port.Common.Count == 2));
            port.SendData(new List<byte> { 0x02, 0x07 });
            Assert.True(WaitFor(() => port.Common.Count == 3));

            Assert.Equal(new byte[] { 0xAA, 0x02, 0x05 }, answer);
            Assert.True(parsed.TryTake(out var frame, 5000));
            Assert.Equal(new byte[] { 0xAA, 0x01, 0x03 }, frame);
            Assert.Equal(new[] { new byte[] { 0xAA, 0x02, 0x05 }, new byte[] { 0xAA, 0x02, 0x06 }, new byte[] { 0xAA, 0x02, 0x07 } }, port.Common.Select(a => a.ToArray()));
            // DeInit closes the port and stops its loop.
            port.DeInit();
            Assert.False(port.IsConnected());
            Assert.False(port.IsRunning());
        }

        [Fact]
        public void SendData_WithNoAnswer_GivesEmptyAndReopensThePortWithOneParseThread()
        {
            var device = new PtyDevice();
            var port = new CountingPort();
            port.Init(device.PortName, 9600);
            Assert.True(WaitFor(() => port.IsConnected() && port.Periods > 0));
            // The answer to a send that did not wait is not taken for the next one's.
            port.SendData(new List<byte> { 0x02 });
            Assert.True(WaitFor(() => port.Common.Count == 1));

            // 0xFF gets no answer, so an empty list comes back after 200 ms.
            var answer = port.SendData(new List<byte> { 0xFF }, 200);

            Assert.Empty(answer);
            // The unanswered send makes the port reconnect and run its handshake again. Only one
            // UARTRecv thread is left afterwards.
            Assert.True(WaitFor(() => port.HandShakes == 2 && port.IsConnected()));
            Assert.True(WaitFor(() => ParseThreads() == 1));
            port.DeInit();
        }

        [Fact]
        public void FillCmd_FormatsByParamTypes_AndGivesEmptyOnTooFewParams()
        {
            // paramList gives each placeholder's type, a number and a string. When there are fewer
            // values than placeholders, FillCmd returns "".
            var cmd = new ClientCmd { cmd = "SET {0} {1}", paramList = { 0, "" } };
            var data = new MtdValue { Params = { new MtdParam { Value = "12" }, new MtdParam { Value = "on" } } };

            Assert.Equal("SET 12 on", new UARTHexBase().FillCmd(cmd, data));
            data.Params.RemoveAt(1);
            Assert.Equal("", new UARTHexBase().FillCmd(cmd, data));
        }

        private class Slave : RS485Slave
        {
            private RS485Master _master;
            private byte _addr;
            private bool _exist;
            public int HandShakes, Polls;

            public Slave(RS485Master master, byte addr)
            {
                _master = master;
                _addr = addr;
            }

            public override bool HandShake()
            {
                HandShakes++;
                // A late answer of another slave may come in its place: only its own counts.
                var answer = _master.SendData(new List<byte> { _addr, 0x00 }, 300);
                // The device answers AA, addr, 00, so answer[1] holds the address. The absent
                // slave at 0xFF is never answered.
                _exist = answer.Count > 1 && answer[1] == _addr;
                return _exist;
            }

            public override bool IsExist()
            {
                return _exist;
            }

            public override bool PeriodSend()
            {
                Polls++;
                // Sends the poll frame addr, 01 and waits up to 1000 ms.
                _master.SendData(new List<byte> { _addr, 0x01 }, 1000);
                return true;
            }
        }

        [Fact]
        public void RS485Master_HandShakesAbsentSlavesAndPollsPresentOnes()
        {
            var device = new PtyDevice();
            var master = new RS485Master();
            var present = new Slave(master, 0x01);
            var absent = new Slave(master, 0xFF);
            master.Clients.AddRange(new[] { present, absent });

            master.Init(device.PortName, 9600);
            // The absent slave's handshake keeps being retried while the present one is polled.
            Assert.True(WaitFor(() => present.Polls > 1 && absent.HandShakes > 2, 15000));
            master.DeInit();

            // The absent slave is never polled because its handshake never succeeded.
            Assert.Equal(0, absent.Polls);
            Assert.Contains(device.Frames, a => a.SequenceEqual(new byte[] { 0x01, 0x01 }));
        }
    }
}
