namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (Item1, Item2) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record arp<T1, T2>(T1 Item1, T2 Item2);
}
