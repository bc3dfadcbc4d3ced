namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Flags passed as strings to the inventory procedures (ExecuteSpInventory's ischeckinv): N is "N".</summary>
    public static class OprSeqFlag
    {
        public const string N = "N";
    }
}
