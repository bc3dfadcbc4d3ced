namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (LINE_ID, OTRD_UDF8, OTRD_UDF9) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record bj<T1, T2, T3>(T1 LINE_ID, T2 OTRD_UDF8, T3 OTRD_UDF9);
}
