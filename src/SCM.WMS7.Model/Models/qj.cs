namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (INVCOUNT_ID, WH_GID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record qj<T1, T2>(T1 INVCOUNT_ID, T2 WH_GID);
}
