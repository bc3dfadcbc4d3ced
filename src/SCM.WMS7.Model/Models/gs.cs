namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (SKU_ID, LOC, LPN_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record gs<T1, T2, T3>(T1 SKU_ID, T2 LOC, T3 LPN_ID);
}
