namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (OTR_UDF7, Item2) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record bi<T1, T2>(T1 OTR_UDF7, T2 Item2);
}
