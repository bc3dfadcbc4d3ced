namespace SCM.WMS7.DTO.Enum
{
    public enum OperationType
    {
        SHIPPINGORDER,
        SKU,
        MOVE,
        OTRANSFER,
        PAYABLE,
        WEIGHING,
        BOX,
        VAS,
        ARRANGE,
        ProduceScrap,
        ADJUSTMENT,
    }
}
