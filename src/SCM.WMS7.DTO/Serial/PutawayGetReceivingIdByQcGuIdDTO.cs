namespace SCM.WMS7.DTO.Serial
{
    public class PutawayGetReceivingIdByQcGuIdDTO
    {
    }
}
