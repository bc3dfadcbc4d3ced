/*
 * Nests the sync data category names for billing contract and rent data, each value equal to its
 * member name.
 */
namespace SCM.WMS7.DTO.Exp
{
    public static class CommonString
    {
        public static class SyncDataCategory
        {
            public const string BillingContract = "BillingContract";
            public const string BillingRent = "BillingRent";
            public const string BillingRentDelete = "BillingRentDelete";
        }
    }
}
