namespace SCM.WMS7.DTO.Result
{
    public static class SqlHelper
    {
        /// <summary>
        /// The unbilled inventory-history snapshot rows (DBSql.inv_InvHistoryIsBillingN without its
        /// day window); callers append " AND " and their conditions.
        /// </summary>
        public static string inv_InvHistoryIsBillingN = @"SELECT * FROM INVENTORY_HISTORY WHERE IS_BILLING = 'N'";
    }
}
