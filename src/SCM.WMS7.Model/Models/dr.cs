namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (LOC, SKU_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record dr<T1, T2>(T1 LOC, T2 SKU_ID);
}
