namespace SCM.WMS7.Contract.Common
{
    /// <summary>Column names of the inventory tables that the code compares field lists with.</summary>
    public static class ColNames
    {
        public const string SKU_ID = "SKU_ID";
        public const string LOC = "LOC";
        public const string LPN_ID = "LPN_ID";
        public const string TO_LOC = "TO_LOC";
        public const string FROM_LPN_ID = "FROM_LPN_ID";
    }
}
