/*
 * Enumerations whose display texts sit in Description attributes, with helpers that turn values
 * into those texts and back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PelteTor.DataDef
{
    public enum DET_TYPE
    {
        [Description("FID")] FID,
        [Description("NPD")] NPD,
        [Description("TCD")] TCD,
        [Description("ECD")] ECD,
        [Description("FPD")] FPD,
        [Description("PDD")] PDD
    }

    public enum EPC_TYPE
    {
        [Description("EPC")] EPC,
        [Description("AUX")] AUX
    }

    /// <summary>
    /// The explicit values give GetModuleID its thousands digit: bus 1, 控制器, type 3 and id 4 give
    /// 10000 + 2000 + 300 + 4 = 12304.
    /// </summary>
    public enum ModuleCategory
    {
        [Description("检测器")] 检测器 = 1,
        [Description("控制器")] 控制器 = 2
    }

    public enum EPCChanType
    {
        [Description("压力")] 压力,
        [Description("流量")] 流量,
        [Description("泵")] 泵
    }

    public enum GPIOChanType
    {
        [Description("电磁阀")] 电磁阀,
        [Description("固态电磁阀")] 固态电磁阀
    }

    public enum ACK_ID
    {
        NORMAL = 0,
        ERROR = 1
    }

    public enum RestartType
    {
        TCPIP,
        SystemCmd
    }

    public static class EnumExtension
    {
        public static string GetDescription(this Enum value)
        {
            // A value with no named member, such as a cast number, has no field here and falls
            // back to ToString.
            var field = value.GetType().GetField(value.ToString());
            var attr = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attr == null ? value.ToString() : attr.Description;
        }

        public static List<string> GetDescs<T>() where T : Enum
        {
            return Enum.GetValues(typeof(T)).Cast<Enum>().Select(a => a.GetDescription()).ToList();
        }

        public static T ParseFromDesc<T>(string desc) where T : Enum
        {
            // Throws InvalidOperationException when no member has that text; if two members share
            // a text, the first in GetValues order wins.
            return Enum.GetValues(typeof(T)).Cast<T>().First(a => a.GetDescription() == desc);
        }
    }
}
