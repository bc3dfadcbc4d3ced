namespace SCM.WMS7.Service.Common.Log
{
    /// <summary>
    /// Logs written around receipt changes.
    /// </summary>
    public static class LogMethod
    {
    }
}
