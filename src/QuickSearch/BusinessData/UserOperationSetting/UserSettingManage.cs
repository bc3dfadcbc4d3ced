/*
 * Derives the quick-search start date from the current user's saved settings. The setting row is
 * read through IUserOperationSettingService, and its PAGE_CONFIG JSON is deserialized and cached.
 * The chosen BusinessDateSearch value then picks a week, month or quarter calculator, whose Date
 * becomes StartDate. A missing row, a bad JSON string, an unset choice or an unknown choice all
 * give null.
 */
using System;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound.SortingWorkBench;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.UserOperationSetting;

public partial class UserSettingManage : IUserSettingManage
{
    private IWmsWorkContext workContext;
    private QuickSearchUserOperationSettingDTO setting;
    private IUserOperationSettingService userOperationSetting;

    public UserSettingManage(IWmsWorkContext workContext,IUserOperationSettingService userOperationSetting)
    {
        this.workContext = workContext;
        this.userOperationSetting = userOperationSetting;
    }
    /// <summary>
    /// Computed again on every read, so the returned date follows the clock.
    /// </summary>
    public DateTime? StartDate => GetStartDate();
    /// <summary>
    /// A non-null result is cached. A null result is not, so GetSetting runs again on each access
    /// while no usable setting exists.
    /// </summary>
    private QuickSearchUserOperationSettingDTO Setting => setting ??= GetSetting();
    /// <summary>
    /// 获取用户时间范围
    /// </summary>
    /// <returns></returns>
    public DateTime? GetStartDate()
    {
        if (Setting == null || !Setting.BusinessDateSearch.HasValue)
        {
            return null;
        }
        // IsForward is never set here, so the date lies in the past; for example, Month gives now
        // minus 30 days.
        return GetDateRangeInstance(Setting.BusinessDateSearch.Value)?.Date;
    }

    /// <summary>
    /// The date range calculator of the range the user chose (Week / Month / Quarter); null for
    /// any other.
    /// </summary>
    private ICalculateDateRange GetDateRangeInstance(Enum dateRange)
    {
        // Matching uses the enum member's name, so renaming a member sends it to the default case.
        switch (dateRange.ToString())
        {
            case "Week":
                return new WeekCalculateDateRange();
            case "Month":
                return new MonthCalculateDateRange();
            case "Quarter":
                return new QuarterCalculateDateRange();
            default:
                return null;
        }
    }

    /// <summary>
    /// 获取用户操作设置
    /// </summary>
    /// <returns></returns>
    public QuickSearchUserOperationSettingDTO GetSetting()
    {
        var setting = userOperationSetting.GetSetting(workContext.Identity.UserId, UserOperationSettingType.QuickSearch);
        if(setting == null)
        {
            return null;
        }
        // Malformed JSON is logged and treated as no setting, so the search goes on instead of
        // failing.
        try
        {
            return JsonConvert.DeserializeObject<QuickSearchUserOperationSettingDTO>(setting.PAGE_CONFIG);
        }
        catch (Exception e)
        {
            LogEx.LogError("Get Setting ERR:",e);
            return null;
        }
    }
}
