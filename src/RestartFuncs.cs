/*
 * Restarts an external module and records progress in a status object that callers poll.
 * RestartParams picks the method: either a command sent over a connected client followed by
 * polling for reconnection, or, on Linux, running a program with arguments followed by a fixed
 * wait. Restart marks a restart as running and moves the work to a background task, so its return
 * value only says whether the restart was started. The percent, message and outcome are read later
 * through GetInfo. SetClient must be called before a TCPIP restart, and Restart is refused while
 * IsRestarting is set.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 模块重启
    /// </summary>
    public class RestartParams
    {
        /// <summary>
        /// 重启方式，TCPIP/SysCmd，需要重启的模块必须处于连接状态
        /// 如果是上位机外部启动检测到重启模块重启后重连了失败则自行重启
        /// </summary>
        public RestartType Type { get; set; }
        /// <summary>
        /// 重启指令，TCPIP模式需要模块实现重启接口，命令字可任意设置，系统命令模式需要提供脚本命令
        /// </summary>
        public string Cmd { get; set; } = "";
        /// <summary>
        /// 重启参数，可以是指令字或者对应参数
        /// </summary>
        public string Params { get; set; } = "";
        /// <summary>
        /// 重启最大等待时间，单位秒，默认30秒
        /// </summary>
        public int MaxWaitTime { get; set; } = 30;
    }
    public class RestartFuncs
    {
        private ClientInterface _client;
        private RestartParams _params;
        /// <summary>
        /// GetInfo returns this same instance and the background task keeps writing to it, so
        /// callers holding it see its fields change as the restart runs.
        /// </summary>
        private RestartInfo _restartInfo = new RestartInfo();
        private PelteTorLocalizer Localizer = new PelteTorLocalizer(typeof(RestartFuncs));

        public RestartFuncs(RestartParams p)
        {
            _params = p;
        }
        public void SetClient(ClientInterface client)
        {
            _client = client;
        }
        public bool Restart()
        {
            if (_restartInfo.IsRestarting)
            {
                Log.Error(_restartInfo.Information = Localizer["当前模块正在重启，请等待"]);
                return false;
            }
            // Percent is reset before dispatch so that the progress of an earlier run is not
            // shown.
            _restartInfo.Percent = 0;
            _restartInfo.IsRestarting = true;
            Log.Error(_restartInfo.Information = Localizer["当前模块开始重启"]);
            switch (_params.Type)
            {
                case RestartType.TCPIP:
                    return RestartByTCPIP();
                case RestartType.SystemCmd:
                    return RestartBySysCmd();
                default:
                    return false;
            }

        }
        /// <summary>
        /// 查询重启状态
        /// </summary>
        public RestartInfo GetInfo()
        {
            return _restartInfo;
        }
        private bool RestartByTCPIP()
        {
            if (_client == null)
            {
                Log.Error(_restartInfo.Information = Localizer["重启模块尚未初始化"]);
                _restartInfo.IsRestarting = false;
                _restartInfo.Result = false;
                return false;
            }
            if (!_client.IsConnected())
            {
                Log.Error(_restartInfo.Information = Localizer["当前模块未连接,无法重启"]);
                _restartInfo.IsRestarting = false;
                _restartInfo.Result = false;
                return false;
            }
            // Returns at once; true means only that sending the command has been handed to the
            // background task.
            Task.Run(TaskRestartByTCPIP);
            return true;
        }
        private void TaskRestartByTCPIP()
        {
            try
            {
                _client.SendData(_params.Cmd);
                Log.Info("Send restart comand:" + _params.Cmd);
                // Checks once per second for MaxWaitTime seconds, with Percent = i*100/maxWait:
                // for 30 seconds it goes 0, 3, 6 and so on up to 96. The connection is not checked
                // until i passes 5. A MaxWaitTime of 0 or less skips the loop and times out at
                // once.
                for (int maxWait = _params.MaxWaitTime, i = 0; i < maxWait; i++)
                {
                    Thread.Sleep(1000);
                    _restartInfo.Information = string.Format(Localizer["重启中,已等待{0}秒"],i);
                    _restartInfo.Percent = i * 100 / maxWait;
                    if (i > 5 && _client.IsConnected())
                    {
                        _restartInfo.Information = Localizer["重启成功"];
                        _restartInfo.IsRestarting = false;
                        _restartInfo.Percent = 100;
                        _restartInfo.Result = true;
                        return;
                    }
                }
                // On timeout Percent shows 100, but Result is set false below.
                _restartInfo.Information = Localizer["重启超时,请尝试关机重启"];
                _restartInfo.Percent = 100;

            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
                _restartInfo.Information = Localizer["重启失败,原因"] + ":" + e.Message;
            }
            // Reached after a timeout or an exception; a successful reconnection returns earlier.
            _restartInfo.IsRestarting = false;
            _restartInfo.Result = false;
        }
        private bool RestartBySysCmd()
        {
            // No client or connection is needed, so this path always reports that the restart
            // started.
            Task.Run(TaskRestartBySysCmd);
            return true;
        }
        private void TaskRestartBySysCmd()
        {
            try
            {
                if (OperatingSystem.IsLinux())
                {
                    var process = new Process();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = false;
                    // Standard error is read asynchronously into a handler that ignores it, which
                    // keeps the child process from stalling on a full error pipe.
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                    process.StartInfo.FileName = _params.Cmd;
                    process.StartInfo.Arguments = _params.Params;
                    process.EnableRaisingEvents = true;
                    process.ErrorDataReceived += Process_ErrorDataReceived;
                    Log.Info("Start to run command " + _params.Cmd + " " + _params.Params);
                    process.Start();
                    process.BeginErrorReadLine();
                    // The command must finish before the fixed wait begins.
                    process.WaitForExit();
                    process.Close();
                }

                // Waits the full MaxWaitTime without checking the module; reaching the end is
                // reported as success.
                for (int maxWait = _params.MaxWaitTime, i = 0; i < maxWait; i++)
                {
                    Thread.Sleep(1000);
                    _restartInfo.Information = string.Format(Localizer["重启中,已等待{0}秒"],i);
                    _restartInfo.Percent = i * 100 / maxWait;
                }

                _restartInfo.Information = Localizer["重启成功"];
                _restartInfo.IsRestarting = false;
                _restartInfo.Percent = 100;
                _restartInfo.Result = true;
                return;
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
                _restartInfo.Information = Localizer["重启失败,原因"] + ":" + e.Message;
            }
            _restartInfo.IsRestarting = false;
            _restartInfo.Result = false;
        }

        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {

        }
    }
}
