namespace PelteTor.DataDef
{
    /// <summary>
    /// 通用返回消息: Result stays false until a caller sets it.
    /// </summary>
    public class RespMsg
    {
        public bool Result { get; set; } = false;
        public string Info { get; set; } = "";
        public string Msg { get; set; } = "";
    }

    /// <summary>
    /// 界面显示消息: a message key with its arguments, for the UI to show in its language.
    /// </summary>
    public static class DisplayMsg
    {
        public static string Parse(string key, params object[] args)
        {
            return args.Length == 0 ? key : key + ":" + string.Join(",", args);
        }
    }

    public class LicenseKey
    {
        public string License1 { get; set; } = "";
        public string License2 { get; set; } = "";
    }
}
