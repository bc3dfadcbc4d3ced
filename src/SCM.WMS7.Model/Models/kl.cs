namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (SOD_UDF7, Item2, UDF10_VAL) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record kl<T1, T2, T3>(T1 SOD_UDF7, T2 Item2, T3 UDF10_VAL);
}
