/*
 * View data for a window: property settings for controls and bindings of controls to data.
 */
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 界面视图: control properties (ViewList) and live data bindings (BindList).
    /// </summary>
    public class ViewState
    {
        public bool AutoMax { get; set; }
        public bool RePos { get; set; }
        public List<ViewItem> ViewList { get; set; } = new List<ViewItem>();
        public List<ViewItem> BindList { get; set; } = new List<ViewItem>();
    }

    /// <summary>
    /// UpdateViewItem treats ctrlname, element and name together as the key, so two items that
    /// differ only in mString, type or subname replace each other.
    /// </summary>
    public class ViewItem
    {
        public string ctrlname { get; set; } = "";
        public string element { get; set; } = "";
        /// <summary>
        /// The value set on the control's element, for example "true" for Visible.
        /// </summary>
        public string mString { get; set; } = "";
        public string name { get; set; } = "";
        public string type { get; set; } = "";
        public string subname { get; set; } = "";
    }

    public class ControlStatus
    {
        public string Name { get; set; } = "";
        public bool Visible { get; set; }
        public string Text { get; set; } = "";
        public string Binding { get; set; } = "";
    }
}
