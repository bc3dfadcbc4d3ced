namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (SKU_ID, OWNER_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record pv<T1, T2>(T1 SKU_ID, T2 OWNER_ID);
}
