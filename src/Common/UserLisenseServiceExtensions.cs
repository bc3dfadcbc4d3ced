using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ModuleServices.UserLicenseProduct.Views;
using SCM.WMS7.Service.ModuleServices.UserLicenseProduct.WMS;
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.ModuleServices.UserLicenseProduct.TMS;
using Quantum.Framework.Core.NetCore.Autofac;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 用户授权服务对应扩展类。
    /// </summary>
    public static partial class UserLisenseServiceExtensions
    {
        public static List<v_shipping_stockup_assign_task> ToAssignTaskRuleVO(this List<shipping_stockup_detail> stockups, IWmsWorkContext unity)
        {
            return stockups.Select(n => n.ToAssignTaskRuleVO(unity)).ToList();
        }
    }
}
