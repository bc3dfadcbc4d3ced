namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (LPN_ID, SKU_ID, SKU_NAME, ALLOCATED_QTY, PICKED_QTY, SHIPPED_QTY) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record kr<T1, T2, T3, T4, T5, T6>(T1 LPN_ID, T2 SKU_ID, T3 SKU_NAME, T4 ALLOCATED_QTY, T5 PICKED_QTY, T6 SHIPPED_QTY);
}
