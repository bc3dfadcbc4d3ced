namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (LOC, OWNER_ID, SKU_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record dq<T1, T2, T3>(T1 LOC, T2 OWNER_ID, T3 SKU_ID);
}
