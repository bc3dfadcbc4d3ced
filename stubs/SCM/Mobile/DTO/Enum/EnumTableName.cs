// Stand-in for another system of the suite (SCM.Mobile.DTO.Enum), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Enum
{
    public enum EnumTableName
    {
        Receipt,
        ShippingOrder,
        ShippingOrderDetail,
        InvMove,
        InvAdj,
        ReceiptDetail,
        VasOrder,
        AssemblyOrder,
        DisassemblyBomDetailSku,
        QCDetail,
    }
}
