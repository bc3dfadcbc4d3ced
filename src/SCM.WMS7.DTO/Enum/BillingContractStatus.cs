namespace SCM.WMS7.DTO.Enum
{
    public enum BillingContractStatus
    {
        /// <summary>A new contract's status (10): its status row is stamped when the contract is saved, as the rent's row 10 is.</summary>
        New = 10,
    }
}
