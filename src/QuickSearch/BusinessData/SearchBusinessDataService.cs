/*
 * Holds the work context and two private helpers. One rejects a module name that yields no
 * BusinessDataSearchType value. The other lists the menu IDs of the logged-in user that belong to
 * the Wms7 system.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.OpenApiEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.DTO.Enum.QuickSearch;
using SCM.WMS7.Service.Authority;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

namespace SCM.WMS7.Service.QuickSearch.BusinessData;

public class SearchBusinessDataService
{
    private IWmsWorkContext unity;

    public SearchBusinessDataService(IWmsWorkContext unity)
    {
        this.unity = unity;
    }

    /// <summary>
    /// 检查模块是否存在
    /// </summary>
    /// <param name="module"></param>
    private void CheckModuleExist(string module)
    {
        // When ToEnum yields no value, a BusinessException is thrown whose localized message
        // contains the module name.
        if (!module.ToEnum<BusinessDataSearchType>().HasValue)
        {
            throw new BusinessException(string.Format(C.R("模块:[{0}]不存在"), module));
        }
    }

    /// <summary>
    /// 获取有权限的业务单据类型列表
    /// </summary>
    /// <returns></returns>
    private static List<string> GetMenuWithRoles()
    {
        // Only roles whose SysID equals the Wms7 system code are kept. Their MenuID values are
        // returned as they are, with any duplicates left in.
        return Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().GetListMenuRoles().Where(w=>w.SysID==EnumExtensions.Code(SCM.Configration.DTO.Enum.QuantumSystem.Wms7)).Select(s => s.MenuID).ToList();
    }
}
