/*
 * Builds filters and checks used by the shipping-order logic in this partial service. Three
 * methods return predicates over the shipping list and detail views, for grouping orders and for
 * picking allowed statuses. The others fill blank detail warehouses, compare a detail amount sum
 * with a total, and list every configured owner tagged with the logged-in user's flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Common.ConstArea;
using SCM.WMS7.DTO.Print;
using SCM.Contract.WebWork.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.IRepository;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.TMS7.DTO;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Contract.RoleManage.DataAccess.Servers;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Message.DAL.DataAccess.Servers;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        private static Func<v_shipping_list, bool> FilterOrderByGroup(dynamic key)
        {
            // The dynamic key must expose the five fields compared here. UDF6 and UDF7 are
            // compared after dropping everything up to and including the first '-', so "A-B-C"
            // becomes "B-C". A value without '-' gives IndexOf -1 and Substring(0), so it stays
            // whole. Null or blank values are compared unchanged.
            return (v_shipping_list p) => p.SO_ID == key.SO_ID
                && p.ORDER_TYPE_SC == key.ORDER_TYPE_SC
                && p.ORDER_GROUP == key.ORDER_GROUP
                && (!string.IsNullOrWhiteSpace(p.SO_UDF6) ? p.SO_UDF6.Substring(p.SO_UDF6.IndexOf('-') + 1) : p.SO_UDF6) == key.SO_UDF6
                && (!string.IsNullOrWhiteSpace(p.SO_UDF7) ? p.SO_UDF7.Substring(p.SO_UDF7.IndexOf('-') + 1) : p.SO_UDF7) == key.SO_UDF7;
        }
        private static Func<v_shipping_list, bool> FilterOrderStatusSC()
        {
            // Only orders whose status code is 15, 20 or 25 pass.
            return (v_shipping_list d) => (d.ORDER_STATUS_SC == 15 || d.ORDER_STATUS_SC == 20 || d.ORDER_STATUS_SC == 25);
        }
        private static Func<v_shipping_detail_list, bool> FilterOrderDetailStatusSC()
        {
            // Same status set as the order-level filter, applied to detail rows.
            return (v_shipping_detail_list d) => (d.ORDER_STATUS_SC == 15 || d.ORDER_STATUS_SC == 20 || d.ORDER_STATUS_SC == 25);
        }
        /// <summary>
        /// 出库明细：仓库为空时使用传入的仓库；
        /// </summary>
        /// <param name="ShippingOrderDetailList"></param>
        /// <param name="whID"></param>
        public void InitDetail(List<ShippingOrderDetailEditDTO> ShippingOrderDetailList, string whID)
        {
            ShippingOrderDetailList.ForEach(d =>
            {

                // Only null or empty values are replaced, so a whitespace-only WH_ID is kept.
                if (string.IsNullOrEmpty(d.WH_ID))
                {
                    d.WH_ID = whID;
                }

            });
        }

        /// <summary>
        /// 借用总金额和归还总金额的校验
        /// </summary>
        /// <param name="shippingorderEditDTO"></param>
        /// <param name="totalAmount"></param>
        public void CheckAmount(ShippingOrderEditDTO shippingorderEditDTO, decimal totalAmount)
        {
            // Null or empty SOD_UDF9 counts as 0, so "10.5" and "" sum to 10.5. Any other
            // non-numeric text makes decimal.Parse throw.
            decimal orderdprice = shippingorderEditDTO.ShippingOrderDetailList.Sum(d => decimal.Parse(string.IsNullOrEmpty(d.SOD_UDF9) ? "0" : d.SOD_UDF9));
            // Exact decimal equality, so 10.50 and 10.5 match but a 0.01 gap throws.
            if (orderdprice != totalAmount)
            {
                throw new Exception(C.R("归还金额与借入金额不一致"));
            }
        }
        #region 获取授权的货主
        /// <summary>
        /// 授权货主信息
        /// </summary>
        /// <returns></returns>
        public List<object> GetOwnerByUserID()
        {


            //当前登录用户授权的货主
            var userinfo = UserSession.UserContext.GetLoginUser();
            var userOwnerList = userinfo.GetListOwnerRight();

            //从配置获取货主信息
            var param = new SearchParameters();
            // The large page size is meant to fetch the owner configuration in a single page.
            param.PageInfo = new PageInfo() { PageSize = 10000 };
            var ownerData = SCMConfigrationClinet.GetInstance().GetQueryOwnerModeListNoCache(ref param);
            // An empty configuration is an error here, not an empty result.
            if (ownerData == null || ownerData.Count == 0)
            {
                throw new Exception("没有符合条件的数据");
            }


            var dataList = new List<object>();
            ownerData.ForEach(d =>
            {

                // The first matching right record for the owner wins.
                var ol = userOwnerList.FirstOrDefault(ol => ol.OWNER_ID == d.OwnerID);

                // Configured owners with no right record are still returned, with both flags set
                // to "N".
                var entity = new
                {
                    OWNER_ID = d.OwnerID,
                    OWNER_NAME = d.OwnerName,
                    IS_DEFAULT = ol == null ? "N" : ol.IS_DEFAULT,
                    IS_AUTHORIZATION = ol == null ? "N" : ol.IS_AUTHORIZATION
                };

                dataList.Add(entity);
            });
            return dataList;
        }
        #endregion
    }
}
