/*
 * Tests ServerInterface2, a TCP server that keys its clients by endpoint string. Each test starts
 * a server on a free loopback port and connects Module instances, which are plain TcpClients that
 * wait until the server lists them. The tests cover command dispatch across partial lines and a
 * name pattern, direct, broadcast and ACK sends, sending with a wait for a reply, and the
 * connection event.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using PelteTor.DataDef;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    public class ServerInterface2Tests
    {
        /// <summary>
        /// A remote module: a plain TcpClient on the server's port.
        /// </summary>
        private class Module
        {
            public TcpClient Tcp;
            public StreamReader Reader;
            public string Name => Tcp.Client.LocalEndPoint.ToString();

            public Module(ServerInterface2 server, int port)
            {
                Tcp = new TcpClient(AddressFamily.InterNetwork);
                Tcp.Connect("127.0.0.1", port);
                // With a 5 s read timeout, a missing line makes ReadLine throw instead of blocking
                // the test.
                Tcp.GetStream().ReadTimeout = 5000;
                Reader = new StreamReader(Tcp.GetStream(), Encoding.UTF8);
                // Waiting here lets tests address the module by Name as soon as it is constructed.
                Assert.True(WaitFor(() => server.Clients.ContainsKey(Name)));
            }

            public void Write(string text)
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                Tcp.GetStream().Write(data, 0, data.Length);
            }
        }

        private static ServerInterface2 Start(out int port)
        {
            var server = new ServerInterface2();
            port = FreePort();
            server.Init(port);
            return server;
        }

        [Fact]
        public void Command_ReachesItsHandler_AndWildcardAndPartialLines()
        {
            var server = Start(out int port);
            var calls = new BlockingCollection<string>();
            server.AddParseFunc("SET", (client, cmd, param) => { calls.Add(cmd + "|" + param); return true; });
            // Registered as CXssCN but called for C1ssCN, and the handler gets the received name
            // rather than the registered one.
            server.AddParseFunc("CXssCN", (client, cmd, param) => { calls.Add(cmd + "|" + param); return true; });
            var module = new Module(server, port);

            // The trailing "SET 4" has no newline, so only two handlers run and the third take
            // times out after 300 ms.
            module.Write("SET 12\nC1ssCN 3\nSET 4");
            Assert.True(calls.TryTake(out string first, 5000));
            Assert.True(calls.TryTake(out string second, 5000));
            Assert.False(calls.TryTake(out _, 300));
            // The held "SET 4" joins this chunk, giving parameter 45.
            module.Write("5\n");
            Assert.True(calls.TryTake(out string third, 5000));

            Assert.Equal(new[] { "SET|12", "C1ssCN|3", "SET|45" }, new[] { first, second, third });
        }

        [Fact]
        public void SendBroadcastAndAck_ReachTheirClients()
        {
            var server = Start(out int port);
            var one = new Module(server, port);
            var two = new Module(server, port);

            // Each send arrives as one line, so ReadLine returns it without the terminator.
            server.SendData(one.Name, "HELLO");
            server.BroadcastData("ALL");
            // An ACK goes out as the command and a code, 0 for NORMAL and 1 for ERROR. The call
            // returns true for NORMAL and false for ERROR.
            bool normal = server.SendACK(two.Name, "SET", ACK_ID.NORMAL);
            bool error = server.SendACK(two.Name, "SET", ACK_ID.ERROR);

            Assert.Equal("HELLO", one.Reader.ReadLine());
            Assert.Equal("ALL", one.Reader.ReadLine());
            Assert.Equal(new[] { "ALL", "SET 0", "SET 1" }, new[] { two.Reader.ReadLine(), two.Reader.ReadLine(), two.Reader.ReadLine() });
            Assert.True(normal);
            Assert.False(error);
        }

        [Fact]
        public void SendDataWithWait_ReturnsTheReply_OrDisconnectsAfterFiveTries()
        {
            var server = Start(out int port);
            var module = new Module(server, port);
            var silent = new Module(server, port);
            // Plays a module that answers: it echoes the first line it reads with " OK" and a
            // newline.
            System.Threading.Tasks.Task.Run(() =>
            {
                string line = module.Reader.ReadLine();
                module.Write(line + " OK\n");
            });

            string reply = server.SendData(module.Name, "GET 1", 2000);
            // The silent module never answers, so after five sends of GET 2 the server gives up,
            // returns "" and drops the client.
            string none = server.SendData(silent.Name, "GET 2", 100);

            Assert.Equal("GET 1 OK\n", reply);
            Assert.Equal("", none);
            Assert.Equal(5, CountLines(silent.Reader));
            Assert.False(server.Clients.ContainsKey(silent.Name));
        }

        private static int CountLines(StreamReader reader)
        {
            int count = 0;
            // Stops at the first other line, which is null once the server has closed the socket.
            while (reader.ReadLine() == "GET 2")
            {
                count++;
            }
            return count;
        }

        [Fact]
        public void ConnectedEvent_ReportsClientCount()
        {
            var server = Start(out int port);
            var counts = new BlockingCollection<string>();
            // The event carries CMssCN and the current client count: 1 on connect, and 0 once the
            // close is seen.
            server.ConnectedEvent += (cmd, obj) => { counts.Add(cmd + " " + obj); return true; };

            var module = new Module(server, port);
            bool had = server.HasClient();
            module.Tcp.Close();
            Assert.True(WaitFor(() => !server.HasClient()));

            Assert.True(had);
            Assert.True(counts.TryTake(out string connected, 5000));
            Assert.True(counts.TryTake(out string disconnected, 5000));
            Assert.Equal(new[] { "CMssCN 1", "CMssCN 0" }, new[] { connected, disconnected });
        }
    }
}
