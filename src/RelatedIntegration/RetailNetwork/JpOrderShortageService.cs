namespace SCM.WMS7.Service.RelatedIntegration.RetailNetwork
{
    /// <summary>
    /// Tells the retail platform about picks cancelled for shortage.
    /// </summary>
    public class JpOrderShortageService
    {
    }
}
