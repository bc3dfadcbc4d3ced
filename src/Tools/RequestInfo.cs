namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// The per-request holder that src/Tools/ServiceRegister.cs registers per scope (AddScoped), so a
    /// value set early in a request is seen by every component resolved later in it. No file reads
    /// or sets a value on it, so it declares none.
    /// </summary>
    public class RequestInfo
    {
    }
}
