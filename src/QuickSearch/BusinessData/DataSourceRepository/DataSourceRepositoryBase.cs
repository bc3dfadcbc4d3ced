/*
 * Shared base for quick-search sources that each read one order table. Callers store the search
 * text with Init and then call Search. Each subclass's Search applies SqlWhere, which rebuilds the
 * condition list on every read from the stored text, the user's start-date setting and the user's
 * owner rights. Subclasses name their ID columns and map rows to DTOs, using GetSysCodeName to
 * turn stored codes into display names through a per-instance cache.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.QuickSearch.BusinessData.UserOperationSetting;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

public abstract partial class DataSourceRepositoryBase
{
    protected IWmsWorkContext unity;
    protected CrudRepositoryBase repo;
    private UserInfo userInfo;
    private string orderId;
    private IUserSettingManage userSettingManage;
    /// <summary>
    /// Maps a code type to its code-to-name dictionary. GetSysCodeName fills it lazily, and it
    /// lasts as long as this instance.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> sysCodeTypMap;

    protected DataSourceRepositoryBase(IWmsWorkContext unity)
    {
        this.unity = unity;
        this.repo = unity.Resolve<CrudRepositoryBase>();
        this.userInfo = unity.Resolve<UserInfo>();
        this.userSettingManage = unity.Resolve<IUserSettingManage>();
    }
    public abstract List<QuickSearchBusinessDataDTO> Search();
    protected int PageSize => 10;

    /// <summary>
    /// A new QueryModel is built on each access, so a later Init call changes the next query.
    /// </summary>
    protected QueryModel SqlWhere => new QueryModel()
    {
        Items = BuildConditions()
    };
    /// <summary>
    /// A subclass can return false to leave out the OWNER_ID restriction.
    /// </summary>
    protected virtual bool IsAuthorizeOwner => true;
    protected abstract string OrderIdField { get; }
    protected abstract string ExternalIdField { get; }
    
    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="orderId"></param>
    public void Init(string orderId)
    {
        // Must be called before Search; otherwise both ID conditions are built with a null value.
        this.orderId = orderId;
    }
    /// <summary>
    /// 获取系统代码名称
    /// </summary>
    /// <param name="codeType"></param>
    /// <param name="code"></param>
    /// <returns></returns>
    protected string GetSysCodeName(string codeType, string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }
        if (sysCodeTypMap == null)
        {
            sysCodeTypMap = new Dictionary<string, Dictionary<string, string>>();
        }

        // Each code type is fetched once per instance. A null dictionary is cached as well, so
        // every later lookup for that type also returns null.
        if (!sysCodeTypMap.ContainsKey(codeType))
        {
            sysCodeTypMap.Add(codeType, SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary(codeType,unity));
        }
        var map = sysCodeTypMap[codeType];
        if (map == null)
        {
            return null;
        }
        // A code that has no entry in the dictionary gives null rather than an exception.
        return map.GetValueOrDefault(code);
    }

    /// <summary>
    /// 构建查询条件
    /// </summary>
    /// <returns></returns>
    protected List<ConditionItem> BuildConditions()
    {
        // Conditions are appended in this order. The two ID conditions carry the same OrGroup
        // value "OrderId"; the date and owner conditions carry none.
        var conditions = new List<ConditionItem>();
        BuildOrderIdConditions(conditions);
        BuildUserSettingConditions(conditions);
        BuildUserAuthorityConditions(conditions);
        return conditions;
    }
    
    /// <summary>
    /// 构建单据ID查询条件
    /// </summary>
    /// <param name="conditions"></param>
    private void BuildOrderIdConditions(List<ConditionItem> conditions)
    {
        conditions.Add(new ConditionItem()
        {
            Field = OrderIdField,
            Method = QueryMethod.Like,
            Value = orderId,
            OrGroup = "OrderId"
        });
        // Skipped when a subclass returns null or empty, as the inventory count source does, which
        // leaves a single ID condition.
        if (!string.IsNullOrEmpty(ExternalIdField))
        {
            conditions.Add(new ConditionItem()
            {
                Field = ExternalIdField,
                Method = QueryMethod.Like,
                Value = orderId,
                OrGroup = "OrderId"
            });
        }
    }

    /// <summary>
    /// 构建用户设置查询条件
    /// </summary>
    /// <param name="conditions"></param>
    private void BuildUserSettingConditions(List<ConditionItem> conditions)
    {
        // With no user setting, only rows created strictly after now minus 30 days are kept.
        var startDate=userSettingManage.StartDate??DateTime.Now.AddDays(-30);
        conditions.Add(new ConditionItem()
        {
            Field = "CREATED_DATE",
            Method = QueryMethod.GreaterThan,
            Value = startDate
        });
    }

    /// <summary>
    /// 构建用户权限条件
    /// </summary>
    /// <param name="conditions"></param>
    private void BuildUserAuthorityConditions(List<ConditionItem> conditions)
    {
        if (IsAuthorizeOwner)
        {
            // A user with rights over every owner gets no owner condition at all.
            if (!userInfo.IsAuthorityAll("OWNER"))
            {
                var owner = userInfo.GetRight("OWNER").ToOneEmptyItemWhenNullOrEmpty();
                conditions.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner
                });
            }
        }
    }
}
