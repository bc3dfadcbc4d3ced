namespace SCM.WMS7.Service.Outbound.LoadOrder
{
    /// <summary>
    /// Options that control how orders are loaded.
    /// </summary>
    public class LoadOrderOptions
    {
        public bool IsDirectLoad { get; set; }
        public bool IsIgnoreLoadStatusAddDetail { get; set; }
    }

}
