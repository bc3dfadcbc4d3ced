namespace SCM.WMS7.DTO.Enum.Wdto
{
    public class ReplenishmentConfirmDTO
    {
    }
}
