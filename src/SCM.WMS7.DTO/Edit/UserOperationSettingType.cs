/*
 * Lists the kinds of user operation setting. QuickSearch, the only member, has the value 0.
 */
namespace SCM.WMS7.DTO.Edit
{
    public enum UserOperationSettingType
    {
        QuickSearch,
    }
}
