using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 方法配置: the method items of one configuration.
    /// </summary>
    public class MtdSysCfg
    {
        public List<MtdItem> List { get; set; } = new List<MtdItem>();
    }

    public class MtdItem
    {
        public string Name { get; set; } = "";
        public List<MtdParam> Params { get; set; } = new List<MtdParam>();
    }

    public class MtdValue
    {
        public List<MtdParam> Params { get; set; } = new List<MtdParam>();
    }

    public class MtdParam
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// 模块指令: a format string and the typed values that fill it.
    /// </summary>
    public class ClientCmd
    {
        [XmlAttribute]
        public string cmd { get; set; } = "";
        public List<object> paramList { get; set; } = new List<object>();
    }
}
