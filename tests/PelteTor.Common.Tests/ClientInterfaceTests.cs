/*
 * Exercises the client side of the line protocol against a ServerInterface2 started on a free
 * local port. Transmitter is checked for its connect events, for matching a reply to its request
 * and for handing lines the server pushes to a parse function. SocketMaster is checked for
 * handshaking slaves until one answers and polling only those that did. Module builds each server
 * with one command handler, tests add more handlers to it, and WaitFor polls counters that
 * background threads update until enough work has happened.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    public class ClientInterfaceTests
    {
        /// <summary>
        /// The project's own line server plays the remote module: it answers "&lt;cmd&gt; &lt;param&gt;"
        /// lines with answer(param), or not at all when answer gives null.
        /// </summary>
        internal static ServerInterface2 Module(out int port, string cmd, System.Func<string, string> answer)
        {
            var server = new ServerInterface2();
            port = FreePort();
            server.Init(port);
            server.AddParseFunc(cmd, (client, name, param) =>
            {
                string reply = answer(param);
                if (reply != null)
                {
                    server.SendData(client, reply);
                }
                return true;
            });
            return server;
        }

        [Fact]
        public void Transmitter_ConnectsFiresItsEventsAndGetsReplies()
        {
            var server = Module(out int port, "PING", param => "PING " + param);
            var fired = new ConcurrentDictionary<string, int>();
            var events = new BlockingCollection<string>();
            var t = new Transmitter();
            // The ref bool of each connect event is left untouched; the counters only record how
            // often each event fires.
            t.EventConnectBegin += (ref bool ret) => fired.AddOrUpdate("begin", 1, (k, v) => v + 1);
            t.EventConnectTried += (ref bool ret) => fired.AddOrUpdate("tried", 1, (k, v) => v + 1);
            t.EventInitClient += (ref bool ret) => fired.AddOrUpdate("init", 1, (k, v) => v + 1);
            // The sleep paces the period callback, so waiting for more than two calls gives the
            // connection time to settle before PING is sent.
            t.EventPeriodSend += (ref bool ret) => { fired.AddOrUpdate("period", 1, (k, v) => v + 1); Thread.Sleep(20); };
            // Lines the server pushes unasked reach this handler; the blocking collection lets the
            // test wait for one with a timeout.
            t.AddParseFunc("EVT", (cmd, param) => { events.Add(param); return true; });

            t.Init("127.0.0.1", port);
            Assert.True(WaitFor(() => fired.GetValueOrDefault("period") > 2));
            // The PING handler answers with its parameter after "PING ", so the expected reply is
            // the request line itself.
            string reply = t.SendData("PING 7", 2000);
            // The broadcast must arrive as command EVT with parameter 3 through the parse function
            // registered above.
            server.BroadcastData("EVT 3");

            Assert.True(t.IsConnected());
            Assert.Equal("PING 7", reply);
            Assert.True(events.TryTake(out string evt, 5000));
            Assert.Equal("3", evt);
            // However many period sends ran, each connect event is expected exactly once for the
            // single connection.
            Assert.Equal(new[] { 1, 1, 1 }, new[] { fired["begin"], fired["tried"], fired["init"] });
            t.DeInit();
        }

        /// <summary>
        /// A slave driven by the shared SocketMaster: HandShake marks it present when HELLO gets a
        /// non-empty answer, IsExist reports that mark, and PeriodSend queues each READ answer.
        /// HandShakes and Polls count how often the master calls it.
        /// </summary>
        private class Slave : RS485Slave
        {
            private SocketMaster _master;
            private string _id;
            private bool _exist;
            public int HandShakes, Polls;
            public ConcurrentQueue<string> Replies = new ConcurrentQueue<string>();

            public Slave(SocketMaster master, string id)
            {
                _master = master;
                _id = id;
            }

            public override bool HandShake()
            {
                HandShakes++;
                // An empty answer counts as no module, which is how slave 2 stays absent.
                _exist = _master.SendData("HELLO " + _id, 300) != "";
                return _exist;
            }

            public override bool IsExist()
            {
                return _exist;
            }

            public override bool PeriodSend()
            {
                Polls++;
                Replies.Enqueue(_master.SendData("READ " + _id, 1000));
                return true;
            }
        }

        [Fact]
        public void SocketMaster_HandShakesAbsentSlavesAndPollsPresentOnes()
        {
            // Only parameter 1 gets HI; HELLO 2 gets no reply at all, so slave 2 never becomes
            // present.
            var server = Module(out int port, "HELLO", param => param == "1" ? "HI" : null);
            server.AddParseFunc("READ", (client, name, param) => { server.SendData(client, "VALUE" + param); return true; });
            var master = new SocketMaster();
            var present = new Slave(master, "1");
            var absent = new Slave(master, "2");
            master.Clients.AddRange(new[] { present, absent });

            master.Init("127.0.0.1", port);
            // The master is expected to keep retrying the absent slave's handshake while polling
            // the present one; 15 seconds bounds the wait.
            Assert.True(WaitFor(() => present.Polls > 1 && absent.HandShakes > 2, 15000));
            master.DeInit();

            // A slave that never handshook must never be polled.
            Assert.Equal(0, absent.Polls);
            // Each READ reply is VALUE followed by the parameter, so every reply to slave 1 must
            // be VALUE1.
            Assert.All(present.Replies, a => Assert.Equal("VALUE1", a));
        }
    }
}
