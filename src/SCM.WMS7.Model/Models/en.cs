namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (OWNER_ID, SKU_ID, PACK_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record en<T1, T2, T3>(T1 OWNER_ID, T2 SKU_ID, T3 PACK_ID);
}
