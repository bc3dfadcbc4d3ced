namespace SCM.WMS7.DTO.Const
{
    /// <summary>
    /// Field sets that together identify a record.
    /// </summary>
    public static class ModelMutilKeyFields
    {
        /// <summary>
        /// The fields that identify one inventory record (vinventory): lot, location, LPN and case.
        /// </summary>
        public static readonly string[] InvKeyFields = { "LOT", "LOC", "LPN_ID", "CASE_ID" };
    }
}
