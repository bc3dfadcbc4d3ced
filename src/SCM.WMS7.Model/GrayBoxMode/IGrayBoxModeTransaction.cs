namespace SCM.WMS7.Model.GrayBoxMode
{
    /// <summary>
    /// A row whose inventory change moves stock between physical actual locations in gray box mode.
    /// </summary>
    public interface IGrayBoxModeTransaction
    {
        string GetFromPhysicsActualLoc();

        string GetToPhysicsActualLoc();
    }
}
