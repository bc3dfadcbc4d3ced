namespace SCM.WMS7.Service.Retail
{
    /// <summary>
    /// Tells the retail network about picks cancelled for shortage and the moves made for them.
    /// </summary>
    public class NtrProvenInv
    {
    }
}
