namespace SCM.WMS7.DTO.Api.Message
{
    public enum SendEmailAttachment
    {
        NotSend,
        SendByFile,
        SendByLink,
    }
}
