namespace SCM.WMS7.DTO.Api.Message
{
    public static class SendEmailAttachment
    {
    }
}
