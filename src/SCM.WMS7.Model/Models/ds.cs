namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (SHIPPING_ORDER_ID, ORDER_LINE_ID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record ds<T1, T2>(T1 SHIPPING_ORDER_ID, T2 ORDER_LINE_ID);
}
