namespace SCM.WMS7.DTO.Api.Attachment
{
    public static class AttachmentOperation
    {
    }
}
