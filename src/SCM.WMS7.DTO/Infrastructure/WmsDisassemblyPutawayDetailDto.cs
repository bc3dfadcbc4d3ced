namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsDisassemblyPutawayDetailDto
    {
    }
}
