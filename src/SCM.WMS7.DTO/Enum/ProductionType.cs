/*
 * Six types numbered 0 to 5; Assembly is 0 and 增值订单 is 5.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ProductionType
    {
        Assembly,
        Disassembly,
        PrepVasShippingOrder,
        Vas,
        Consumption,
        增值订单,
    }
}
