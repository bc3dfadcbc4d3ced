namespace SCM.WMS7.DTO.Enum
{
    public enum Module
    {
        Lpn,
        LpnMove,
        InvOtransferSku,
        Outbound,
        CustomsDeclaration,
        Pick,
        Stockup,
        ShippingContainer,
        InvMove,
        LpnReset,
        INVOTRANSFER,
        ShippingOrder,
        OutboundOrder,
        SHIPPING,
    }
}
