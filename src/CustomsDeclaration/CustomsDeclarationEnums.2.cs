/*
 * Defines enums whose Description attributes carry the display text.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public enum LPN_STATUS
    {
        [Description("半盘")]
        半盘 = 0,

        [Description("满盘")]
        满盘 = 1,
    }

    /// <summary>
    /// Internal, so it can only be used within this assembly.
    /// </summary>
    internal enum LocConvergeType
    {
        [Description("特殊合流区")]
        SpecialMergeContainer = 0,

        [Description("合流区")]
        MergeContainer = 1,

        [Description("大件")]
        DJ = 2,
    }

    /// <summary>
    /// The threshold splits at the set value, and equality counts as MORE. At exactly the set ratio
    /// the result is MORE, not LESS.
    /// </summary>
    public enum RatioCompare
    {
        [Description("大口味货品备货上货位占比大于等于设定值")]
        MORE = 0,

        [Description("大口味货品备货上货位占比小于设定值")]
        LESS = 1,
    }
}
