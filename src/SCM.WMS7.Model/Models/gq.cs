namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (Key, Value) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record gq<T1, T2>(T1 Key, T2 Value);
}
