namespace SCM.WMS7.DTO.EnumType
{
    /// <summary>
    /// Step codes of a shipping order's process list (shipping_process_list.EXECUTE_OPSTEP_SC, an
    /// int, as OrderOptionStep). No code table in the tree numbers the after-dispatch step, so it
    /// takes the next free code after OrderOptionStep's (10 ... 280).
    /// </summary>
    public static class ShippingProcessDefine
    {
        public const int AfterDispatch = 290;
    }
}
