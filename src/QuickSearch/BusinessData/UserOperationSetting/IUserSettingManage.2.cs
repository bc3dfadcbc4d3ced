/*
 * Declares a user setting manager that exposes a StartDate, which may be null.
 */
using System;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.UserOperationSetting
{
    /// <summary>
    /// 用户设置管理
    /// </summary>
    public interface IUserSettingManage
    {
        DateTime? StartDate { get; }
    }
}
