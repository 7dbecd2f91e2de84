using System;
using System.Collections.Generic;
using System.Xml;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public partial class ConfigManager
    {
        ControlStatus CreateControlStatus(string name, bool visible, string text, string binding)
        {
            return new ControlStatus { Name = name, Visible = visible, Text = text, Binding = binding };
        }

        /// <summary>
        /// Replaces the entry with the same ctrlname, element and name, or appends item.
        /// </summary>
        public static void UpdateViewItem(List<ViewItem> list, ViewItem item)
        {
            int idx = list.FindIndex(a => a.ctrlname == item.ctrlname && a.element == item.element && a.name == item.name);
            if (idx < 0)
            {
                list.Add(item);
            }
            else
            {
                list[idx] = item;
            }
        }

        /// <summary>
        /// Packs bus, category, type and id into one decimal number: bus*10000 + category*1000 +
        /// type*100 + id.
        /// </summary>
        public static int GetModuleID(int bus, int id, ModuleCategory category, int type)
        {
            return bus * 10000 + (int)category * 1000 + type * 100 + id;
        }

        /// <summary>
        /// One gas per EPC channel slot of the controller's template, named "&lt;controller&gt;&lt;slot&gt;载气"
        /// and with the channel id Step11 looks up, "&lt;controller&gt;C&lt;slot&gt;".
        /// </summary>
        List<DevCfgItemStatus> CreateModuleGases(DevCfgSysCfg sysCfg, DevCfgItemStatus ctrler)
        {
            var gases = new List<DevCfgItemStatus>();
            var itemcfg = sysCfg.Controllers.Find(a => a.Name == ctrler.TypeName);
            XmlDocument doc = new XmlDocument();
            doc.Load(mConfig.GetRootPath() + @"/SysCfg/DevConfigs/ConfigLib/" + itemcfg.SysCfgFile);
            int slots = doc.SelectNodes("//EPCList/EPCChanSysCfg").Count;
            for (int i = 1; i <= slots; i++)
            {
                gases.Add(new DevCfgItemStatus { Name = $"{ctrler.Name}{i}载气", ID = $"{ctrler.Name}C{i}" });
            }
            return gases;
        }

        /// <summary>
        /// One method item per temperature zone, EPC channel and GPIO, named as the channel, with
        /// the parameters of the method-item template named as the channel's type. A channel whose
        /// type has no template gets no item.
        /// </summary>
        MtdSysCfg CalMtdSysCfg(DevCfgSysCfg sysCfg, DevCfgStatus status)
        {
            var cfg = new MtdSysCfg();
            var chans = new List<DevCfgItemStatus>();
            chans.AddRange(status.Therms);
            chans.AddRange(status.EPCChans);
            chans.AddRange(status.GPIOs);
            foreach (var chan in chans)
            {
                var tmp = sysCfg.MtdItems.Find(a => a.Name == chan.TypeName);
                if (tmp != null)
                {
                    var item = new MtdItem { Name = chan.Name };
                    tmp.Params.ForEach(a => item.Params.Add(new MtdParam { Name = a.Name, Value = a.Value }));
                    cfg.List.Add(item);
                }
            }
            return cfg;
        }

        RespMsg UpdateMtdViewItem_Detector(MtdSysCfg mtdCfg, ViewState cfg, DevCfgItemStatus det)
        {
            return UpdateMtdViewItem_Module(mtdCfg, cfg, "FID", det);
        }

        RespMsg UpdateMtdViewItem_Inlet(MtdSysCfg mtdCfg, ViewState cfg, DevCfgItemStatus inlet)
        {
            return UpdateMtdViewItem_Module(mtdCfg, cfg, "Inlet", inlet);
        }

        RespMsg UpdateMtdViewItem_Column(MtdSysCfg mtdCfg, ViewState cfg, DevCfgItemStatus column)
        {
            return UpdateMtdViewItem_Module(mtdCfg, cfg, "Col", column);
        }

        /// <summary>
        /// Shows "group&lt;tag&gt;&lt;ID&gt;" with the module's name and binds "Grid&lt;tag&gt;&lt;ID&gt;" with one
        /// column per method item whose name starts with the module's name.
        /// </summary>
        private RespMsg UpdateMtdViewItem_Module(MtdSysCfg mtdCfg, ViewState cfg, string tag, DevCfgItemStatus module)
        {
            RespMsg rsp = new RespMsg();
            try
            {
                UpdateViewItem(cfg.ViewList, new ViewItem
                {
                    ctrlname = $"group{tag}{module.ID}",
                    element = "Visible",
                    mString = "true"
                });
                UpdateViewItem(cfg.ViewList, new ViewItem
                {
                    ctrlname = $"group{tag}{module.ID}",
                    element = "Text",
                    mString = module.Name
                });
                foreach (var item in mtdCfg.List.FindAll(a => a.Name.StartsWith(module.Name)))
                {
                    UpdateViewItem(cfg.BindList, new ViewItem
                    {
                        ctrlname = $"Grid{tag}{module.ID}",
                        element = "Column",
                        name = item.Name,
                        subname = FindParamName(mtdCfg, item.Name, 0)
                    });
                }
                rsp.Result = true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                rsp.Info = e.Message;
            }
            return rsp;
        }

        public static RespMsg UpdateMtdViewItem_VBoxTemps(MtdSysCfg mtdCfg, ViewState cfg, List<string> VBoxTemps)
        {
            return UpdateMtdViewItem_Slots(mtdCfg, cfg, "VBoxTemp", VBoxTemps);
        }

        public static RespMsg UpdateMtdViewItem_AuxTemps(MtdSysCfg mtdCfg, ViewState cfg, List<string> AuxTemps)
        {
            return UpdateMtdViewItem_Slots(mtdCfg, cfg, "AuxT", AuxTemps);
        }

        /// <summary>
        /// The four fixed slots of the method view: a slot with a name binds "Grid&lt;tag&gt;&lt;i&gt;",
        /// a slot without one loses every binding whose control name contains its tag.
        /// </summary>
        private static RespMsg UpdateMtdViewItem_Slots(MtdSysCfg mtdCfg, ViewState cfg, string tag, List<string> names)
        {
            RespMsg rsp = new RespMsg();
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    if (names.Count > i)
                    {
                        UpdateViewItem(cfg.BindList, new ViewItem
                        {
                            ctrlname = $"Grid{tag}{i + 1}",
                            element = "Column",
                            name = names[i],
                            subname = FindParamName(mtdCfg, names[i], 0)
                        });
                    }
                    else
                    {
                        cfg.BindList.RemoveAll((ViewItem a) => a.ctrlname.Contains($"{tag}{i + 1}"));
                    }
                }
                rsp.Result = true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                rsp.Info = e.Message;
            }
            return rsp;
        }
    }
}
