namespace SCM.WMS7.DTO.Import
{
    public class ImportAuthorizationDTO
    {
    }
}
