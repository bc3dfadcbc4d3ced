namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (SKU_ID, ALLOCATE_RULE_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record uo<T1, T2>(T1 SKU_ID, T2 ALLOCATE_RULE_ID);
}
