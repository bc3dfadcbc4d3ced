namespace FENLARIA.WMS7.Service
{
    /// <summary>The service layer's mapper (<see cref="global::SCM.WMS7.Service.WmsAutoMapper"/>), under the FENLARIA services' namespace.</summary>
    public class WmsAutoMapper : global::SCM.WMS7.Service.WmsAutoMapper
    {
    }
}
