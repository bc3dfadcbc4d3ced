namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (RECEIPT_ID, LPN_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record mm<T1, T2>(T1 RECEIPT_ID, T2 LPN_ID);
}
