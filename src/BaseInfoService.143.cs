/*
 * Copies shipping-detail user-defined fields onto stockup detail rows, exposes the stockup
 * execution entry point, and decides from the SYS-10099 setting and a SKU rule whether a stockup
 * quantity may exceed the expected amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Tools.File;
using Quantum.FrameWorkCore.Tools.Data;
using Quantum.FrameWorkCore.BaseClass.Data;
using Quantum.Framework.WebApp;
using SCM.CenterSdk;
using SCM.Common;
using SCM.WMS7.DTO.CommonDTO;
using SCM.WMS7.Model.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.Contract.Log.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.QueryDTO;
using System.Xml.Serialization;
using Quantum.FrameWorkCore.ExceptionExtend;
using Quantum.Framework;
using SCM.CloudWMS.DTO.Query;
using SCM.TMS7.DTO.Common;
using SCM.TMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private void SetDetailUdf(List<ShippingStockupDetailQueryDTO> list, List<shipping_detail_udf> udfs)
        {
            foreach (var item in list)
            {
                // Rows are paired on shipping order id plus line id; the first match is used, and
                // null goes to Extend when no row matches.
                var udf = udfs.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.LINE_ID == item.ORDER_LINE_ID);
                item.Extend(udf, "SOD_", false, "SOD_");
            }
        }

        /// <summary>
        /// Forwards every argument unchanged to StockupExecMain and returns its string result.
        /// </summary>
        public string StockupExec(string shippingorderid, Dictionary<string, string> scandic, string qty, WHConfigQueryDTO wh, string externalid = "")
        {
            return StockupExecMain(shippingorderid, scandic, qty, wh, externalid);
        }

        private bool StockupCanExceed(sku_rule skuRule)
        {
            var minus = CacheMethod.GetSetting("SYS-10099", null, unity);
            // && binds before ||, so a missing setting allows exceeding, "Close" forbids it, any
            // other value allows it, and "IsWeighted" allows it only when skuRule is null or
            // IS_WEIGHTED is "Y" (for example, IS_WEIGHTED "N" gives false).
            if (minus == null || !string.Equals(minus.VALUE, "Close", StringComparison.OrdinalIgnoreCase)
                && (minus == null || !string.Equals(minus.VALUE, "IsWeighted", StringComparison.OrdinalIgnoreCase) || skuRule == null || skuRule.IS_WEIGHTED == "Y"))
            {
                return true;
            }
            else
                return false;
        }
    }
}
