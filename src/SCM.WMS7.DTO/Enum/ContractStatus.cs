namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A contract's status codes, stored as numbers; the code uses the members as int constants.
    /// A contract is saved at 10 and moved 10 -> 20 -> 30 (UpdateContractStatus); its rates are
    /// edited only at 10 (SaveContractRate). Billing takes the effective contracts, 30, and its
    /// "matched at order creation" pass also the expired ones, 40 (生效 30, 已过期 40 of
    /// GetRaleDatasByBillDate).
    /// </summary>
    public static class ContractStatus
    {
        public const int Active = 30;
        public const int Open = 10;
        public const int Active2 = 40;
    }
}
