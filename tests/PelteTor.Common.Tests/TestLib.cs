/*
 * Shared helpers for the tests: a fresh temporary folder per call, sample device configs read from
 * the demo XML files under the root path, XPath lookups, a free loopback port and a polling wait.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using PelteTor.DataDef.DevConfig;

namespace PelteTor.Common.Tests
{
    /// <summary>
    /// Shared test helpers: temporary folders, the sample device type and XML look-ups.
    /// </summary>
    static class TestLib
    {
        public static string TempDir()
        {
            // The trailing "/" lets callers append a file name directly, as in TempDir() +
            // "test.db".
            string dir = Path.Combine(Path.GetTempPath(), "pelte" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static DevCfgSysCfg SampleSysCfg()
        {
            return mConfig.XmlRead<DevCfgSysCfg>(mConfig.GetRootPath() + "/SysCfg/DevConfigs/DevCfgSysCfg_DemoGC.xml", false);
        }

        public static DevCfgUsrCfg SampleUsrCfg(string savePath)
        {
            var usrCfg = mConfig.XmlRead<DevCfgUsrCfg>(mConfig.GetRootPath() + "/SysCfg/DevConfigs/DevCfgUsrCfg_DemoGC.xml", false);
            // Points the save path at the caller's folder, so tests write their output there.
            usrCfg.Status.SavePath = savePath;
            return usrCfg;
        }

        public static DevCfgItemStatus Item(string name, string type, string id = "", string ipport = "")
        {
            return new DevCfgItemStatus { Name = name, TypeName = type, ID = id, IPPort = ipport };
        }

        /// <summary>
        /// The text of the first node xpath selects, or null.
        /// </summary>
        public static string Xml(string file, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.SelectSingleNode(xpath)?.InnerText;
        }

        public static int XmlCount(string file, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            // Zero when nothing matches.
            return doc.SelectNodes(xpath).Count;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the caller can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Checks cond every 20 ms and returns true as soon as it holds, or false once ms have
        /// passed. Cond is always checked at least once, so ms = 0 still gives one try.
        /// </summary>
        public static bool WaitFor(Func<bool> cond, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }
    }
}
