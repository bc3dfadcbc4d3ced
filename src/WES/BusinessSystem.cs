namespace SCM.WMS7.Service.WES
{
    /// <summary>The business systems a WES request can come from.</summary>
    public enum BusinessSystem
    {
        Wms,
    }
}
