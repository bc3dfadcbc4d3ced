using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class UserSetting
    {
        public static string Ageing { get; set; }
        public static string BillChargeDecimalDigits { get; set; }
        public static DateTime? DateTime { get; set; }
        public static string Money { get; set; }
        public static decimal? PriceDigits { get; set; }
        public static string Quantity { get; set; }
        public static string RECEIVABLE_DECIMAL { get; set; }
        public static string ROUND_METHOD_SC { get; set; }
        public static decimal? Rounding_Decimal_Money { get; set; }
        public static string UnitPrice { get; set; }
        public static decimal? WeigntVolume { get; set; }
        public static decimal? piece_qty_decimal_places { get; set; }
        public static string 大于0小于1的数的取值 { get; set; }
        public static string 数量小数处理 { get; set; }
        public static string 行站某日资费数量小数点取舍方式 { get; set; }
        public static string 费用小数处理 { get; set; }
    }
}
