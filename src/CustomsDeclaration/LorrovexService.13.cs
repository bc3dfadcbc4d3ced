/*
 * Private helpers and two queries of a stock-up service. GetInvSerial and
 * BuliderInvHistoryDefaultLambda both narrow serial inventory with status New to one owner and
 * SKU, and optionally to an LPN, a case and a list of serial numbers. GetInvSerial runs that
 * query, while the other only builds the filter expression for a caller to use.
 * SearchShippingDetailStockUp and SearchShippingDetailStockByLoc return the current user's
 * designated, not fully stocked-up lines of one shipping order at a location. CheckData rejects an
 * empty line list, and SetLpnOrCase maps lines onto new objects carrying a given LPN and case.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        // Stock-up lines not yet fully stocked up (the same set the other stock-up queries of this class build locally).
        private readonly int[] uncompletedStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

        #region 公共方法

        /// <summary>
        /// 针库
        /// </summary>
        /// <param name="skuId">商品</param>
        /// <param name="ownerId">货主</param>
        /// <param name="serialNos">特定序列号商品</param>
        private List<inv_serial> GetInvSerial(string skuId, string ownerId, List<string> serialNos, InvKeyDTO invKey)
        {
            // Each later Where narrows this base query, so the filters combine with AND and
            // nothing runs until ToList.
            IQueryable<inv_serial> qInvSerials = _repo.GetQueryableByQuery<inv_serial>(a => a.SKU_ID == skuId
                                                                                && a.OWNER_ID == ownerId
                                                                                && a.SERIAL_STATUS == InvSerialStatus.New);
            //临时解决串针库。。。
            var lpnId = CommonMethod.GetRealString(invKey.LPN_ID);
            var caseId = CommonMethod.GetRealString(invKey.CASE_ID);
            // A blank LPN or case adds no condition, so the result then covers every LPN or case
            // holding this SKU for the owner.
            if (!string.IsNullOrEmpty(lpnId))
                qInvSerials = qInvSerials.Where(n => n.LPN_ID == lpnId);
            if (!string.IsNullOrEmpty(caseId))
                qInvSerials = qInvSerials.Where(n => n.CASE_ID == caseId);
            //如果序列号不为空，查此序列号的出库
            if (serialNos != null && serialNos.Any())
                qInvSerials = qInvSerials.Where(n => serialNos.Contains(n.SERIAL_NO));
            return qInvSerials.ToList();
        }

        /// <summary>
        /// 库存履历查询
        /// </summary>
        private Expression<Func<inv_serial, bool>> BuliderInvHistoryDefaultLambda(string lpnId, string caseId, string ownerId, string skuId, List<string> serials = null)
        {
            // Unlike GetInvSerial, lpnId and caseId are used exactly as passed, without
            // GetRealString, and a null or empty value adds no condition.
            var defaultLambda = new DefaultLambdaExpression<inv_serial>();
            if (!string.IsNullOrEmpty(lpnId))
                defaultLambda.Append("LPN_ID", lpnId);
            if (!string.IsNullOrEmpty(caseId))
                defaultLambda.Append("CASE_ID", caseId);
            if (serials != null && serials.Any())
                defaultLambda.Contains("SERIAL_NO", serials);
            // Owner, SKU and the New status are appended on every call, whatever the optional
            // arguments are.
            defaultLambda.Append("OWNER_ID", ownerId);
            defaultLambda.Append("SKU_ID", skuId);
            defaultLambda.Append("SERIAL_STATUS", InvSerialStatus.New);
            return defaultLambda.GetExpression();
        }

        /// <summary>
        /// Returns a new list. LPN and case are set on the mapped objects, so the lines passed in
        /// keep their own values.
        /// </summary>
        private List<shipping_stockup_detail> SetLpnOrCase(List<shipping_stockup_detail> shippingStockupDetails, string lpnId, string caseId)
        {
            var stockUpDetails = new List<shipping_stockup_detail>();
            shippingStockupDetails.ForEach(f =>
            {
                var model = AutoMapperTool.Map<shipping_stockup_detail, shipping_stockup_detail>(f, new shipping_stockup_detail());
                model.LPN_ID = lpnId;
                model.CASE_ID = caseId;
                stockUpDetails.Add(model);
            });

            return stockUpDetails;
        }

        /// <summary>
        /// Throws when no stock-up line matched. The message is a resource text formatted with
        /// order, SKU and location as its first three arguments.
        /// </summary>
        private void CheckData(List<shipping_stockup_detail> shippingDetailStocks, string orderId, string skuId, string loc)
        {
            if (!shippingDetailStocks.Any())
            {
                throw new BusinessException(string.Format(C.R("Exce_CASE_StockUp_CaseNo_Or_LpnNO"), orderId, skuId, loc));
            }
        }
        #endregion
        
        /// <summary>
        /// 续配或者裸串
        /// </summary>
        public List<shipping_stockup_detail> SearchShippingDetailStockUp(string orderId, string skuId, string loc)
        {
            // Only lines designated to the logged-in user, with IS_DESIGNATE "Y" and status New or
            // PartStockup, for this order, SKU and location.
            return _repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                        o.SHIPPING_ORDER_ID == orderId
                        && o.DESIGNATE_BY == LoginUser.UserID
                        && o.IS_DESIGNATE == "Y"
                        && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                        && o.SKU_ID == skuId
                        && o.LOC == loc).ToList();
        }

        /// <summary>
        /// 查询Loc内该波次内是否有发货明细
        /// </summary>
        private List<shipping_stockup_detail> SearchShippingDetailStockByLoc(string orderId, string loc)
        {
            // Same filter as SearchShippingDetailStockUp but without the SKU, so lines of any SKU
            // at the location are returned.
            return _repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                        o.SHIPPING_ORDER_ID == orderId
                        && o.DESIGNATE_BY == LoginUser.UserID
                        && o.IS_DESIGNATE == "Y"
                        && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                        && o.LOC == loc).ToList();
        }
    }
}
