namespace SCM.WMS7.DTO.Enum.QuickSearch
{
    /// <summary>The business-data modules the quick search looks in (one data source repository each).</summary>
    public enum BusinessDataSearchType
    {
        AssemblyOrder,
        DisassemblyOrder,
        InvAdj,
        InvCount,
        InvMove,
        InvTransfer,
        LoadOrder,
        Receipt,
        ShippingContainer,
        ShippingOrder,
        VasOrder,
        Wave,
    }
}
