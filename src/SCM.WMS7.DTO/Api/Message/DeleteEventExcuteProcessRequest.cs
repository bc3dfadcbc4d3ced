namespace SCM.WMS7.DTO.Api.Message
{
    public class DeleteEventExcuteProcessRequest
    {
    }
}
