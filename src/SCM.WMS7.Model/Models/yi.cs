namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (Item1, Item2, Item3) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record yi<T1, T2, T3>(T1 Item1, T2 Item2, T3 Item3);
}
