/*
 * Data classes for the system control configuration: raw data names, the module list, ready names
 * and a result wait time.
 */
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 系统控制配置
    /// </summary>
    public class SysCtrlSysCfg
    {
        public List<string> RawDataName { get; set; } = new List<string>();
        public List<ModuleItem> Modules { get; set; } = new List<ModuleItem>();
        public List<string> ReadyNameList { get; set; } = new List<string>();
        public int ResultWaitTime { get; set; }
    }

    /// <summary>
    /// Carries the same four template fields as DevCfgItem, plus an Available flag.
    /// </summary>
    public class ModuleItem
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string SysCfgFile { get; set; } = "";
        public string UsrCfgFile { get; set; } = "";
        public bool Available { get; set; }
    }
}
