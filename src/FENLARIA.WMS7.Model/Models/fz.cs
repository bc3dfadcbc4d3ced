namespace FENLARIA.WMS7.Model.Models
{
    /// <summary>A value of (LPN_ID, CASE_ID, LOC) that compares by its values: the service layer groups picks by it.</summary>
    public sealed record fz<T1, T2, T3>(T1 LPN_ID, T2 CASE_ID, T3 LOC);
}
