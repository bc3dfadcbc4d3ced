/*
 * Declares loading a user's operation setting by user id and an optional setting type, and saving
 * a setting.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Outbound.SortingWorkBench
{
    public interface IUserOperationSettingService
    {
        UserOperationSettingDTO GetSetting(string userID, UserOperationSettingType? settingType);

        //保存设置
        void SaveSetting(UserOperationSettingDTO data);
    }
}
