/*
 * Has only OWNER, with value 0, so a default instance of the enum is OWNER.
 */
namespace SCM.WMS7.DTO.Api.Zalnolor
{
    public enum UserAttachScopeEnum
    {
        OWNER,
    }
}
