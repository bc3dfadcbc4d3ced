namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// Work queued to run in the background.
    /// </summary>
    public class BackgroundWorkBase
    {
    }
}
