using System;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 重启状态
    /// </summary>
    public class RestartInfo
    {
        public bool IsRestarting { get; set; }
        public string Information { get; set; } = "";
        public int Percent { get; set; }
        public bool Result { get; set; }
    }

    /// <summary>
    /// 多语言: the source texts are Chinese, and for them the text itself is the translation.
    /// </summary>
    public class PelteTorLocalizer
    {
        public PelteTorLocalizer(Type type)
        {
        }

        public string this[string name] => name;
    }
}
