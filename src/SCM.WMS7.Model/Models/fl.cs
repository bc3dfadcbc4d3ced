namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (PT_LINE_ID, PUTAWAY_QTY) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record fl<T1, T2>(T1 PT_LINE_ID, T2 PUTAWAY_QTY);
}
