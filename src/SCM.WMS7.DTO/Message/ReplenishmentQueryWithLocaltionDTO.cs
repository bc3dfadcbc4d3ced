namespace SCM.WMS7.DTO.Message
{
    public class ReplenishmentQueryWithLocaltionDTO
    {
    }
}
