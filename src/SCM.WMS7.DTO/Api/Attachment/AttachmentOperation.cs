/*
 * Enum with one member, On, whose underlying value is 0.
 */
namespace SCM.WMS7.DTO.Api.Attachment
{
    public enum AttachmentOperation
    {
        On,
    }
}
