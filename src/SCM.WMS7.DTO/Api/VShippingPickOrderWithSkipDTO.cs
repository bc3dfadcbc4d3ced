namespace SCM.WMS7.DTO.Api
{
    public class VShippingPickOrderWithSkipDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public bool IsCompleted { get; set; }
    }
}
