/*
 * Enums carrying Chinese descriptions. LPN_STATUS marks a half or full pallet. LocConvergeType
 * lists special merge, merge and one more kind. RatioCompare means at least the set value (MORE)
 * or below it (LESS).
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public enum LPN_STATUS
    {
        [Description("半盘")]
        半盘,
        [Description("满盘")]
        满盘
    }

    internal enum LocConvergeType
    {
        [Description("特殊合流区")]
        SpecialMergeContainer,
        [Description("合流区")]
        MergeContainer,
        [Description("大件")]
        DJ
    }

    public enum RatioCompare
    {
        [Description("大口味货品备货上货位占比大于等于设定值")]
        MORE,
        [Description("大口味货品备货上货位占比小于设定值")]
        LESS
    }
}
