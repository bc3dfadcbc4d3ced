namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (SKU_ID, LOT_ATTR06, TO_CASE_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record pm<T1, T2, T3>(T1 SKU_ID, T2 LOT_ATTR06, T3 TO_CASE_ID);
}
