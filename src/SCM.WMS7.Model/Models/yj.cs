namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (OTRANSFER_ID, LINE_ID, CaseId, TO_LOT_ATTR03) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record yj<T1, T2, T3, T4>(T1 OTRANSFER_ID, T2 LINE_ID, T3 CaseId, T4 TO_LOT_ATTR03);
}
