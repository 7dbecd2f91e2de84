/*
 * Tests RestartFuncs in its two modes: sending a restart command over a Transmitter, and running a
 * system command. The refusal cases come first. The TCPIP success case connects to a loopback
 * module and polls GetInfo until Result turns true. The system-command case runs a shell that
 * writes a file.
 */
using System.IO;
using PelteTor.DataDef;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    public class RestartFuncsTests
    {
        [Fact]
        public void TCPIP_RefusesWithoutAClientOrConnection()
        {
            var restart = new RestartFuncs(new RestartParams { Type = RestartType.TCPIP, Cmd = "RESTART" });

            // Without a client the refusal message differs from the one given once a client is set
            // but not connected, so the two checks tell the cases apart.
            Assert.False(restart.Restart());
            Assert.Equal("重启模块尚未初始化", restart.GetInfo().Information);
            restart.SetClient(new Transmitter());
            Assert.False(restart.Restart());
            Assert.Equal("当前模块未连接,无法重启", restart.GetInfo().Information);
        }

        [Fact]
        public void TCPIP_SendsTheCommandAndSucceedsAfterTheWait()
        {
            string received = null;
            // The module records the parameter of each RESTART it gets; Cmd "RESTART now" is
            // expected to arrive as command RESTART with parameter "now".
            ClientInterfaceTests.Module(out int port, "RESTART", param => { received = param; return null; });
            var client = new Transmitter();
            client.EventPeriodSend += (ref bool ret) => System.Threading.Thread.Sleep(50);
            client.Init("127.0.0.1", port);
            Assert.True(WaitFor(client.IsConnected));
            var restart = new RestartFuncs(new RestartParams { Type = RestartType.TCPIP, Cmd = "RESTART now", MaxWaitTime = 10 });
            restart.SetClient(client);

            Assert.True(restart.Restart());
            Assert.True(WaitFor(() => restart.GetInfo().Information.StartsWith("重启中")));
            // A second call while the restart is still in progress is refused.
            Assert.False(restart.Restart());
            // This poll allows 10000 ms rather than the default 5000.
            Assert.True(WaitFor(() => restart.GetInfo().Result, 10000));

            Assert.Equal("now", received);
            Assert.Equal("重启成功", restart.GetInfo().Information);
            Assert.Equal(100, restart.GetInfo().Percent);
            client.DeInit();
        }

        [Fact]
        public void SystemCmd_RunsTheCommandThenReportsSuccess()
        {
            string file = TempDir() + "restarted";
            // /bin/sh -c runs the quoted echo, so the file holds "done" once the command has run.
            var restart = new RestartFuncs(new RestartParams { Type = RestartType.SystemCmd, Cmd = "/bin/sh", Params = $"-c \"echo done > {file}\"", MaxWaitTime = 1 });

            Assert.True(restart.Restart());
            Assert.True(WaitFor(() => restart.GetInfo().Result));

            Assert.Equal("done", File.ReadAllText(file).Trim());
            // Once Result is true the restart is no longer marked as in progress.
            Assert.False(restart.GetInfo().IsRestarting);
        }
    }
}
