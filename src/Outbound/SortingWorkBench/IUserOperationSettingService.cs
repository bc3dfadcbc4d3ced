/*
 * Reads and saves a UserOperationSettingDTO per user; GetSetting's settingType is nullable, so
 * null is a permitted argument.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Outbound.SortingWorkBench
{
    /// <summary>
    /// 用户操作设置
    /// </summary>
    public interface IUserOperationSettingService
    {
        UserOperationSettingDTO GetSetting(string userID, UserOperationSettingType? settingType);

        void SaveSetting(UserOperationSettingDTO data);
    }
}
