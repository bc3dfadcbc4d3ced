namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (LpnId, CaseId) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record ew<T1, T2>(T1 LpnId, T2 CaseId);
}
