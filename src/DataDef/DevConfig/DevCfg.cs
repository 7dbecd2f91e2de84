/*
 * Data classes that XmlSerializer reads from the DevCfgSysCfg_<type>.xml and
 * DevCfgUsrCfg_<type>.xml files: the templates a device type offers, and the instrument as
 * configured, whose items point to templates by name. Every list starts empty, so a file without
 * that element gives an empty list rather than null.
 */
using System.Collections.Generic;

namespace PelteTor.DataDef.DevConfig
{
    /// <summary>
    /// 仪器类型配置: the templates that a device type can use.
    /// </summary>
    public class DevCfgSysCfg
    {
        public List<DevCfgItem> Detectors { get; set; } = new List<DevCfgItem>();
        /// <summary>
        /// CreateModuleGases finds a template here by matching its Name to a configured
        /// controller's TypeName, then loads its SysCfgFile from the SysCfg/DevConfigs/ConfigLib
        /// folder.
        /// </summary>
        public List<DevCfgItem> Controllers { get; set; } = new List<DevCfgItem>();
        public List<DevCfgItem> Inlets { get; set; } = new List<DevCfgItem>();
        public List<DevCfgItem> MtdUIs { get; set; } = new List<DevCfgItem>();
        public List<DevCfgItem> UserUIs { get; set; } = new List<DevCfgItem>();
        public List<DevCfgItem> HistoryDataUIs { get; set; } = new List<DevCfgItem>();
        public List<DevCfgItem> BaseItems { get; set; } = new List<DevCfgItem>();
        public List<DevCfgItem> Plugins { get; set; } = new List<DevCfgItem>();
        /// <summary>
        /// 方法项模板, by channel type name
        /// </summary>
        public List<MtdItem> MtdItems { get; set; } = new List<MtdItem>();
    }

    /// <summary>
    /// Name is the key that a configured item's TypeName points to.
    /// </summary>
    public class DevCfgItem
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string SysCfgFile { get; set; } = "";
        public string UsrCfgFile { get; set; } = "";
    }

    /// <summary>
    /// 仪器用户配置: the instrument as the user set it up.
    /// </summary>
    public class DevCfgUsrCfg
    {
        public DevCfgStatus Status { get; set; } = new DevCfgStatus();
    }

    public class DevCfgStatus
    {
        /// <summary>
        /// Program sets this to an absolute folder path ending in '/'.
        /// </summary>
        public string SavePath { get; set; } = "";
        public string CfgName { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string DeviceDllName { get; set; } = "";
        public string MethodName { get; set; } = "";
        public string UsrTableName { get; set; } = "";
        public string HistoryTableName { get; set; } = "";
        public string UserUIText { get; set; } = "";
        public bool UseChroma { get; set; }
        public bool HasPlotUI { get; set; }
        public bool HasChromUI { get; set; }
        public bool HasUserUI { get; set; }
        public bool HasHistoryUI { get; set; }
        public bool HasDeviceUI { get; set; }
        public bool ShowUserUI { get; set; }
        public bool ShowDeviceUI { get; set; }
        public List<ControlStatus> CurrentDevCtrls { get; set; } = new List<ControlStatus>();
        public List<DevCfgItemStatus> Detectors { get; set; } = new List<DevCfgItemStatus>();
        public List<DevCfgItemStatus> Inlets { get; set; } = new List<DevCfgItemStatus>();
        public List<DevCfgItemStatus> Controllers { get; set; } = new List<DevCfgItemStatus>();
        public List<DevCfgItemStatus> Columns { get; set; } = new List<DevCfgItemStatus>();
        /// <summary>
        /// Therms, EPCChans and GPIOs, in that order, are the channels that CalMtdSysCfg turns into
        /// method items; it reads none of the other lists.
        /// </summary>
        public List<DevCfgItemStatus> Therms { get; set; } = new List<DevCfgItemStatus>();
        public List<DevCfgItemStatus> EPCChans { get; set; } = new List<DevCfgItemStatus>();
        public List<DevCfgItemStatus> GPIOs { get; set; } = new List<DevCfgItemStatus>();
        public List<DevCfgItemStatus> Plugins { get; set; } = new List<DevCfgItemStatus>();
    }

    /// <summary>
    /// Name is matched as a prefix of method item names when a module's grid columns are built, so
    /// a module named "A" also picks up the items of one named "AB". ID goes into control names
    /// such as "groupFID&lt;ID&gt;".
    /// </summary>
    public class DevCfgItemStatus
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Matched against a template's Name in both DevCfgSysCfg.Controllers and MtdItems.
        /// </summary>
        public string TypeName { get; set; } = "";
        public string ID { get; set; } = "";
        public string IPPort { get; set; } = "";
    }
}
