namespace SCM.WMS7.DTO.Api.Slotting
{
    public class SlottingNewSkuDTO
    {
    }
}
