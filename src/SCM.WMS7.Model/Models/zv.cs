namespace SCM.WMS7.Model.Models
{
    /// <summary>A value of (WAVE_ID, WH_GID) that compares by its values: the service layer groups, looks up and serializes by it.</summary>
    public sealed record zv<T1, T2>(T1 WAVE_ID, T2 WH_GID);
}
