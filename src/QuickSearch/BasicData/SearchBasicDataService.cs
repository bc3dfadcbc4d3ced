/*
 * Keeps the work context it receives and defines two private helpers for basic-data quick search.
 * One checks a module string against the BasicDataSearchType enum; the other collects the menu IDs
 * the logged-in user holds for the WMS7 system. Neither helper reads the stored context; they use
 * only their argument or the current user session.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Configration.DTO.Enum;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.QuickSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.QuickSearch.BasicData
{
    public class SearchBasicDataService
    {
        private IWmsWorkContext unity;

        public SearchBasicDataService(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 检查模块是否存在
        /// </summary>
        /// <param name="module"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckModuleExist(string module)
        {
            // When ToEnum cannot map the string to a BasicDataSearchType it yields no value, and
            // the call stops with a BusinessException whose localized message contains the module
            // string.
            if (!module.ToEnum<BasicDataSearchType>().HasValue)
            {
                throw new BusinessException(string.Format(C.R("模块:[{0}]不存在"), module));
            }
        }

        /// <summary>
        /// 获取用户可访问的菜单ID列表
        /// </summary>
        /// <returns></returns>
        private static List<string> GetMenuWithRoles()
        {
            // Menu roles whose SysID is not the WMS7 code are dropped, and only their MenuID
            // values are kept. No de-duplication is applied.
            return UserContext.GetLoginUser()
                .GetListMenuRoles()
                // 这个数据只针对WMS的系统
                .Where(w => w.SysID == QuantumSystem.WMS7.Code())
                .Select(s => s.MenuID)
                .ToList();
        }
    }
}
