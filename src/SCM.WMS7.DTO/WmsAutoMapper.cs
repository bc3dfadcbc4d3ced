namespace SCM.WMS7.DTO
{
    /// <summary>The service layer's mapper (<see cref="global::SCM.WMS7.Service.WmsAutoMapper"/>), under the DTO namespace.</summary>
    public class WmsAutoMapper : global::SCM.WMS7.Service.WmsAutoMapper
    {
    }
}
