/*
 * Reads the first device type's template and user XML files, redirects the user configuration's
 * save path, then runs ConfigManager steps 9 to 11 in order on the same two objects.
 */
using System;
using System.IO;
using PelteTor.Common;
using PelteTor.DataDef.DevConfig;

// Writes the first device type's configuration, panel view and method view into the folder
// given as the argument.
if (args.Length < 1)
{
    Console.WriteLine("usage: PelteTor.Example <output folder>");
    return 1;
}
// Throws if there is no device type; only the first one is used.
string devType = ConfigManager.GetDevTypes()[0];
string lib = mConfig.GetRootPath() + "/SysCfg/DevConfigs/";
var sysCfg = (DevCfgSysCfg)mConfig.XmlRead(lib + $"DevCfgSysCfg_{devType}.xml", typeof(DevCfgSysCfg));
var usrCfg = (DevCfgUsrCfg)mConfig.XmlRead(lib + $"DevCfgUsrCfg_{devType}.xml", typeof(DevCfgUsrCfg));
usrCfg.Status.SavePath = Path.GetFullPath(args[0]) + "/";

var manager = new ConfigManager();
var steps = new (string, Func<DevCfgSysCfg, DevCfgUsrCfg, PelteTor.DataDef.RespMsg>)[]
{
    ("Step9", manager.InitModules_Step9),
    ("Step10", manager.InitModules_Step10),
    ("Step11", manager.InitModules_Step11),
};
bool ok = true;
foreach (var (name, step) in steps)
{
    var rsp = step(sysCfg, usrCfg);
    Console.WriteLine($"{name}: Result={rsp.Result} Info={rsp.Info}");
    // Later steps still run after a failure, and any false result makes the exit code 1.
    ok &= rsp.Result;
}
return ok ? 0 : 1;
