/*
 * Builds a device's on-disk configuration from a catalogue of module templates (syscfg) and a
 * user's selection (usrCfg.Status). For each selected detector and controller it copies a template
 * config pair and then rewrites names, IDs, ModuleIds, addresses and channel slots in that XML.
 * Next it copies device-level files into Status.SavePath and trims shared base modules to the real
 * detector, controller and inlet counts. It then writes the method config, merges every ErrorCfg
 * into ErrorSysCfg.xml, and fills the main form, overview table, system-control module list,
 * default integration files and plugin folders. The steps run in a fixed order inside one try
 * block, so the first exception skips all later steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public partial class ConfigManager
    {
        /// <summary>
        /// Runs every configuration step in sequence. Result is set true only when the last step
        /// finishes. Any exception stops the remaining steps, is logged, and its message is
        /// returned in Info.
        /// </summary>
        public RespMsg InitModules_Step11(DevCfgSysCfg syscfg, DevCfgUsrCfg usrCfg)
        {
            RespMsg res = new RespMsg();
            // A single try covers all steps, so a failed lookup or a missing file in any section
            // ends the whole run.
            try
            {
                InitModules_ShowInfo("开始配置");
                // Status holds the user's chosen modules: detectors, controllers, channels,
                // inlets, columns and output flags. Every section below reads from it.
                var status = usrCfg.Status;
                InitModules_ShowInfo("---------------配置检测器---------------");
                //检测器配置
                for (var i = 0; i < status.Detectors.Count; i++)
                {
                    var item = status.Detectors[i];
                    // The catalogue entry is matched by TypeName. If nothing matches, the first
                    // use of itemcfg.Type throws, and the outer catch ends the run.
                    var itemcfg = syscfg.Detectors.Find(a => a.Name == item.TypeName);
                    int itemtype = i;
                    // Takes the first DET_TYPE description that occurs anywhere inside the
                    // detector name and uses its enum value as the type code. If no description
                    // occurs in the name, the loop index i is kept as the code.
                    var detname = EnumExtension.GetDescs<DET_TYPE>().FirstOrDefault(item.Name.Contains);
                    if (!string.IsNullOrEmpty(detname))
                    {
                        itemtype = (int)EnumExtension.ParseFromDesc<DET_TYPE>(detname);
                    }
                    string moduleId = "";
                    // The module ID's first argument is 2 when the address text contains "9002"
                    // anywhere, and 1 otherwise. This is a plain substring test, not a parsed port
                    // comparison.
                    if (item.IPPort.Contains("9002"))
                    {
                        // item.ID must be numeric text, because Convert.ToInt32 throws on anything
                        // else.
                        moduleId = GetModuleID(2, Convert.ToInt32(item.ID), ModuleCategory.检测器, itemtype).ToString();
                    }
                    else
                    {
                        moduleId = GetModuleID(1, Convert.ToInt32(item.ID), ModuleCategory.检测器, itemtype).ToString();
                    }

                    // The 1-based position (i + 1) is passed as a suffix, so two detectors of the
                    // same type get separate copies of the template files.
                    var SysCfgPath = CopyAndGetSysCfgPath(status, itemcfg, $"{i + 1}");
                    var UsrCfgPath = CopyAndGetUsrCfgPath(status, itemcfg, $"{i + 1}");
                    // An empty IPPort leaves the template's IP and Port untouched. Otherwise the
                    // text must contain a colon, or ipport[1] is out of range.
                    if (item.IPPort != "")
                    {
                        var ipport = item.IPPort.Split(new char[] { ':' });
                        // The text before the first colon becomes //IP and the piece after it
                        // becomes //Port. Each SetXmlStr call writes the value into the copied sys
                        // config.
                        mConfig.SetXmlStr(SysCfgPath, "//IP", ipport[0]);
                        mConfig.SetXmlStr(SysCfgPath, "//Port", ipport[1]);
                    }
                    // The Type checks form an else-if chain, so only the first Type family the
                    // text contains is applied. A type matching none of these families keeps only
                    // the address and the copied files.
                    if (itemcfg.Type.Contains("F6800"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        // The template's default name text is swapped for the user's detector
                        // name. The "D1" ID text is swapped for "D" plus the real ID.
                        mConfig.ReplaceXmlStr(SysCfgPath, "FID(1)", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D1", $"D{item.ID}");
                        // The ModuleId is written both at the module root and on every ErrorCfg
                        // entry. This puts the same ID on the error entries that are merged into
                        // ErrorSysCfg.xml later.
                        mConfig.SetXmlStr(SysCfgPath, "/F6800SysCfg/ModuleId", moduleId);
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", moduleId);

                        // The detector's heater is found by the naming rule: a therm whose name is
                        // the detector name followed by 温度.
                        var detTherm = status.Therms.Find(a => a.Name == item.Name + "温度");
                        if (detTherm != null)
                        {
                            // Picks the first controller whose name appears inside the therm's ID.
                            // The ID is expected to start with the owning controller's name, such
                            // as "{ctrl}H3". The template's internal temperature-control source
                            // name is then replaced with that controller.
                            var ctrl = status.Controllers.Find(a => detTherm.ID.Contains(a.Name));
                            if (ctrl != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将点火温度的来源名称改为{ctrl.Name}");
                                mConfig.ReplaceXmlStr(SysCfgPath, "仪器内部温控", ctrl.Name);
                            }
                        }
                    }
                    else if (itemcfg.Type.Contains("F6200"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "NPD(1)", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D1", $"D{item.ID}");
                        mConfig.SetXmlStr(SysCfgPath, "/F6200SysCfg/ModuleId", moduleId);
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", moduleId);

                        var detTherm = status.Therms.Find(a => a.Name == item.Name + "温度");
                        if (detTherm != null)
                        {
                            var ctrl = status.Controllers.Find(a => detTherm.ID.Contains(a.Name));
                            if (ctrl != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将NPD温度的来源名称改为{ctrl.Name}");
                                mConfig.ReplaceXmlStr(SysCfgPath, "仪器内部温控", ctrl.Name);
                            }
                        }
                    }
                    else if (itemcfg.Type.Contains("T6800"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "TCD(1)", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D1", $"D{item.ID}");
                        mConfig.SetXmlStr(SysCfgPath, "/T6800SysCfg/ModuleId", moduleId);
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", moduleId);

                        // Looks for the carrier or reference-gas EPC channel named after the
                        // detector. The owning controller is found through its ID, in the same way
                        // as for the heater above.
                        var tcdFlow = status.EPCChans.Find(a => a.Name == item.Name + "参考气" || a.Name == item.Name + "载气");
                        if (tcdFlow != null)
                        {
                            var ctrl = status.Controllers.Find(a => tcdFlow.ID.Contains(a.Name));
                            if (ctrl != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将TCD参考气的来源名称改为{ctrl.Name}");
                                mConfig.ReplaceXmlStr(SysCfgPath, "EPC模块", ctrl.Name);
                                // The template's default reference-gas name is replaced with the
                                // actual flow channel's name, which may be the carrier-gas
                                // channel.
                                mConfig.ReplaceXmlStr(SysCfgPath, item.Name + "参考气", tcdFlow.Name);
                            }
                        }
                    }
                    else if (itemcfg.Type.Contains("E6800"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "ECD(1)", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D1", $"D{item.ID}");
                        mConfig.SetXmlStr(SysCfgPath, "/E6800SysCfg/ModuleId", moduleId);
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", moduleId);
                    }
                    else if (itemcfg.Type.Contains("P6800"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "PDD(1)", item.Name);

                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D1", $"D{item.ID}");
                        mConfig.SetXmlStr(SysCfgPath, "/P6800SysCfg/ModuleId", moduleId);
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", moduleId);

                        // This branch requires an EPC channel named after the detector with 载气,
                        // and a GPIO named with 开关, each owned by a listed controller. These
                        // lookups are used without a null check, so a missing one throws into the
                        // outer catch.
                        var epcchan = status.EPCChans.Find(a => a.Name == item.Name + "载气");
                        var ctrl = status.Controllers.Find(a => epcchan.ID.Contains(a.Name));

                        // Here the links go into the user config, not the sys config. They record
                        // which controller and which channel feed this detector.
                        mConfig.SetXmlStr(UsrCfgPath, "/P6800UsrCfg/EPCName", ctrl.Name);
                        mConfig.SetXmlStr(UsrCfgPath, "/P6800UsrCfg/EPCChanName", epcchan.Name);

                        var iochan = status.GPIOs.Find(a => a.Name == item.Name + "开关");
                        var ctrlIO = status.Controllers.Find(a => iochan.ID.Contains(a.Name));
                        mConfig.SetXmlStr(UsrCfgPath, "/P6800UsrCfg/CtrlName", ctrlIO.Name);
                        mConfig.SetXmlStr(UsrCfgPath, "/P6800UsrCfg/CtrlIOName", iochan.Name);
                    }

                    InitModules_ShowInfo($"{item.Name}配置完成");
                }

                InitModules_ShowInfo("---------------配置控制器---------------");
                //控制器配置
                for (var i = 0; i < status.Controllers.Count; i++)
                {
                    var item = status.Controllers[i];
                    // The controller loop mirrors the detector loop. It matches the catalogue
                    // entry by TypeName and copies the files with a 1-based suffix, then writes
                    // the address in the same way.
                    var itemcfg = syscfg.Controllers.Find(a => a.Name == item.TypeName);
                    var SysCfgPath = CopyAndGetSysCfgPath(status, itemcfg, $"{i + 1}");
                    var UsrCfgPath = CopyAndGetUsrCfgPath(status, itemcfg, $"{i + 1}");
                    if (item.IPPort != "")
                    {
                        var ipport = item.IPPort.Split(new char[] { ':' });
                        mConfig.SetXmlStr(SysCfgPath, "//IP", ipport[0]);
                        mConfig.SetXmlStr(SysCfgPath, "//Port", ipport[1]);
                    }
                    // The G6800, P60040 and P2000 checks are separate ifs, not an else-if chain. A
                    // Type containing more than one of these strings would run more than one
                    // block.
                    if (itemcfg.Type.Contains("G6800"))
                    {
                        //这里匹配一下值结果
                        var epctype = i;
                        // Derives the EPC type code the same way as the detector type: the first
                        // matching EPC_TYPE description, or the loop index i when none matches.
                        var epcname = EnumExtension.GetDescs<EPC_TYPE>().FirstOrDefault(item.Name.Contains);
                        if (!string.IsNullOrEmpty(epcname))
                        {
                            epctype = (int)EnumExtension.ParseFromDesc<EPC_TYPE>(epcname);
                        }
                        string moduleId = "";
                        if (item.IPPort.Contains("9002"))
                        {
                            moduleId = GetModuleID(2, Convert.ToInt32(item.ID), ModuleCategory.控制器, epctype).ToString();
                        }
                        else
                        {
                            moduleId = GetModuleID(1, Convert.ToInt32(item.ID), ModuleCategory.控制器, epctype).ToString();
                        }

                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "EPC_M1", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D1", $"D{item.ID}");
                        mConfig.SetXmlStr(SysCfgPath, "/G6800SysCfg/ModuleId", moduleId);
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", moduleId);

                        // A G6800 has three channel slots. The code looks for the channel IDs
                        // "{name}C1" to "{name}C3" and maps them to the 1-based EPCChanSysCfg
                        // positions.
                        for (var epcchan = 0; epcchan < 3; epcchan++)
                        {
                            var epc = status.EPCChans.Find(a => a.ID == $"{item.Name}C{epcchan + 1}");
                            if (epc == null)
                            {
                                // A slot with no configured channel is marked Ignored, not
                                // removed, so the positions of the other slots stay fixed.
                                mConfig.SetXmlStr(SysCfgPath, $"/G6800SysCfg/EPCList/EPCChanSysCfg[{epcchan + 1}]/@Ignored", "true");
                            }
                            else
                            {
                                mConfig.SetXmlStr(SysCfgPath, $"/G6800SysCfg/EPCList/EPCChanSysCfg[{epcchan + 1}]/@Name", epc.Name);
                            }
                        }
                    }
                    if (itemcfg.Type.Contains("P60040"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "仪器内部温控", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D5", $"D{item.ID}");
                        // The ModuleId is built from text, not from GetModuleID. It is "4"
                        // followed by the controller index; for example, i = 1 gives "41".
                        mConfig.SetXmlStr(SysCfgPath, "/P60040SysCfg/ModuleId", $"4{i}");
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", $"4{i}");
                        // The loop counts down from H11 to H0. This way, 温区11 and 温区10 are
                        // replaced before 温区1, which is a prefix of both. A plain text replacement
                        // of 温区1 therefore cannot hit them.
                        for (var index = 11; index >= 0; index--)
                        {
                            var ther = status.Therms.Find(a => a.ID == $"{item.Name}H{index}");
                            if (ther != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将H{index}名称改为{ther.Name}");
                                mConfig.ReplaceXmlStr(SysCfgPath, $"温区{index}", ther.Name);//修改名称
                                // The therm entry is matched by its id attribute and un-ignored.
                                // Only heaters the user configured become active.
                                mConfig.SetXmlStr(SysCfgPath, $"/P60040SysCfg/ThermList/ThermSysCfg[@id='{index}']/@name", ther.Name);//修改名称
                                mConfig.SetXmlStr(SysCfgPath, $"/P60040SysCfg/ThermList/ThermSysCfg[@id='{index}']/@ignored", "false");
                            }
                        }
                        // The valves V0 to V6 map by id attribute to the ValveSysCfg entries.
                        // Their names are set and the entries are un-ignored.
                        for (var index = 0; index < 7; index++)
                        {
                            var gpio = status.GPIOs.Find(a => a.ID == $"{item.Name}V{index}");
                            if (gpio != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将V{index}名称改为{gpio.Name}");
                                mConfig.SetXmlStr(SysCfgPath, $"/P60040SysCfg/ValveList/ValveSysCfg[@id='{index}']/@name", gpio.Name);
                                mConfig.SetXmlStr(SysCfgPath, $"/P60040SysCfg/ValveList/ValveSysCfg[@id='{index}']/@ignored", "false");
                            }
                        }
                        // The outputs Out1 to Out3 and OutExt1 to OutExt7 are named in the user
                        // config. Each is matched by its IO attribute, such as GPIO_OUT2 or
                        // GPIO_OUTExt_5.
                        for (var index = 0; index < 3; index++)
                        {
                            var gpio = status.GPIOs.Find(a => a.ID == $"{item.Name}Out{index + 1}");
                            if (gpio != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将Out{index + 1}名称改为{gpio.Name}");
                                mConfig.SetXmlStr(UsrCfgPath, $"/P60040UsrCfg/GPIOList/GPIOUsrCfg[@IO='GPIO_OUT{index + 1}']/@Name", gpio.Name);
                            }
                        }
                        for (var index = 0; index < 7; index++)
                        {
                            var gpio = status.GPIOs.Find(a => a.ID == $"{item.Name}OutExt{index + 1}");
                            if (gpio != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将Out{index + 1}名称改为{gpio.Name}");
                                mConfig.SetXmlStr(UsrCfgPath, $"/P60040UsrCfg/GPIOList/GPIOUsrCfg[@IO='GPIO_OUTExt_{index + 1}']/@Name", gpio.Name);
                            }
                        }
                    }
                    if (itemcfg.Type.Contains("P2000"))
                    {
                        InitModules_ShowInfo($"{item.Name}将配置中名称改为{item.Name}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "仪器控制模块", item.Name);//修改名称
                        InitModules_ShowInfo($"{item.Name}将配置中ID改为D{item.ID}");
                        mConfig.ReplaceXmlStr(SysCfgPath, "D5", $"D{item.ID}");
                        // The P2000 ModuleId is "200" followed by the index; for example, i = 2
                        // gives "2002".
                        mConfig.SetXmlStr(SysCfgPath, "/P2000SysCfg/ModuleId", $"200{i}");
                        mConfig.SetXmlStrList(SysCfgPath, "//ErrorList/ErrorCfg/@ModuleId", $"200{i}");

                        // On the P2000, the heaters H0 to H5 use ThermSysCfg ids 6 to 11 (index +
                        // 6). The pressure zones below use ids 0 to 5. For example, H2 names the
                        // entry with id 6 + 2 = 8.
                        for (var index = 0; index < 6; index++)
                        {
                            var ther = status.Therms.Find(a => a.ID == $"{item.Name}H{index}");
                            if (ther != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将H{index}名称改为{ther.Name}");
                                mConfig.ReplaceXmlStr(SysCfgPath, $"温区{index}", ther.Name);//修改名称
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ThermList/ThermSysCfg[@id='{index + 6}']/@name", ther.Name);//修改名称
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ThermList/ThermSysCfg[@id='{index + 6}']/@ignored", "false");
                            }
                        }
                        // The pressure channels P0 to P5 come from EPCChans but are written into
                        // the same ThermList, at ids 0 to 5.
                        for (var index = 0; index < 6; index++)
                        {
                            var ther = status.EPCChans.Find(a => a.ID == $"{item.Name}P{index}");
                            if (ther != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将P{index}名称改为{ther.Name}");
                                mConfig.ReplaceXmlStr(SysCfgPath, $"压区{index}", ther.Name);//修改名称
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ThermList/ThermSysCfg[@id='{index}']/@name", ther.Name);//修改名称
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ThermList/ThermSysCfg[@id='{index}']/@ignored", "false");
                            }
                        }
                        // The P2000 has eight valve slots, V0 to V7. Each one found gets a name,
                        // is un-ignored, and gets a duty value.
                        for (var index = 0; index < 8; index++)
                        {
                            var gpio = status.GPIOs.Find(a => a.ID == $"{item.Name}V{index}");
                            if (gpio != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将V{index}名称改为{gpio.Name}");
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ValveList/ValveSysCfg[@id='{index}']/@name", gpio.Name);
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ValveList/ValveSysCfg[@id='{index}']/@ignored", "false");

                                // Duty is 40 when the GPIO's TypeName equals the description of
                                // the GPIOChanType solid-state valve member, and 100 for every
                                // other type.
                                var tempDuty = gpio.TypeName == GPIOChanType.固态电磁阀.GetDescription() ? "40" : "100";
                                mConfig.SetXmlStr(SysCfgPath, $"/P2000SysCfg/ValveList/ValveSysCfg[@id='{index}']/@duty", tempDuty);
                            }
                        }
                        for (var index = 0; index < 3; index++)
                        {
                            var gpio = status.GPIOs.Find(a => a.ID == $"{item.Name}Out{index + 1}");
                            if (gpio != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将Out{index + 1}名称改为{gpio.Name}");
                                // Unlike the P60040, the P2000 outputs Out1 to Out3 are matched by
                                // position (GPIOUsrCfg[1] to [3]), not by IO attribute. The OutExt
                                // entries are still matched by IO attribute.
                                mConfig.SetXmlStr(UsrCfgPath, $"/P2000UsrCfg/GPIOList/GPIOUsrCfg[{index + 1}]/@Name", gpio.Name);
                            }
                        }
                        for (var index = 0; index < 7; index++)
                        {
                            var gpio = status.GPIOs.Find(a => a.ID == $"{item.Name}OutExt{index + 1}");
                            if (gpio != null)
                            {
                                InitModules_ShowInfo($"{item.Name}将Out{index + 1}名称改为{gpio.Name}");
                                mConfig.SetXmlStr(UsrCfgPath, $"/P2000UsrCfg/GPIOList/GPIOUsrCfg[@IO='GPIO_OUTExt_{index + 1}']/@Name", gpio.Name);
                            }
                        }
                    }
                }

                InitModules_ShowInfo("---------------配置通用模块---------------");
                //copy设备级配置文件
                var DevSysCfgPath = mConfig.GetRootPath() + $"/SysCfg/DevConfigs/DevCfgSysCfg_{status.CfgName}.xml";
                var DevUsrCfgPath = mConfig.GetRootPath() + $"/SysCfg/DevConfigs/DevCfgUsrCfg_{status.CfgName}.xml";
                // The sys file is copied over any existing one. The user file is not copied from
                // DevUsrCfgPath; it is serialized from the usrCfg passed in, so the saved
                // selection matches this run. DevUsrCfgPath is only logged.
                File.Copy(DevSysCfgPath, status.SavePath + "DevCfgSysCfg.xml", true);
                mConfig.XmlWrite(status.SavePath + "DevCfgUsrCfg.xml", usrCfg);
                Log.Info("devsysPath:" + DevSysCfgPath);
                Log.Info("devusrPath:" + DevUsrCfgPath);
                Log.Info("status.SavePath:" + status.SavePath);
                Log.Info(("Path:" + mConfig.GetRootPath() + $"/SysCfg/DevConfigs/{status.CfgName}/").Replace('\\', '/'));
                Log.Info(status.SavePath.Replace('\\', '/'));

                // Copies the whole CfgName folder into SavePath. Backslashes are turned into
                // forward slashes on both paths.
                mConfig.CopyDirectory((mConfig.GetRootPath() + $"/SysCfg/DevConfigs/{status.CfgName}/").Replace('\\', '/'), status.SavePath.Replace('\\', '/'));
                // The device plugin folder is copied only when a DLL name is set and its folder
                // exists under Plugins. Otherwise this step is skipped silently.
                if (!string.IsNullOrEmpty(status.DeviceDllName) && Directory.Exists((mConfig.GetRootPath() + $"/Plugins/{status.DeviceDllName}").Replace('\\', '/')))
                {
                    mConfig.CopyDirectory((mConfig.GetRootPath() + $"/Plugins/{status.DeviceDllName}").Replace('\\', '/'), (status.SavePath + "UniSeries/Plugins").Replace('\\', '/'));
                }

                // Each base (shared) module is copied without a suffix, because there is only one
                // of each. It is then adjusted to the detector, controller and inlet counts chosen
                // above.
                for (var i = 0; i < syscfg.BaseItems.Count; i++)
                {
                    var item = syscfg.BaseItems[i];
                    InitModules_ShowInfo($"配置{item.Name}");
                    var SysCfgPath = CopyAndGetSysCfgPath(status, item);
                    var UsrCfgPath = CopyAndGetUsrCfgPath(status, item);

                    // When no inlets are configured, the menu loses its method-inlet and
                    // method-column entries.
                    if (item.Name == "菜单配置" && status.Inlets.Count == 0)
                    {
                        mConfig.RemoveXmlNodes(SysCfgPath, "/MenuViewSysCfg/List/MenuViewItem[@Name='方法进样口']");
                        mConfig.RemoveXmlNodes(SysCfgPath, "/MenuViewSysCfg/List/MenuViewItem[@Name='方法色谱柱']");
                    }
                    // The plotting templates hold five detector slots, FID(1) to FID(5). Used
                    // slots are renamed and given a unit; unused slots are removed below.
                    if (item.Type.Contains("PlotInterface") || item.Type.Contains("RTPlotServer"))
                    {
                        for (var j = 0; j < status.Detectors.Count; j++)
                        {
                            var det = status.Detectors[j];
                            var detcfg = syscfg.Detectors.Find(a => a.Name == det.TypeName);
                            mConfig.ReplaceXmlStr(SysCfgPath, $"FID({j + 1})", det.Name);
                            // The Y unit is pA by default, μV for T6800 types and Hz for E6800
                            // types. This same choice is repeated in each section that sets a
                            // detector unit.
                            var detunit = "pA";
                            if (detcfg.Type.Contains("T6800"))
                            {
                                detunit = "μV";
                            }
                            else if (detcfg.Type.Contains("E6800"))
                            {
                                detunit = "Hz";
                            }
                            // The doubled braces produce a literal {0} in the XPath. For j = 0,
                            // the command matched is 'C1ssYU {0}', and its first parameter is set
                            // to the unit.
                            mConfig.SetXmlStr(SysCfgPath, $"/PlotSysCfg/InitCmds/ClientCmd[@cmd='C{j + 1}ssYU {{0}}']/paramList[1]/anyType", detunit);
                        }
                        // Removes the slots after the last detector. For example, with two
                        // detectors, the commands and channels for slots 3, 4 and 5 are removed.
                        // Any failure on a slot is swallowed.
                        for (var j = status.Detectors.Count; j < 5; j++)
                        {
                            try
                            {
                                mConfig.RemoveXmlNodes(SysCfgPath, $"/PlotSysCfg/InitCmds/ClientCmd[contains(@cmd,'C{j + 1}ss')]");
                                mConfig.RemoveXmlNodes(SysCfgPath, $"/PlotSysCfg/Channels/PlotChan[@Id='{j + 1}']");
                            }
                            catch { }
                        }
                    }
                    if (item.Type.Contains("ProChromInterface") || item.Type.Contains("ProChromWebApi"))
                    {
                        // The two flags are opposites written as lowercase true/false text:
                        // DealData follows UseChroma, and PullRemoteData is its negation.
                        mConfig.SetXmlStr(UsrCfgPath, "/IProChromUsrCfg/DealData", status.UseChroma.ToString().ToLower());
                        // Only the second flag is guarded. A failure there is logged and the run
                        // continues, while a failure on DealData goes to the outer catch.
                        try
                        {
                            mConfig.SetXmlStr(UsrCfgPath, "/IProChromUsrCfg/PullRemoteData", (!status.UseChroma).ToString().ToLower());
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        }
                        for (int j = 0; j < status.Detectors.Count; j++)
                        {
                            var det = status.Detectors[j];
                            var detcfg = syscfg.Detectors.Find(a => a.Name == det.TypeName);
                            mConfig.ReplaceXmlStr(SysCfgPath, $"FID({j + 1})", det.Name);
                            var detunit = "pA";
                            if (detcfg.Type.Contains("T6800"))
                            {
                                detunit = "μV";
                            }
                            else if (detcfg.Type.Contains("E6800"))
                            {
                                detunit = "Hz";
                            }
                            // The channel is found by its DataName, which must already equal the
                            // detector name. That is why the FID(n) replacement comes first.
                            mConfig.SetXmlStr(SysCfgPath, $"/IProChromSysCfg/Channels/PlotChan[@DataName='{det.Name}']/@DataUnit", detunit);
                        }
                        // As in the plot section, chromatography channels with ids above the
                        // detector count, up to id 5, are removed, and errors are ignored.
                        for (var j = status.Detectors.Count; j < 5; j++)
                        {
                            try
                            {
                                mConfig.RemoveXmlNodes(SysCfgPath, $"/IProChromSysCfg/Channels/PlotChan[@Id='{j + 1}']");
                            }
                            catch { }
                        }
                    }
                    if (item.Type.Contains("M6000Module"))
                    {
                        // epcCount is the next free 1-based EPCNames position. It advances once
                        // for each G6800 controller, in list order.
                        var epcCount = 1;
                        for (int j = 0; j < status.Controllers.Count; j++)
                        {
                            var ctrl = status.Controllers[j];
                            var ctrlcfg = syscfg.Controllers.Find(a => a.Name == ctrl.TypeName);
                            if (ctrlcfg.Type.Contains("G6800"))
                            {
                                mConfig.SetXmlStr(SysCfgPath, $"/M6000SysCfg/EPCNames/string[{epcCount}]", ctrl.Name);
                                epcCount++;
                            }
                            // TempCtrlName is overwritten for each P60040 controller, so the last
                            // one in the list wins.
                            if (ctrlcfg.Type.Contains("P60040"))
                            {
                                mConfig.SetXmlStr(SysCfgPath, "/M6000SysCfg/TempCtrlName", ctrl.Name);
                            }
                        }
                        // Removes the unused EPCNames entries from position 8 down to epcCount.
                        // Going from high to low keeps the lower positions stable while nodes are
                        // removed. For example, two G6800s leave epcCount = 3, so positions 8 to 3
                        // are removed and 1 and 2 remain.
                        for (var j = 8; j >= epcCount; j--)
                        {
                            mConfig.RemoveXmlNodes(SysCfgPath, $"/M6000SysCfg/EPCNames/string[{j}]");
                        }

                        // Each detector names the outlet of the column at its own position. Only
                        // F6800 detectors take the FID(n) placeholders, numbered among F6800s
                        // only.
                        var detCount = 1;
                        for (int j = 0; j < status.Detectors.Count; j++)
                        {
                            var det = status.Detectors[j];
                            var detcfg = syscfg.Detectors.Find(a => a.Name == det.TypeName);

                            mConfig.SetXmlStr(UsrCfgPath, $"/M6000UsrCfg/ColCfgs/MColumnUsrCfg[{j + 1}]/OutletName", det.Name);
                            if (detcfg.Type.Contains("F6800"))
                            {
                                mConfig.ReplaceXmlStr(SysCfgPath, $"FID({detCount})", det.Name);
                                detCount++;
                            }
                        }
                        // The template has three detector entries. Those beyond the number of
                        // F6800 detectors are removed from position 3 downward.
                        for (var j = 3; j >= detCount; j--)
                        {
                            mConfig.RemoveXmlNodes(SysCfgPath, $"/M6000SysCfg/DetCfgs/MDetSysCfg[{j}]");
                        }

                        // Inlets and columns are paired by index, so Status.Columns needs at least
                        // as many entries as Status.Inlets, or the indexer throws.
                        int inletcount = 1;
                        for (int j = 0; j < status.Inlets.Count; j++)
                        {
                            var inlet = status.Inlets[j];
                            var column = status.Columns[j];

                            var inletcfg = syscfg.Inlets.Find(a => a.Name == inlet.TypeName);
                            // The EPC name for each inlet is "EPC_" followed by the inlet name,
                            // and the inlet is set as the column's source.
                            mConfig.SetXmlStr(SysCfgPath, $"/M6000SysCfg/InletCfgs/MInletSysCfg[{j + 1}]/@EPCName", "EPC_" + inlet.Name);
                            mConfig.SetXmlStr(UsrCfgPath, $"/M6000UsrCfg/ColCfgs/MColumnUsrCfg[{j + 1}]/SourceName", inlet.Name);

                            // The numbered inlet and column placeholders (1号进样口, 1号色谱柱, and so on)
                            // are replaced in order with the real names.
                            mConfig.ReplaceXmlStr(SysCfgPath, $"{inletcount}号进样口", inlet.Name);
                            mConfig.ReplaceXmlStr(SysCfgPath, $"{inletcount}号色谱柱", column.Name);
                            inletcount++;
                        }
                        // The inlet and column slots above the inlet count are removed from the
                        // sys inlet list, the sys column list and the user column list. Each goes
                        // from position 3 downward, so the remaining positions do not shift.
                        for (var j = 3; j >= inletcount; j--)
                        {
                            mConfig.RemoveXmlNodes(SysCfgPath, $"/M6000SysCfg/InletCfgs/MInletSysCfg[{j}]");
                        }
                        for (var j = 3; j >= inletcount; j--)
                        {
                            mConfig.RemoveXmlNodes(SysCfgPath, $"/M6000SysCfg/ColCfgs/MColumnSysCfg[{j}]");
                        }
                        for (var j = 3; j >= inletcount; j--)
                        {
                            mConfig.RemoveXmlNodes(UsrCfgPath, $"/M6000UsrCfg/ColCfgs/MColumnUsrCfg[{j}]");
                        }
                    }
                }

                InitModules_ShowInfo("---------------配置方法模块---------------");
                //copy方法配置文件
                var mtdcfg = CalMtdSysCfg(syscfg, status);
                // Walks from the last entry down to index 1 and drops any entry whose name occurs
                // more than once at that moment. This keeps the earliest entry of each name. For
                // example, duplicates at indices 2 and 5: index 5 is removed (two matches), then
                // index 2 is kept (one match left).
                for (var i = mtdcfg.List.Count - 1; i > 0; i--)
                {
                    var items = mtdcfg.List.FindAll(a => a.Name == mtdcfg.List[i].Name);
                    if (items != null && items.Count > 1)
                    {
                        mtdcfg.List.RemoveAt(i);
                    }
                }
                // The method config is serialized fresh into SysCfg under SavePath rather than
                // patched in place.
                mConfig.XmlWrite(status.SavePath + "SysCfg/MtdSysCfg.xml", mtdcfg);
                InitModules_ShowInfo("方法配置完成");

                InitModules_ShowInfo("---------------配置错误模块---------------");
                //写入报警配置
                var errorfile = status.SavePath + "SysCfg/ErrorSysCfg.xml";
                XmlDocument error = new XmlDocument();
                error.Load(errorfile);
                var errorXmlNode = error.SelectSingleNode("/ErrorSysCfg/List");
                // Every other file in SysCfg is parsed as XML, and copies of all its ErrorCfg
                // nodes are appended to the central list. This runs after the module files
                // received their ModuleIds, so the merged entries carry them. A file that is not
                // XML throws into the outer catch.
                foreach (var file in Directory.GetFiles(status.SavePath + "SysCfg/"))
                {
                    if (!file.Contains("ErrorSysCfg"))
                    {
                        XmlDocument fileDoc = new XmlDocument();
                        fileDoc.Load(file);
                        var errors = fileDoc.SelectNodes("//ErrorCfg");
                        foreach (XmlNode item in errors)
                        {
                            // ImportNode is needed because a node owned by one XmlDocument cannot
                            // be appended to another. The deep flag also copies the node's
                            // attributes and children.
                            var newnode = error.ImportNode(item, true);
                            errorXmlNode.AppendChild(newnode);
                        }
                    }
                }
                error.Save(errorfile);
                InitModules_ShowInfo("---------------配置UI模块---------------");
                var mainformsyscfgpath = status.SavePath + "SysCfg/MainFormSysCfg.xml";
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/DeviceName", status.DeviceName);
                // The method, user-table and history UIs are looked up by the display names chosen
                // in Status, and their Type is stored. If any name has no catalogue match, the
                // Find returns null and the outer catch ends the run.
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/MethodName", syscfg.MtdUIs.Find(a => a.Name == status.MethodName).Type);
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/UsrTableName", syscfg.UserUIs.Find(a => a.Name == status.UsrTableName).Type);
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/HistoryTableName", syscfg.HistoryDataUIs.Find(a => a.Name == status.HistoryTableName).Type);
                // Boolean flags are stored as lowercase text ("true"/"false") to match the XML
                // form used elsewhere in this file.
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/HasPlotUI", status.HasPlotUI.ToString().ToLower());
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/HasChromUI", status.HasChromUI.ToString().ToLower());
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/HasUserUI", status.HasUserUI.ToString().ToLower());
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/HasHistoryUI", status.HasHistoryUI.ToString().ToLower());
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/HasDeviceUI", status.HasDeviceUI.ToString().ToLower());
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/ShowUserUI", status.ShowUserUI.ToString().ToLower());
                mConfig.SetXmlStr(mainformsyscfgpath, "/MainFormSysCfg/ShowDeviceUI", status.ShowDeviceUI.ToString().ToLower());

                InitModules_ShowInfo("配置总览界面");
                // The overview table is copied like a base module and gets the UI text, one plot
                // channel per detector, and state slots.
                var UsrTableCfg = syscfg.UserUIs.Find(a => a.Name == status.UsrTableName);
                var UsrTableSysCfgPath = CopyAndGetSysCfgPath(status, UsrTableCfg);
                var UsrTableUsrCfgPath = CopyAndGetUsrCfgPath(status, UsrTableCfg);
                mConfig.SetXmlStr(UsrTableSysCfgPath, "/UsrTableSysCfg/Name", status.UserUIText);
                for (var i = 0; i < status.Detectors.Count; i++)
                {
                    var det = status.Detectors[i];
                    var itemcfg = syscfg.Detectors.Find(a => a.Name == det.TypeName);
                    mConfig.ReplaceXmlStr(UsrTableSysCfgPath, $"FID({i + 1})", det.Name);
                    var detunit = "pA";
                    if (itemcfg.Type.Contains("T6800"))
                    {
                        detunit = "μV";
                    }
                    else if (itemcfg.Type.Contains("E6800"))
                    {
                        detunit = "Hz";
                    }
                    mConfig.SetXmlStr(UsrTableSysCfgPath, $"/UsrTableSysCfg/PlotCfg/PlotChannel[@Name='{det.Name}']/@YUnit", detunit);
                }
                // Removes the plot channels above the detector count, from position 3 down. One
                // detector removes [3] and [2]; no detectors removes all three.
                for (var i = 2; i >= status.Detectors.Count; i--)
                {
                    mConfig.RemoveXmlNodes(UsrTableSysCfgPath, $"/UsrTableSysCfg/PlotCfg/PlotChannel[{i + 1}]");
                }
                // count is the next 1-based state slot. Detectors take the first slots, labelled
                // with their name plus 信号采集.
                int count = 1;
                for (var i = 0; i < status.Detectors.Count; i++)
                {
                    var det = status.Detectors[i];
                    mConfig.SetXmlStr(UsrTableSysCfgPath, $"/UsrTableSysCfg/SysStates/ElementCfg[{count}]/@Name", det.Name + "信号采集");
                    mConfig.SetXmlStr(UsrTableUsrCfgPath, $"/UsrTableUsrCfg/SysStates/ResultItem[{count}]/@Name", det.Name + "信号采集");
                    count++;
                }

                // Controllers fill the following slots, but only while count is below 10, so no
                // controller lands beyond slot 9.
                for (var i = 0; i < status.Controllers.Count; i++)
                {
                    if (count >= 10)
                    {
                        break;
                    }
                    var item = status.Controllers[i];
                    mConfig.SetXmlStr(UsrTableSysCfgPath, $"/UsrTableSysCfg/SysStates/ElementCfg[{count}]/@Name", item.Name);
                    mConfig.SetXmlStr(UsrTableUsrCfgPath, $"/UsrTableUsrCfg/SysStates/ResultItem[{count}]/@Name", item.Name);
                    count++;
                }

                // Base modules with a non-blank Type fill any slots left up to slot 9. Modules
                // with a blank Type are skipped and take no slot.
                foreach (var cfg in syscfg.BaseItems)
                {
                    if (count > 9)
                    {
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(cfg.Type))
                    {
                        mConfig.SetXmlStr(UsrTableSysCfgPath, $"/UsrTableSysCfg/SysStates/ElementCfg[{count}]/@Name", cfg.Name);
                        mConfig.SetXmlStr(UsrTableUsrCfgPath, $"/UsrTableUsrCfg/SysStates/ResultItem[{count}]/@Name", cfg.Name);
                        count++;
                    }
                }

                InitModules_ShowInfo("---------------配置系统控制---------------");
                var filepath = status.SavePath + "SysCfg/SysCtrlSysCfg.xml";
                // The existing system-control file is read back as an object. Its three lists are
                // cleared, so the rebuilt lists contain only this run's modules.
                var sysctrl = mConfig.XmlRead(filepath, typeof(SysCtrlSysCfg)) as SysCtrlSysCfg;
                sysctrl.RawDataName.Clear();
                sysctrl.Modules.Clear();
                sysctrl.ReadyNameList.Clear();
                for (var i = 0; i < status.Detectors.Count; i++)
                {
                    var item = status.Detectors[i];
                    var itemcfg = syscfg.Detectors.Find(a => a.Name == item.TypeName);

                    // Each detector gets a raw-data file named after it. Its module entry points
                    // at the suffixed file names produced by the copy step, using the same 1-based
                    // index i + 1.
                    sysctrl.RawDataName.Add(item.Name + "_RawData.raw");
                    var mod = new ModuleItem
                    {
                        Name = item.Name,
                        Type = itemcfg.Type,
                        SysCfgFile = GetNameWithoutDevType(itemcfg.SysCfgFile).Replace(".xml", $"{i + 1}.xml"),
                        UsrCfgFile = GetNameWithoutDevType(itemcfg.UsrCfgFile).Replace(".xml", $"{i + 1}.xml"),
                        Available = true
                    };
                    // F6800 detectors add their 点火状态 to the ready list, and T6800 detectors add
                    // their 开关状态.
                    if (itemcfg.Type.Contains("F6800"))
                    {
                        sysctrl.ReadyNameList.Add(item.Name + "点火状态");
                    }
                    if (itemcfg.Type.Contains("T6800"))
                    {
                        sysctrl.ReadyNameList.Add(item.Name + "开关状态");
                    }
                    sysctrl.Modules.Add(mod);
                }
                // The result wait time is 3 when there are no detectors and 20 otherwise.
                if (status.Detectors.Count == 0)
                {
                    sysctrl.ResultWaitTime = 3;
                }
                else
                {
                    sysctrl.ResultWaitTime = 20;
                }
                // Controllers are registered the same way as detectors, with the same 1-based file
                // suffix but no raw data or ready names.
                for (var i = 0; i < status.Controllers.Count; i++)
                {
                    var item = status.Controllers[i];
                    var itemcfg = syscfg.Controllers.Find(a => a.Name == item.TypeName);
                    var mod = new ModuleItem
                    {
                        Name = item.Name,
                        Type = itemcfg.Type,
                        SysCfgFile = GetNameWithoutDevType(itemcfg.SysCfgFile).Replace(".xml", $"{i + 1}.xml"),
                        UsrCfgFile = GetNameWithoutDevType(itemcfg.UsrCfgFile).Replace(".xml", $"{i + 1}.xml"),
                        Available = true
                    };
                    sysctrl.Modules.Add(mod);
                }
                // Base modules are registered only when their Type is non-blank, using unsuffixed
                // file names, as in the copy step.
                foreach (var item in syscfg.BaseItems)
                {
                    if (!string.IsNullOrWhiteSpace(item.Type))
                    {
                        var mod = new ModuleItem
                        {
                            Name = item.Name,
                            Type = item.Type,
                            SysCfgFile = GetNameWithoutDevType(item.SysCfgFile),
                            UsrCfgFile = GetNameWithoutDevType(item.UsrCfgFile),
                            Available = true
                        };
                        sysctrl.Modules.Add(mod);
                    }
                }

                foreach (var item in status.EPCChans)
                {
                    // A pump channel contributes two ready names, with 泵 replaced by 流量 and by 体积.
                    // Every other EPC channel and every therm contributes its own name.
                    if (item.TypeName == EPCChanType.泵.GetDescription())
                    {
                        sysctrl.ReadyNameList.Add(item.Name.Replace("泵", "流量"));
                        sysctrl.ReadyNameList.Add(item.Name.Replace("泵", "体积"));
                    }
                    else
                    {
                        sysctrl.ReadyNameList.Add(item.Name);
                    }
                }
                foreach (var item in status.Therms)
                {
                    sysctrl.ReadyNameList.Add(item.Name);
                }
                // The rebuilt object overwrites the file it was read from.
                mConfig.XmlWrite(filepath, sysctrl);

                InitModules_ShowInfo("---------------配置默认积分校正参数---------------");
                // The default integration parameters come from ConfigLib. The target folder is
                // created if needed, and the three shared files are overwritten.
                var integParamPath = status.SavePath + "UsrCfg/DefaultIntergParam/";
                var integParamLibPath = mConfig.GetRootPath() + "/SysCfg/DevConfigs/ConfigLib/UsrCfg/DefaultIntergParam/";
                if (!Directory.Exists(integParamPath))
                {
                    Directory.CreateDirectory(integParamPath);
                }
                File.Copy(integParamLibPath + "Info.xml", integParamPath + "Info.xml", true);
                File.Copy(integParamLibPath + "Method.xml", integParamPath + "Method.xml", true);
                File.Copy(integParamLibPath + "Result.xml", integParamPath + "Result.xml", true);
                for (int i = 0; i < status.Detectors.Count; i++)
                {
                    var det = status.Detectors[i];
                    var detcfg = syscfg.Detectors.Find(a => a.Name == det.TypeName);
                    // TCD templates are used for T6800 detectors, and FID templates for every
                    // other type, including E6800. Each copy is renamed to the detector name.
                    var name = "FID";
                    if (detcfg.Type.Contains("T6800"))
                    {
                        name = "TCD";
                    }
                    File.Copy(integParamLibPath + $"{name}_Calibs.xml", integParamPath + $"{det.Name}_Calibs.xml", true);
                    File.Copy(integParamLibPath + $"{name}_Events.xml", integParamPath + $"{det.Name}_Events.xml", true);
                    File.Copy(integParamLibPath + $"{name}_Peaks.xml", integParamPath + $"{det.Name}_Peaks.xml", true);
                    File.Copy(integParamLibPath + $"{name}_RawData.raw", integParamPath + $"{det.Name}_RawData.raw", true);
                    // The shared Info.xml gets its FID(n) placeholder renamed, and then the unit
                    // is set on the channel that now carries the detector's name.
                    mConfig.ReplaceXmlStr(integParamPath + "Info.xml", $"FID({i + 1})", det.Name);
                    var detunit = "pA";
                    if (detcfg.Type.Contains("T6800"))
                    {
                        detunit = "μV";
                    }
                    else if (detcfg.Type.Contains("E6800"))
                    {
                        detunit = "Hz";
                    }
                    mConfig.SetXmlStr(integParamPath + "Info.xml", $"/DataInfo/List/ChannelInfo[@Name='{det.Name}']/@YUnit", detunit);
                }
                // Info.xml has five channel positions. Those above the detector count are removed
                // from position 5 downward, and any failure is ignored.
                for (var i = 4; i >= status.Detectors.Count; i--)
                {
                    try
                    {
                        mConfig.RemoveXmlNodes(integParamPath + "Info.xml", $"/DataInfo/List/ChannelInfo[{i + 1}]");
                    }
                    catch { }
                }

                InitModules_ShowInfo("---------------配置插件---------------");
                // A selected plugin is copied only when a catalogue entry has the same name;
                // unmatched plugins are skipped without notice. These paths are built with
                // backslashes, unlike the forward slashes used earlier.
                foreach (var plugin in status.Plugins)
                {
                    var pgcfg = syscfg.Plugins.Find(a => a.Name == plugin.Name);
                    if (pgcfg != null)
                    {
                        mConfig.CopyDirectory((mConfig.GetRootPath() + $"/SysCfg/DevConfigs/ConfigLib/Plugins/{pgcfg.SysCfgFile}/").Replace('/', '\\'), GetNameWithoutDevType((status.SavePath + $"/Plugins/{pgcfg.SysCfgFile}/").Replace('/', '\\')));
                    }
                }
                InitModules_ShowInfo("---------------配置完成---------------");
                // This is reached only when every step above ran without throwing.
                res.Result = true;
            }
            catch (Exception ex)
            {
                // The message, inner exception and stack trace are logged together. Only the
                // message is returned to the caller.
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                res.Info = ex.Message;
            }
            return res;
        }
    }
}
