/*
 * Builds a view-state description of the instrument's method screen from the device status and
 * writes it to an XML file under the save path. It also copies per-module config files from the
 * library folder into the save path. InitModules_Step10 first adds the oven bind entries, then the
 * hide entries, then calls one helper per detector, inlet and column, then the valve-box and
 * auxiliary temperature helpers, and writes last. GetDevTypes reads the device type names from
 * file names. GetNameWithoutDevType uses them to name the copied files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public partial class ConfigManager
    {
        /// <summary>
        /// Result holds only the outcome of XmlWrite. On any exception the error is logged and its
        /// message goes to Info, leaving Result at its default. sysCfg is used only to compute
        /// mtdCfg.
        /// </summary>
        public RespMsg InitModules_Step10(DevCfgSysCfg sysCfg, DevCfgUsrCfg usrCfg)//初始化模块信息, 体现为系统配置文件信息
        {
            RespMsg ret = new RespMsg();
            try
            {
                var viewState = new ViewState();

                var status = usrCfg.Status;
                // SavePath is joined by plain concatenation, so it must end in a separator. For
                // example, "D:/Run/" gives "D:/Run/SysCfg/ViewMethodSet2.xml". The copy methods
                // below rely on the same rule.
                var methodPath = status.SavePath + "SysCfg/ViewMethodSet2.xml";

                var mtdCfg = CalMtdSysCfg(sysCfg, status);

                //炉膛信息更新到GridView中
                var ovenTherm = status.Therms.Find(a => a.Name == "炉膛温度");
                // List.Find returns null when no therm has exactly this name, so both oven entries
                // are skipped together.
                if (ovenTherm != null)
                {
                    UpdateViewItem(viewState.BindList, new ViewItem()
                    {
                        ctrlname = "GridOven",
                        element = "Column",
                        name = "炉膛温度",
                        subname = "最终温度"
                    });
                    UpdateViewItem(viewState.BindList, new ViewItem()
                    {
                        ctrlname = "CheckOvenOn",
                        element = "Checked",
                        name = "炉膛风扇",
                        subname = FindParamName(mtdCfg, "炉膛风扇", 0)
                    });
                }

                //隐藏不用的进样器与汽化室
                for (int i = 1; i < 3; i++)
                {
                    // With i = 1 and 2 this adds hide entries for groupInlet1, groupCol1,
                    // groupInlet2 and groupCol2. Index 0 is untouched, and all hide entries are
                    // added before the per-module helpers run.
                    UpdateViewItem(viewState.ViewList, new ViewItem()
                    {
                        ctrlname = $"groupInlet{i}",
                        element = "Visible",
                        mString = "false"
                    });
                    UpdateViewItem(viewState.ViewList, new ViewItem()
                    {
                        ctrlname = $"groupCol{i}",
                        element = "Visible",
                        mString = "false"
                    });
                }

                //隐藏FID
                for (int i = 1; i < 4; i++)
                {
                    // With i = 1 to 3 this hides groupFID1, groupFID2 and groupFID3.
                    UpdateViewItem(viewState.ViewList, new ViewItem()
                    {
                        ctrlname = $"groupFID{i}",
                        element = "Visible",
                        mString = "false"
                    });
                }

                //更新视图为程序方法
                for (int i = 0; i < status.Detectors.Count; i++)
                {
                    var det = status.Detectors[i];
                    UpdateMtdViewItem_Detector(mtdCfg, viewState, det);
                }

                for (int i = 0; i < status.Inlets.Count; i++)
                {
                    var inlet = status.Inlets[i];
                    UpdateMtdViewItem_Inlet(mtdCfg, viewState, inlet);
                }

                for (int i = 0; i < status.Columns.Count; i++)
                {
                    var column = status.Columns[i];
                    UpdateMtdViewItem_Column(mtdCfg, viewState, column);
                }

                List<string> vboxNames = new List<string>();
                List<string> auxNames = new List<string>();
                // Because of the else-if, a name containing the valve-box text goes only to
                // vboxNames, even if it also matches the auxiliary words. Names matching neither
                // are ignored. A null Name throws here and ends in the catch.
                foreach (var therm in status.Therms) //Vbox temps and Aux Commect Temp
                {
                    if (therm.Name.Contains("阀箱温度")) vboxNames.Add(therm.Name);
                    else if (therm.Name.Contains("辅助") || therm.Name.Contains("伴热")) auxNames.Add(therm.Name);
                }

                UpdateMtdViewItem_VBoxTemps(mtdCfg, viewState, vboxNames);
                UpdateMtdViewItem_AuxTemps(mtdCfg, viewState, auxNames);

                // This is the only step that produces the file, so an earlier exception means
                // nothing is written.
                ret.Result = mConfig.XmlWrite(methodPath, viewState, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                ret.Info = ex.Message;
            }
            return ret;
        }
        void InitModules_ShowInfo(string info)
        {
            Log.Info(info);
        }

        /// <summary>
        /// Directory.GetFiles throws if the folder is missing, and that is not caught here. A file
        /// "DevCfgSysCfg_A1.xml" yields "A1". Contains tests the whole returned path, not only the
        /// file name.
        /// </summary>
        public static List<string> GetDevTypes()//读取当前可用的仪器类型
        {
            var ret = new List<string>();
            var cfgFiles = Directory.GetFiles(mConfig.GetRootPath() + @"/SysCfg/DevConfigs/");
            foreach (var cfgFile in cfgFiles)
            {
                if (cfgFile.Contains("DevCfgSysCfg_"))
                {
                    ret.Add(Path.GetFileNameWithoutExtension(cfgFile).Replace("DevCfgSysCfg_", ""));
                }
            }
            return ret;
        }
        public static string GetNameWithoutDevType(string cfgfile)
        {
            var devtypes = GetDevTypes();
            // Sorts by descending length, so b.Length - a.Length puts "A10" before "A1".
            devtypes.Sort((a, b) => b.Length - a.Length);

            foreach (var devname in devtypes)
            {
                // This strips "_" plus each type name, so "Foo_A1.xml" becomes "Foo.xml". Longer
                // names go first, so "Foo_A10.xml" loses "_A10", not "_A1". The folder is listed
                // again on every call.
                if (cfgfile.Contains(devname))
                    cfgfile = cfgfile.Replace("_" + devname, "");
            }
            return cfgfile;
        }
        /// <summary>
        /// Exceptions from the copy propagate to the caller, unlike CopyAndGetUsrCfgPath. For
        /// example, SysCfgFile "Sub/Foo_A1.xml" with addinfo "2" becomes SavePath + "Sub/Foo2.xml".
        /// Every ".xml" in the name is replaced, not only the extension.
        /// </summary>
        string CopyAndGetSysCfgPath(DevCfgStatus status, DevCfgItem cfg, string addinfo = "")
        {
            if (string.IsNullOrWhiteSpace(cfg.SysCfgFile)) return "";//无相应的方法配置要求

            var savePath = status.SavePath;

            var destFileName = GetNameWithoutDevType(cfg.SysCfgFile).Replace(".xml", addinfo + ".xml");

            var destFile = savePath + destFileName;
            var destPath = Path.GetDirectoryName(destFile);

            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }

            // The source keeps the original name with the type suffix, while the destination uses
            // the stripped name. Passing true overwrites an existing file.
            File.Copy(mConfig.GetRootPath() + @"/SysCfg/DevConfigs/ConfigLib/" + cfg.SysCfgFile, destFile, true);
            return destFile;
        }
        /// <summary>
        /// Returns "" both when no user config is set and when the copy fails, so a caller cannot
        /// tell the two cases apart from the result.
        /// </summary>
        string CopyAndGetUsrCfgPath(DevCfgStatus status, DevCfgItem cfg, string addinfo = "")
        {
            if (string.IsNullOrWhiteSpace(cfg.UsrCfgFile)) return "";//无相应的方法配置要求
            try
            {
                var savePath = status.SavePath;

                var destFileName = GetNameWithoutDevType(cfg.UsrCfgFile).Replace(".xml", addinfo + ".xml");

                var destFile = savePath + destFileName;
                var destPath = Path.GetDirectoryName(destFile);

                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }

                File.Copy(mConfig.GetRootPath() + @"/SysCfg/DevConfigs/ConfigLib/" + cfg.UsrCfgFile, destFile, true);
                return destFile;
            }
            catch (Exception ex)
            {
                // Only the log records the failure; the method then falls through to return "".
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return "";
        }
    }
}
