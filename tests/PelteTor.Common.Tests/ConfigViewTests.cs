/*
 * Checks the view files ConfigManager writes in its step 9 and step 10 passes, plus two helpers
 * those passes use. Each test builds a device status or user configuration in a fresh temp folder
 * with TestLib's sample helpers, runs the step and reads back the ViewState XML it saved under
 * SysCfg. Single entries are then looked up by control name and element in BindList or ViewList,
 * and their name, type, subname or mString is compared. A null lookup is how a test asserts that
 * an entry was left out.
 */
using System.Collections.Generic;
using System.Linq;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    public class ConfigViewTests
    {
        /// <summary>
        /// SingleOrDefault gives null when nothing matches and throws when more than one entry
        /// matches, so each lookup also checks that no entry was written twice. The optional name
        /// narrows the match where one control holds several entries, such as grid columns.
        /// </summary>
        private static ViewItem Entry(List<ViewItem> list, string ctrlname, string element, string name = null)
        {
            return list.SingleOrDefault(a => a.ctrlname == ctrlname && a.element == element && (name == null || a.name == name));
        }

        /// <summary>
        /// Runs step 9 with the sample system configuration and a user configuration holding only
        /// this status, fails with the step's Info if it reports failure, and returns the view
        /// saved as SysCfg/ViewSysStruct.xml under SavePath.
        /// </summary>
        private static ViewState RunStep9(DevCfgStatus status)
        {
            var rsp = new ConfigManager().InitModules_Step9(SampleSysCfg(), new DevCfgUsrCfg { Status = status });
            Assert.True(rsp.Result, rsp.Info);
            return mConfig.XmlRead<ViewState>(status.SavePath + "SysCfg/ViewSysStruct.xml", false);
        }

        [Fact]
        public void Step9_BindsEachDetectorByType()
        {
            var status = new DevCfgStatus { SavePath = TempDir() };
            // The letter in each name's brackets picks the panel slot, as fida, panelFIDBAD and
            // tcdd below show.
            status.Detectors.AddRange(new[] { Item("FID(A)", "FID", "1"), Item("FPD(B)", "FPD", "2"), Item("NPD(C)", "NPD", "3"), Item("TCD(D)", "TCD", "4"), Item("ECD(E)", "ECD", "5") });

            var view = RunStep9(status);

            Assert.Equal("FID(A)点火状态", Entry(view.BindList, "fida", "Status").name);
            // The FID in slot A gets no Visible entry for its auxiliary panel, while the FPD in
            // slot B and the NPD in slot C show it, with the units °C and V.
            Assert.Null(Entry(view.ViewList, "panelFIDAAD", "Visible"));
            Assert.Equal("true", Entry(view.ViewList, "panelFIDBAD", "Visible").mString);
            Assert.Equal("°C", Entry(view.ViewList, "labelFIDBADUnit", "Text").mString);
            Assert.Equal("FPD(B)辅助温度", Entry(view.BindList, "labelFIDBAD", "Text").name);
            Assert.Equal("V", Entry(view.ViewList, "labelFIDCADUnit", "Text").mString);
            Assert.Equal("NPD(C)铷珠电压", Entry(view.BindList, "labelFIDCAD", "Text").name);
            Assert.Equal("NPD(C)开关状态", Entry(view.BindList, "fidc", "Status").name);
            // A TCD binds IsOpen rather than Status, and an ECD binds Status on its own OnOff
            // control with type mBool.
            Assert.Equal("TCD(D)开关状态", Entry(view.BindList, "tcdd", "IsOpen").name);
            Assert.Equal("TCD(D)信号", Entry(view.BindList, "labelTCDDuV", "Text").name);
            var ecd = Entry(view.BindList, "OnOffECDE", "Status");
            Assert.Equal("mBool", ecd.type);
            Assert.Equal("ECD(E)电压状态", ecd.name);
            Assert.Equal("true", Entry(view.ViewList, "panelECDE", "Visible").mString);
        }

        [Fact]
        public void Step9_BindsInletsAuxGasesControlsAndOven()
        {
            var status = new DevCfgStatus { SavePath = TempDir() };
            // The SSL in slot F binds its split flow and the column flow of that slot; the COC in
            // slot B binds only its PF label, not TF or SF.
            status.Inlets.AddRange(new[] { Item("SSL(F)", "SSL", "1"), Item("COC(B)", "COC", "2") });
            // One AUX controller is enough for all three AUXn pressure labels, with their panels
            // bound by ForeColor as mColor.
            status.Controllers.Add(Item("AUX", "EPC", "2"));
            // Current device controls are copied into ViewList: the hidden one gets an empty
            // Parent and no Visible entry, the shown one Visible true.
            status.CurrentDevCtrls.Add(new ControlStatus { Name = "tabPageECD", Visible = false, Text = "ECD" });
            status.CurrentDevCtrls.Add(new ControlStatus { Name = "panelX", Visible = true, Text = "X" });

            var view = RunStep9(status);

            Assert.Equal("色谱柱(F)流量", Entry(view.BindList, "labelColFFlow", "Text").name);
            Assert.Equal("SSL(F)分流流量", Entry(view.BindList, "labelSSLFSF", "Text").name);
            Assert.Null(Entry(view.BindList, "labelCOCBTF", "Text"));
            Assert.Null(Entry(view.BindList, "labelCOCBSF", "Text"));
            Assert.Equal("COC(B)吹扫流量", Entry(view.BindList, "labelCOCBPF", "Text").name);
            Assert.Equal(new[] { "AUX1载气", "AUX2载气", "AUX3载气" }, new[] { 1, 2, 3 }.Select(i => Entry(view.BindList, $"labelAUX{i}Pres", "Text").name));
            Assert.Equal("mColor", Entry(view.BindList, "panelAUX1Pres", "ForeColor").type);
            Assert.Equal("", Entry(view.ViewList, "tabPageECD", "Parent").mString);
            Assert.Null(Entry(view.ViewList, "tabPageECD", "Visible"));
            Assert.Equal("true", Entry(view.ViewList, "panelX", "Visible").mString);
            // The oven fan and temperature bindings are expected even though this status adds no
            // oven item.
            Assert.Equal("炉膛风扇", Entry(view.BindList, "ovenFan", "Status").name);
            Assert.Equal("炉膛温度", Entry(view.BindList, "labelCol1Temp", "Text").name);
        }

        [Fact]
        public void UpdateDevViewItem_VBoxTemps_ClearsSlotsWithoutName()
        {
            var view = new ViewState();
            ConfigManager.UpdateDevViewItem_VBoxTemps(view, new List<string> { "阀箱1", "阀箱2", "阀箱3", "阀箱4" });

            // The second call with only two names must remove the slot 3 and 4 bindings left by
            // the first call; slots 1 and 2 keep one label and one panel entry each, in that
            // order.
            var rsp = ConfigManager.UpdateDevViewItem_VBoxTemps(view, new List<string> { "阀箱1", "阀箱2" });

            Assert.True(rsp.Result);
            Assert.Equal(new[] { "labelVBoxTemp1", "panelVBoxTemp1", "labelVBoxTemp2", "panelVBoxTemp2" }, view.BindList.Select(a => a.ctrlname));
            Assert.Equal("阀箱2", Entry(view.BindList, "labelVBoxTemp2", "Text").name);
        }

        [Fact]
        public void Step10_ShowsGroupsInUseAndBindsTheirGrids()
        {
            var usrCfg = SampleUsrCfg(TempDir());

            var rsp = new ConfigManager().InitModules_Step10(SampleSysCfg(), usrCfg);
            var view = mConfig.XmlRead<ViewState>(usrCfg.Status.SavePath + "SysCfg/ViewMethodSet2.xml", false);

            Assert.True(rsp.Result, rsp.Info);
            // Only groups whose Visible is the string true count, and sorting makes the check
            // independent of write order.
            var visible = view.ViewList.Where(a => a.element == "Visible" && a.mString == "true").Select(a => a.ctrlname).OrderBy(a => a);
            Assert.Equal(new[] { "groupCol1", "groupFID1", "groupFID2", "groupInlet1" }, visible);
            // An unused third FID group is written as false rather than left out.
            Assert.Equal("false", Entry(view.ViewList, "groupFID3", "Visible").mString);
            // Group slot 2 takes the TCD(2) name as its title although the control is named
            // groupFID2.
            Assert.Equal("TCD(2)", Entry(view.ViewList, "groupFID2", "Text").mString);
            // Grids hold several columns, so the column is picked by its bound name; subname
            // carries the method parameter shown in it.
            Assert.Equal("初始流量", Entry(view.BindList, "GridFID1", "Column", "FID(1)H2").subname);
            Assert.Equal("初始压力", Entry(view.BindList, "GridInlet1", "Column", "SSL(F)载气").subname);
            Assert.Equal("阀箱温度1", Entry(view.BindList, "GridVBoxTemp1", "Column").name);
            Assert.Equal("最终温度", Entry(view.BindList, "GridAuxT1", "Column").subname);
            // Only one auxiliary temperature grid is expected to be bound.
            Assert.Null(Entry(view.BindList, "GridAuxT2", "Column"));
            Assert.Equal("开关", Entry(view.BindList, "CheckOvenOn", "Checked").subname);
        }

        [Fact]
        public void Step10_BindsOvenOnlyWithOvenTherm()
        {
            var usrCfg = SampleUsrCfg(TempDir());
            // Without the oven therm, as the test name calls it, both the oven checkbox and the
            // oven grid must lose their bindings.
            usrCfg.Status.Therms.RemoveAll(a => a.Name == "炉膛温度");

            new ConfigManager().InitModules_Step10(SampleSysCfg(), usrCfg);
            var view = mConfig.XmlRead<ViewState>(usrCfg.Status.SavePath + "SysCfg/ViewMethodSet2.xml", false);

            Assert.Null(Entry(view.BindList, "CheckOvenOn", "Checked"));
            Assert.Null(Entry(view.BindList, "GridOven", "Column"));
        }

        [Fact]
        public void FindParamName_SkipsBlankNamesAndGivesEmptyWhenNothingMatches()
        {
            // Both items are named A; the first has only a blank parameter name, so FindParamName
            // is expected to pass over it to the second item's parameter at index 0. An unknown
            // item name and an index past the parameters both give an empty string rather than an
            // exception.
            var cfg = new MtdSysCfg();
            cfg.List.Add(new MtdItem { Name = "A", Params = { new MtdParam { Name = " " } } });
            cfg.List.Add(new MtdItem { Name = "A", Params = { new MtdParam { Name = "初始压力" } } });

            Assert.Equal("初始压力", ConfigManager.FindParamName(cfg, "A", 0));
            Assert.Equal("", ConfigManager.FindParamName(cfg, "B", 0));
            Assert.Equal("", ConfigManager.FindParamName(cfg, "A", 1));
        }
    }
}
