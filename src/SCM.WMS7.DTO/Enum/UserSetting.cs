/*
 * Names user setting keys for date, money, quantity, price and weight formats and for decimal
 * rounding; several keys are Chinese names.
 */
using System;
namespace SCM.WMS7.DTO.Enum
{
    public enum UserSetting
    {
        Ageing,
        BillChargeDecimalDigits,
        DateTime,
        Money,
        PriceDigits,
        Quantity,
        RECEIVABLE_DECIMAL,
        ROUND_METHOD_SC,
        Rounding_Decimal_Money,
        UnitPrice,
        WeigntVolume,
        piece_qty_decimal_places,
        大于0小于1的数的取值,
        数量小数处理,
        行站某日资费数量小数点取舍方式,
        费用小数处理,
    }
}
