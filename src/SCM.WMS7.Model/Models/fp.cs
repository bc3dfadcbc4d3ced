namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (Data, Qty, IsComplete) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record fp<T1, T2, T3>(T1 Data, T2 Qty, T3 IsComplete);
}
