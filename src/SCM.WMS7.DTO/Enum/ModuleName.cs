namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The order-type codes of the VAS modules (as putaway_task_detail.ORDER_TYPE holds them).</summary>
    public static class ModuleName
    {
        public const string Disassembly = "DISASSEMBLY";
    }
}
