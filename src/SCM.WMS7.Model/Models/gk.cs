namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (RECEIPT_ID, OWNER_ID, SKU_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record gk<T1, T2, T3>(T1 RECEIPT_ID, T2 OWNER_ID, T3 SKU_ID);
}
