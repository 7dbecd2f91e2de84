/*
 * Runs ConfigManager's step 11 and checks the files it writes under SysCfg, UsrCfg and Plugins,
 * reading single values back with XPath through Xml and XmlCount. Each test works in its own temp
 * folder: one checks the sample configuration, one extends the sample status with further
 * detectors, a board controller, a channel, IOs and a therm, and one breaks an IPPort so the step
 * fails. The expected file names pair a prefix per module type with the item's number, as in
 * T6800SysCfg2.xml for TCD(2) and F6800SysCfg1.xml for FID(1).
 */
using System.IO;
using System.Linq;
using PelteTor.DataDef;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    public class ConfigWriteTests
    {
        [Fact]
        public void Step11_WritesTheSampleConfiguration()
        {
            string dir = TempDir();
            var usrCfg = SampleUsrCfg(dir);
            // One extra GPIO of valve type joins the sample status before the step runs.
            usrCfg.Status.GPIOs.Add(Item("FID(1)温度", "电磁阀"));

            var rsp = new ConfigManager().InitModules_Step11(SampleSysCfg(), usrCfg);

            Assert.True(rsp.Result, rsp.Info);
            string tcd = dir + "SysCfg/T6800SysCfg2.xml";
            // The TCD's file carries its name, address D2, port 9001 and module id 11202, and
            // names AUX as its flow source.
            Assert.Equal("TCD(2)", Xml(tcd, "/T6800SysCfg/Name"));
            Assert.Equal("D2", Xml(tcd, "/T6800SysCfg/Addr"));
            Assert.Equal("9001", Xml(tcd, "/T6800SysCfg/Port"));
            Assert.Equal("11202", Xml(tcd, "/T6800SysCfg/ModuleId"));
            Assert.Equal("AUX", Xml(tcd, "/T6800SysCfg/FlowSource"));
            // The double slash finds the ErrorCfg node at any depth inside the FID's file.
            Assert.Equal("21001", Xml(dir + "SysCfg/F6800SysCfg1.xml", "//ErrorCfg/@ModuleId"));
            Assert.Equal("温控板", Xml(dir + "SysCfg/F6800SysCfg1.xml", "/F6800SysCfg/TempSource"));
            string aux = dir + "SysCfg/G6800SysCfg2.xml";
            Assert.Equal("TCD(2)参考气", Xml(aux, "//EPCChanSysCfg[1]/@Name"));
            // The AUX file's first EPC channel is named for the TCD's reference gas and its third
            // is marked Ignored.
            Assert.Equal("true", Xml(aux, "//EPCChanSysCfg[3]/@Ignored"));
            string temp = dir + "SysCfg/P60040SysCfg3.xml";
            Assert.Equal("辅助温度1", Xml(temp, "//ThermSysCfg[@id='10']/@name"));
            Assert.Equal("FID(1)温度", Xml(temp, "//ThermSysCfg[@id='2']/@name"));
            Assert.Equal("切换阀", Xml(temp, "//ValveSysCfg[@id='1']/@name"));
            Assert.Equal("炉膛风扇", Xml(dir + "UsrCfg/P60040UsrCfg3.xml", "//GPIOUsrCfg[@IO='GPIO_OUT1']/@Name"));

            var mtd = mConfig.XmlRead<MtdSysCfg>(dir + "SysCfg/MtdSysCfg.xml", false);
            // No two method items may share a name.
            Assert.Equal(mtd.List.Count, mtd.List.Select(a => a.Name).Distinct().Count());
            Assert.Equal("最终温度", mtd.List.Single(a => a.Name == "FID(1)温度").Params[0].Name);
            string errors = dir + "SysCfg/ErrorSysCfg.xml";
            // Collects the ModuleId of every ErrorCfg node by its 1-based XPath index and sorts
            // them, so the expected set of five ids does not depend on the order they are written
            // in.
            Assert.Equal(new[] { "11202", "21001", "22001", "22102", "42" }, Enumerable.Range(1, XmlCount(errors, "//ErrorCfg")).Select(i => Xml(errors, $"(//ErrorCfg)[{i}]/@ModuleId")).OrderBy(a => a));

            string main = dir + "SysCfg/MainFormSysCfg.xml";
            Assert.Equal("MethodView2", Xml(main, "/MainFormSysCfg/MethodName"));
            Assert.Equal("UsrTableView", Xml(main, "/MainFormSysCfg/UsrTableName"));
            Assert.Equal("false", Xml(main, "/MainFormSysCfg/ShowDeviceUI"));
            var sysctrl = mConfig.XmlRead<SysCtrlSysCfg>(dir + "SysCfg/SysCtrlSysCfg.xml", false);
            // Modules must appear in exactly this order, and the second, the TCD, points at its
            // own SysCfg file by a path relative to the save folder.
            Assert.Equal(new[] { "FID(1)", "TCD(2)", "EPC1", "AUX", "温控板", "实时谱图", "色谱工作站", "方法控制" }, sysctrl.Modules.Select(a => a.Name));
            Assert.Equal("SysCfg/T6800SysCfg2.xml", sysctrl.Modules[1].SysCfgFile);
            // Only the first two ready names are checked, one for each detector.
            Assert.Equal(new[] { "FID(1)点火状态", "TCD(2)开关状态" }, sysctrl.ReadyNameList.Take(2));
            Assert.Equal(20, sysctrl.ResultWaitTime);

            string table = dir + "SysCfg/UsrTableSysCfg.xml";
            Assert.Equal("仪器总览", Xml(table, "/UsrTableSysCfg/Name"));
            Assert.Equal(2, XmlCount(table, "//PlotChannel"));
            Assert.Equal("EPC1", Xml(table, "//ElementCfg[3]/@Name"));
            // XPath indexes from 1, so ResultItem[8] is the eighth result item.
            Assert.Equal("方法控制", Xml(dir + "UsrCfg/UsrTableUsrCfg.xml", "//ResultItem[8]/@Name"));
            string info = dir + "UsrCfg/DefaultIntergParam/Info.xml";
            Assert.Equal(2, XmlCount(info, "//ChannelInfo"));
            Assert.Equal("μV", Xml(info, "//ChannelInfo[@Name='TCD(2)']/@YUnit"));
            Assert.True(File.Exists(dir + "UsrCfg/DefaultIntergParam/TCD(2)_Calibs.xml"));
            // The plot command with this cmd format must carry μV, the same unit as the TCD
            // channel's YUnit.
            Assert.Equal("μV", Xml(dir + "SysCfg/PlotSysCfg.xml", "//ClientCmd[@cmd='C2ssYU {0}']/paramList/anyType"));
            Assert.True(File.Exists(dir + "Plugins/ReportPlugin/ReportPluginCfg.xml"));
        }

        [Fact]
        public void Step11_ConfiguresTheOtherDetectorAndControllerTypes()
        {
            string dir = TempDir();
            var usrCfg = SampleUsrCfg(dir);
            var status = usrCfg.Status;
            // Numbers 3 to 5 give the new detectors their file numbers below, as F6200SysCfg3.xml
            // for the NPD.
            status.Detectors.AddRange(new[] { Item("NPD(3)", "NPD", "3"), Item("ECD(4)", "ECD", "4"), Item("PDD(5)", "PDD", "5") });
            status.Controllers.Add(Item("控制板", "控制板", "6", "127.0.0.1:9004"));
            status.EPCChans.Add(Item("PDD(5)载气", "压力", "AUXC3"));
            status.GPIOs.Add(Item("PDD(5)开关", "电磁阀", "控制板V3"));
            status.GPIOs.Add(Item("切换阀2", "固态电磁阀", "控制板V2"));
            status.Therms.Add(Item("柱温2", "温度", "控制板H1"));

            var rsp = new ConfigManager().InitModules_Step11(SampleSysCfg(), usrCfg);

            Assert.True(rsp.Result, rsp.Info);
            Assert.Equal("D3", Xml(dir + "SysCfg/F6200SysCfg3.xml", "/F6200SysCfg/Addr"));
            Assert.Equal("11304", Xml(dir + "SysCfg/E6800SysCfg4.xml", "/E6800SysCfg/ModuleId"));
            Assert.Equal("Hz", Xml(dir + "UsrCfg/DefaultIntergParam/Info.xml", "//ChannelInfo[@Name='ECD(4)']/@YUnit"));
            string pdd = dir + "UsrCfg/P6800UsrCfg5.xml";
            // The PDD's user file must name the controllers and the channel and IO that serve it,
            // in this order of elements.
            Assert.Equal(new[] { "AUX", "PDD(5)载气", "控制板", "PDD(5)开关" }, new[] { "EPCName", "EPCChanName", "CtrlName", "CtrlIOName" }.Select(a => Xml(pdd, "/P6800UsrCfg/" + a)));
            string board = dir + "SysCfg/P2000SysCfg4.xml";
            Assert.Equal("2003", Xml(board, "/P2000SysCfg/ModuleId"));
            // The board's therm id 7 carries the added column therm; valve ids 2 and 3 are
            // expected with duty 40 and 100, matching the solid-state valve and the plain valve
            // added above.
            Assert.Equal("柱温2", Xml(board, "//ThermSysCfg[@id='7']/@name"));
            Assert.Equal("40", Xml(board, "//ValveSysCfg[@id='2']/@duty"));
            Assert.Equal("100", Xml(board, "//ValveSysCfg[@id='3']/@duty"));
        }

        [Fact]
        public void Step11_FailsOnIPPortWithoutColon()
        {
            var usrCfg = SampleUsrCfg(TempDir());
            // Without a colon the IPPort cannot be split into host and port, and the step must
            // report failure with a message rather than throw.
            usrCfg.Status.Detectors[0].IPPort = "127.0.0.1";

            var rsp = new ConfigManager().InitModules_Step11(SampleSysCfg(), usrCfg);

            Assert.False(rsp.Result);
            Assert.NotEqual("", rsp.Info);
        }

        [Fact]
        public void DevTypes_ListTheSampleAndStripItsSuffix()
        {
            // DemoGC must be among the device types, and its _DemoGC suffix is cut from the file
            // name in front of the extension.
            Assert.Contains("DemoGC", ConfigManager.GetDevTypes());
            Assert.Equal("SysCfg/MenuViewSysCfg.xml", ConfigManager.GetNameWithoutDevType("SysCfg/MenuViewSysCfg_DemoGC.xml"));
        }
    }
}
