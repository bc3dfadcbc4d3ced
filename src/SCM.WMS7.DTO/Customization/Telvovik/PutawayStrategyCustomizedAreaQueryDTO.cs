namespace SCM.WMS7.DTO.Customization.Telvovik
{
    public class PutawayStrategyCustomizedAreaQueryDTO
    {
    }
}
