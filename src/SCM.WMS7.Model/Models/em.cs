namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (OwnerId, SkuId, OrgObj) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record em<T1, T2, T3>(T1 OwnerId, T2 SkuId, T3 OrgObj);
}
