/*
 * Builds the view description for the device screen and writes it to an XML file under the save
 * path. Each entry is a ViewItem passed to UpdateViewItem with one of two lists. cfg.ViewList
 * carries fixed string values for a control element, such as Visible, Text or Parent. cfg.BindList
 * names a data item and a type (mDouble, mColor or mBool) for a control element. Control names are
 * built by putting 'label' or 'panel' in front of a name derived from the device name, so one
 * derived name ties a label's Text to its panel's ForeColor. InitModules_Step9 drives the detector
 * and inlet helpers, and every method catches and logs its own exceptions, reporting through a
 * RespMsg.
 */
using System;
using System.Collections.Generic;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using PelteTor.Logger;

namespace PelteTor.Common
{
	public partial class ConfigManager
	{
		/// <summary>
		/// Adds the view and binding entries for one detector. The panel's name, visibility, text
		/// and Binding come from CreateControlStatus, and every bound item name is panel.Binding
		/// plus a fixed suffix. Which controls get bound depends on det.TypeName. Result is true
		/// unless an exception was caught; in that case Info holds its message and the remaining
		/// entries are not added.
		/// </summary>
		private RespMsg UpdateDevViewItem_Detector(ViewState cfg, DevCfgItemStatus det)
		{
			RespMsg rsp = new RespMsg();
			try
			{
				// Strips parentheses and maps FPD and NPD to FID, so all three detector kinds
				// reuse FID-named controls: 'NPD(B)' becomes 'NPDB' and then 'FIDB'. The replace
				// acts on the whole name, so any other 'FPD' or 'NPD' text in it is changed too.
				string ctrename = det.Name.Replace("(", "").Replace(")", "").Replace("FPD", "FID").Replace("NPD", "FID");
				ControlStatus panel = CreateControlStatus("panel" + ctrename, true, "", det.Name);
				// Decided from the binding text, not from TypeName, so the FID/FPD branch below
				// adds its AD entries only when the binding contains 'FPD'.
				bool isFPD = panel.Binding.Contains("FPD");
				// A hidden tab page gets a 'Parent' entry with an empty value instead of a
				// 'Visible' entry. Any other control, or a visible tab page, gets Visible as
				// 'true' or 'false', lowercased because bool.ToString gives 'True' or 'False'.
				if (panel.Name.Contains("tabPage") && !panel.Visible)
				{
					UpdateViewItem(cfg.ViewList, new ViewItem
					{
						ctrlname = panel.Name,
						element = "Parent",
						mString = ""
					});
				}
				else
				{
					UpdateViewItem(cfg.ViewList, new ViewItem
					{
						ctrlname = panel.Name,
						element = "Visible",
						mString = panel.Visible.ToString().ToLower()
					});
				}
				// Written in both branches above, so a hidden tab page still gets its Text entry.
				UpdateViewItem(cfg.ViewList, new ViewItem
				{
					ctrlname = panel.Name,
					element = "Text",
					mString = panel.Text
				});
				// Most readings are bound as a pair: the label's Text as mDouble and the matching
				// panel's ForeColor as mColor, both to the same item name.
				switch (det.TypeName)
				{
					case "FID":
					case "FPD":
						// FID and FPD share this branch. With the derived name 'FIDB' the label is
						// 'labelFIDB' and its text is 'FIDB'.
						UpdateViewItem(cfg.ViewList, new ViewItem
						{
							ctrlname = "label" + ctrename,
							element = "Text",
							mString = ctrename
						});
						// The bare lowercase name, for example 'fidb', is bound twice: once for
						// Status and once for IsIgniting, both as mDouble.
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = ctrename.ToLower(),
							element = "Status",
							name = panel.Binding + "点火状态",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = ctrename.ToLower(),
							element = "IsIgniting",
							name = panel.Binding + "Igniting",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "pA",
							element = "Text",
							name = panel.Binding + "信号",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Temp",
							element = "Text",
							name = panel.Binding + "温度",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Temp",
							element = "ForeColor",
							name = panel.Binding + "温度",
							type = "mColor"
						});
						// Only taken when the binding contains 'FPD'. The AD panel is then made
						// visible with a degree-Celsius unit, and its label and panel are bound to
						// their own item. For any other binding in this branch, no AD entries are
						// written.
						if (isFPD)
						{
							UpdateViewItem(cfg.ViewList, new ViewItem
							{
								ctrlname = "panel" + ctrename + "AD",
								element = "Visible",
								mString = isFPD ? "true" : "false"
							});
							UpdateViewItem(cfg.ViewList, new ViewItem
							{
								ctrlname = "label" + ctrename + "ADUnit",
								element = "Text",
								mString = "°C"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + ctrename + "AD",
								element = "Text",
								name = panel.Binding + "辅助温度",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + ctrename + "AD",
								element = "ForeColor",
								name = panel.Binding + "辅助温度",
								type = "mColor"
							});
						}
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "H2",
							element = "Text",
							name = panel.Binding + "H2",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "H2",
							element = "ForeColor",
							name = panel.Binding + "H2",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Air",
							element = "Text",
							name = panel.Binding + "Air",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Air",
							element = "ForeColor",
							name = panel.Binding + "Air",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "N2",
							element = "Text",
							name = panel.Binding + "尾吹",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "N2",
							element = "ForeColor",
							name = panel.Binding + "尾吹",
							type = "mColor"
						});
						break;
					// NPD uses the same FID-named controls as FID/FPD but binds Status to a
					// different item suffix. It always shows the AD panel with a 'V' unit, bound
					// to its own item.
					case "NPD":
						UpdateViewItem(cfg.ViewList, new ViewItem
						{
							ctrlname = "label" + ctrename,
							element = "Text",
							mString = ctrename
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = ctrename.ToLower(),
							element = "Status",
							name = panel.Binding + "开关状态",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = ctrename.ToLower(),
							element = "IsIgniting",
							name = panel.Binding + "Igniting",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "pA",
							element = "Text",
							name = panel.Binding + "信号",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Temp",
							element = "Text",
							name = panel.Binding + "温度",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Temp",
							element = "ForeColor",
							name = panel.Binding + "温度",
							type = "mColor"
						});
						UpdateViewItem(cfg.ViewList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "AD",
							element = "Visible",
							mString = "true"
						});
						UpdateViewItem(cfg.ViewList, new ViewItem
						{
							ctrlname = "label" + ctrename + "ADUnit",
							element = "Text",
							mString = "V"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "AD",
							element = "Text",
							name = panel.Binding + "铷珠电压",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "AD",
							element = "ForeColor",
							name = panel.Binding + "铷珠电压",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "H2",
							element = "Text",
							name = panel.Binding + "H2",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "H2",
							element = "ForeColor",
							name = panel.Binding + "H2",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Air",
							element = "Text",
							name = panel.Binding + "Air",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Air",
							element = "ForeColor",
							name = panel.Binding + "Air",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "N2",
							element = "Text",
							name = panel.Binding + "尾吹",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "N2",
							element = "ForeColor",
							name = panel.Binding + "尾吹",
							type = "mColor"
						});
						break;
					// TCD binds an IsOpen element on the bare lowercase name, a signal label
					// ending in 'uV', and Makeup and Ref pairs. It writes no label text for its
					// own name.
					case "TCD":
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = ctrename.ToLower(),
							element = "IsOpen",
							name = panel.Binding + "开关状态",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "uV",
							element = "Text",
							name = panel.Binding + "信号",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Temp",
							element = "Text",
							name = panel.Binding + "温度",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Temp",
							element = "ForeColor",
							name = panel.Binding + "温度",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Makeup",
							element = "Text",
							name = panel.Binding + "尾吹气",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Makeup",
							element = "ForeColor",
							name = panel.Binding + "尾吹气",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Ref",
							element = "Text",
							name = panel.Binding + "参考气",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Ref",
							element = "ForeColor",
							name = panel.Binding + "参考气",
							type = "mColor"
						});
						break;
					// PDD binds only the signal label plus the Gas and Temp pairs; no status
					// element is bound for it.
					case "PDD":
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "pA",
							element = "Text",
							name = panel.Binding + "信号",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Gas",
							element = "Text",
							name = panel.Binding + "载气",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Gas",
							element = "ForeColor",
							name = panel.Binding + "载气",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Temp",
							element = "Text",
							name = panel.Binding + "温度",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Temp",
							element = "ForeColor",
							name = panel.Binding + "温度",
							type = "mColor"
						});
						break;
					// ECD is the only detector whose status goes to an 'OnOff'-prefixed control
					// and is typed mBool rather than mDouble.
					case "ECD":
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "OnOff" + ctrename,
							element = "Status",
							name = panel.Binding + "电压状态",
							type = "mBool"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Signal",
							element = "Text",
							name = panel.Binding + "信号",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Temp",
							element = "Text",
							name = panel.Binding + "温度",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Temp",
							element = "ForeColor",
							name = panel.Binding + "温度",
							type = "mColor"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "label" + ctrename + "Gas",
							element = "Text",
							name = panel.Binding + "尾吹",
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "panel" + ctrename + "Gas",
							element = "ForeColor",
							name = panel.Binding + "尾吹",
							type = "mColor"
						});
						break;
					// Any other type gets only the panel's visibility and text entries written
					// above.
					default:
						break;
				}
				// Reached only if every step succeeded. After an exception this line is skipped
				// and Info carries the message instead.
				rsp.Result = true;
			}
			catch (Exception e)
			{
				Log.Error(e);
				rsp.Info = e.Message;
			}
			return rsp;
		}

		/// <summary>
		/// Adds the view and binding entries for one inlet, with the same panel and tab-page rules
		/// as the detector helper. Here the name only loses its parentheses, so inlet types are not
		/// remapped. Each known type also binds the flow of a matching column, whose item name is
		/// built from inlet.Name rather than from panel.Binding.
		/// </summary>
		private RespMsg UpdateDevViewItem_Inlet(ViewState cfg, DevCfgItemStatus inlet)
		{
			RespMsg rsp = new RespMsg();
			try
			{
				string ctrlname = inlet.Name.Replace("(", "").Replace(")", "");
				ControlStatus panel = CreateControlStatus("panel" + ctrlname, true, "", inlet.Name);
				if (panel.Name.Contains("tabPage") && !panel.Visible)
				{
					UpdateViewItem(cfg.ViewList, new ViewItem
					{
						ctrlname = panel.Name,
						element = "Parent",
						mString = ""
					});
				}
				else
				{
					UpdateViewItem(cfg.ViewList, new ViewItem
					{
						ctrlname = panel.Name,
						element = "Visible",
						mString = panel.Visible.ToString().ToLower()
					});
				}
				UpdateViewItem(cfg.ViewList, new ViewItem
				{
					ctrlname = panel.Name,
					element = "Text",
					mString = panel.Text
				});
				// SSL, VI and MMI bind total, split and purge flow, pressure, column flow and
				// temperature. PPIP drops split flow, and COC also drops total flow. Other types
				// get only the panel entries.
				switch (inlet.TypeName)
				{
					case "SSL":
					case "VI":
					case "MMI":
						{
							// Taken from panel.Name, not from ctrlname, so it follows whatever
							// name CreateControlStatus produced. Replace removes every 'panel' in
							// it, not just the prefix.
							string inletCtrlname = panel.Name.Replace("panel", "");
							// Column flow controls reuse the inlet's control name with the type
							// swapped for "Col". If panel.Name is "panelSSLF", inletCtrlname is "SSLF"
							// and colCtrlname is "ColF", giving "labelColFFlow".
							string colCtrlname = inletCtrlname.Replace(inlet.TypeName, "Col");
							// Swaps the type text in the raw inlet name, parentheses kept, for a
							// fixed prefix: 'SSL(F)' becomes that prefix followed by '(F)'. The
							// flow suffix is appended when the name is used below.
							string colName = inlet.Name.Replace(inlet.TypeName, "色谱柱");
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "TF",
								element = "Text",
								name = panel.Binding + "总流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "TF",
								element = "ForeColor",
								name = panel.Binding + "总流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "SF",
								element = "Text",
								name = panel.Binding + "分流流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "SF",
								element = "ForeColor",
								name = panel.Binding + "分流流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "PF",
								element = "Text",
								name = panel.Binding + "吹扫流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "PF",
								element = "ForeColor",
								name = panel.Binding + "吹扫流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "Pres",
								element = "Text",
								name = panel.Binding + "压力",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "Pres",
								element = "ForeColor",
								name = panel.Binding + "压力",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + colCtrlname + "Flow",
								element = "Text",
								name = colName + "流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + colCtrlname + "Flow",
								element = "ForeColor",
								name = colName + "流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "Temp",
								element = "Text",
								name = panel.Binding + "温度",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "Temp",
								element = "ForeColor",
								name = panel.Binding + "温度",
								type = "mColor"
							});
							break;
						}
					case "PPIP":
						{
							string inletCtrlname = panel.Name.Replace("panel", "");
							// Does the same swap with the literal 'PPIP' instead of
							// inlet.TypeName; the result matches whenever TypeName holds that
							// literal.
							string colCtrlname = inletCtrlname.Replace("PPIP", "Col");
							string colName = inlet.Name.Replace("PPIP", "色谱柱");
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "TF",
								element = "Text",
								name = panel.Binding + "总流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "TF",
								element = "ForeColor",
								name = panel.Binding + "总流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "PF",
								element = "Text",
								name = panel.Binding + "吹扫流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "PF",
								element = "ForeColor",
								name = panel.Binding + "吹扫流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "Pres",
								element = "Text",
								name = panel.Binding + "压力",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "Pres",
								element = "ForeColor",
								name = panel.Binding + "压力",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + colCtrlname + "Flow",
								element = "Text",
								name = colName + "流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + colCtrlname + "Flow",
								element = "ForeColor",
								name = colName + "流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "Temp",
								element = "Text",
								name = panel.Binding + "温度",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "Temp",
								element = "ForeColor",
								name = panel.Binding + "温度",
								type = "mColor"
							});
							break;
						}
					case "COC":
						{
							string inletCtrlname = panel.Name.Replace("panel", "");
							// Same swap with the literal 'COC'. This branch binds no total or
							// split flow controls, only purge flow, pressure, column flow and
							// temperature.
							string colCtrlname = inletCtrlname.Replace("COC", "Col");
							string colName = inlet.Name.Replace("COC", "色谱柱");
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "PF",
								element = "Text",
								name = panel.Binding + "吹扫流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "PF",
								element = "ForeColor",
								name = panel.Binding + "吹扫流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "Pres",
								element = "Text",
								name = panel.Binding + "压力",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "Pres",
								element = "ForeColor",
								name = panel.Binding + "压力",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + colCtrlname + "Flow",
								element = "Text",
								name = colName + "流量",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + colCtrlname + "Flow",
								element = "ForeColor",
								name = colName + "流量",
								type = "mColor"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + inletCtrlname + "Temp",
								element = "Text",
								name = panel.Binding + "温度",
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + inletCtrlname + "Temp",
								element = "ForeColor",
								name = panel.Binding + "温度",
								type = "mColor"
							});
							break;
						}
					default:
						break;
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

		/// <summary>
		/// Binds one mBool Status entry per IO name, to a control named 'valve' plus the name; the
		/// IO name is also the bound item name. Null and empty names are skipped, and a name listed
		/// twice is passed to UpdateViewItem twice. A null list throws, and the catch turns that
		/// into a failed RespMsg. Because this method is static and calls UpdateViewItem
		/// unqualified, UpdateViewItem must be static as well.
		/// </summary>
		public static RespMsg UpdateDevViewItem_IOs(ViewState cfg, List<string> IOs)
		{
			RespMsg rsp = new RespMsg();
			try
			{
				for (int i = 0; i < IOs.Count; i++)
				{
					if (!string.IsNullOrEmpty(IOs[i]))
					{
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = "valve" + IOs[i],
							element = "Status",
							name = IOs[i],
							type = "mBool"
						});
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

		/// <summary>
		/// Fills four fixed slots numbered 1 to 4. For each slot that has a name in VBoxTemps, its
		/// label and panel are bound to that name. For each slot past the end of the list, every
		/// BindList entry whose control name contains that slot's text is removed instead. With
		/// three names, slots 1 to 3 are bound and entries containing 'VBoxTemp4' are removed;
		/// names after the fourth are ignored.
		/// </summary>
		public static RespMsg UpdateDevViewItem_VBoxTemps(ViewState cfg, List<string> VBoxTemps)
		{
			RespMsg rsp = new RespMsg();
			try
			{
				for (int i = 0; i < 4; i++)
				{
					if (VBoxTemps.Count > i)
					{
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = $"labelVBoxTemp{i + 1}",
							element = "Text",
							name = VBoxTemps[i],
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = $"panelVBoxTemp{i + 1}",
							element = "ForeColor",
							name = VBoxTemps[i],
							type = "mColor"
						});
					}
					else
					{
						// RemoveAll runs the lambda at once, so the captured loop index still
						// holds this slot's value. The substring test removes both the label entry
						// and the panel entry for the slot.
						cfg.BindList.RemoveAll((ViewItem a) => a.ctrlname.Contains($"VBoxTemp{i + 1}"));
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

		/// <summary>
		/// Same four-slot scheme as the VBoxTemps helper, using 'AuxT' control names. A slot past
		/// the end of AuxTemps has its 'AuxT' entries removed from BindList.
		/// </summary>
		public static RespMsg UpdateDevViewItem_AuxTemps(ViewState cfg, List<string> AuxTemps)
		{
			RespMsg rsp = new RespMsg();
			try
			{
				for (int i = 0; i < 4; i++)
				{
					if (AuxTemps.Count > i)
					{
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = $"labelAuxT{i + 1}",
							element = "Text",
							name = AuxTemps[i],
							type = "mDouble"
						});
						UpdateViewItem(cfg.BindList, new ViewItem
						{
							ctrlname = $"panelAuxT{i + 1}",
							element = "ForeColor",
							name = AuxTemps[i],
							type = "mColor"
						});
					}
					else
					{
						cfg.BindList.RemoveAll((ViewItem a) => a.ctrlname.Contains($"AuxT{i + 1}"));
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

		/// <summary>
		/// Builds a fresh ViewState from the user configuration's current status and writes it to
		/// ViewSysStruct.xml. Entries are added in a fixed order: the 'ovenFan' and 'Col1Temp'
		/// bindings, the visibility and text of each current device control, then each detector,
		/// each inlet, and the gases of controllers whose name contains 'AUX'. Result is the return
		/// value of XmlWrite. Any exception before the write is logged, skips the write, and leaves
		/// Info set.
		/// </summary>
		public RespMsg InitModules_Step9(DevCfgSysCfg sysCfg, DevCfgUsrCfg usrCfg)
		{
			RespMsg rsp = new RespMsg();
			try
			{
				// Starts empty on each call, so only what this method adds is written to the file.
				ViewState cfg = new ViewState();
				cfg.AutoMax = true;
				cfg.RePos = false;
				DevCfgStatus sts = usrCfg.Status;
				// Plain concatenation, so SavePath must end with a path separator: 'cfgroot/'
				// gives 'cfgroot/SysCfg/ViewSysStruct.xml'.
				string ViewPath = sts.SavePath + "SysCfg/ViewSysStruct.xml";
				List<ControlStatus> ctrs = sts.CurrentDevCtrls;

				UpdateViewItem(cfg.BindList, new ViewItem
				{
					ctrlname = "ovenFan",
					element = "Status",
					name = "炉膛风扇",
					type = "mBool"
				});
				UpdateViewItem(cfg.BindList, new ViewItem
				{
					ctrlname = "labelCol1Temp",
					element = "Text",
					name = "炉膛温度",
					type = "mDouble"
				});
				UpdateViewItem(cfg.BindList, new ViewItem
				{
					ctrlname = "panelCol1Temp",
					element = "ForeColor",
					name = "炉膛温度",
					type = "mColor"
				});
				// Applies the tab-page rule to every control in CurrentDevCtrls. The detector and
				// inlet helpers apply it again to the panels they create.
				foreach (ControlStatus item in ctrs)
				{
					if (item.Name.Contains("tabPage") && !item.Visible)
					{
						UpdateViewItem(cfg.ViewList, new ViewItem
						{
							ctrlname = item.Name,
							element = "Parent",
							mString = ""
						});
					}
					else
					{
						UpdateViewItem(cfg.ViewList, new ViewItem
						{
							ctrlname = item.Name,
							element = "Visible",
							mString = item.Visible.ToString().ToLower()
						});
					}
					UpdateViewItem(cfg.ViewList, new ViewItem
					{
						ctrlname = item.Name,
						element = "Text",
						mString = item.Text
					});
				}
				// The RespMsg from each helper is discarded. Because every helper catches its own
				// exceptions, a detector or inlet that throws is logged and the loops go on with
				// the next one.
				for (int a = 0; a < sts.Detectors.Count; a++)
				{
					DevCfgItemStatus det = sts.Detectors[a];
					UpdateDevViewItem_Detector(cfg, det);
				}
				for (int i = 0; i < sts.Inlets.Count; i++)
				{
					DevCfgItemStatus inlet = sts.Inlets[i];
					UpdateDevViewItem_Inlet(cfg, inlet);
				}
				for (int j = 0; j < sts.Controllers.Count; j++)
				{
					DevCfgItemStatus ctrler = sts.Controllers[j];
					// Only controllers whose name contains 'AUX' add entries; all others are
					// skipped.
					if (ctrler.Name.Contains("AUX"))
					{
						List<DevCfgItemStatus> gases = CreateModuleGases(sysCfg, ctrler);
						foreach (DevCfgItemStatus gas in gases)
						{
							// The control name is the gas name with a fixed substring replaced by
							// 'Pres', while the bound item keeps the original gas name.
							string gasname = gas.Name.Replace("载气", "Pres");
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "label" + gasname,
								element = "Text",
								name = gas.Name,
								type = "mDouble"
							});
							UpdateViewItem(cfg.BindList, new ViewItem
							{
								ctrlname = "panel" + gasname,
								element = "ForeColor",
								name = gas.Name,
								type = "mColor"
							});
						}
					}
				}
				rsp.Result = mConfig.XmlWrite(ViewPath, cfg, null);
			}
			catch (Exception e)
			{
				Log.Error(e);
				rsp.Info = e.Message;
			}
			return rsp;
		}

		/// <summary>
		/// Returns the parameter name at a position, taken from the items whose Name equals name.
		/// Returns an empty string when no item matches, when no matching item has a non-blank name
		/// at index, or when anything throws. A negative index passes the Count check and then
		/// throws, so the catch also yields an empty string.
		/// </summary>
		public static string FindParamName(MtdSysCfg cfg, string name, int index)
		{
			try
			{
				// FindAll keeps list order, and that order decides which match wins in the loop
				// below.
				List<MtdItem> items = cfg.List.FindAll((MtdItem a) => a.Name == name);
				if (items == null)
				{
					return "";
				}
				// The first item in list order with a non-blank name at index wins. Items with a
				// blank name, or with no parameter at index, fall through to the next one.
				foreach (MtdItem item in items)
				{
					if (index < item.Params.Count && !string.IsNullOrWhiteSpace(item.Params[index].Name))
					{
						return item.Params[index].Name;
					}
				}
				return "";
			}
			catch
			{
				return "";
			}
		}
	}
}
