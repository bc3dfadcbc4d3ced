/*
 * Checks whether detail lines of a shipping order may take a production return, and throws a
 * BusinessException on the first failed check. The order is registered in the shared
 * shipping-order cache, and its ORDER_TYPE_SC must be "neck". Detail rows are read from the
 * v_shipping_detail_list view for the given order and line ids. Each row must then be fully
 * shipped and not yet fully returned, where the returned quantity is read from SOD_UDF7.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ReceiptManage;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Hunter.IService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class CALLELINService : AppServiceBase
    {
        CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData shippingOrderRelatedData;

        public CALLELINService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            CrudRepositoryBase repo, CacheShippingOrderRelatedData shippingOrderRelatedData) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = repo;
            this.shippingOrderRelatedData = shippingOrderRelatedData;
        }


        /// <summary>
        /// 退货检查
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        public void CheckReturnReceipt(string id, List<decimal> lineIds)
        {
            // Register is called with this id before GetOrder, so the cached order that is read
            // belongs to this id.
            shippingOrderRelatedData.Register(id);
            if (shippingOrderRelatedData.GetOrder().ORDER_TYPE_SC != "neck")
            {
                throw new BusinessException(string.Format(C.R("出库单[{0}]非生产领料单不允许生产退料"), id));
            }

            // Requested line ids that do not exist on the order are simply absent from the result.
            // If lineIds is empty, no rows come back and both checks below pass.
            List<v_shipping_detail_list> shippingOrderDetails = GetShippingOrderDetail(id, lineIds);
            //未发货完，不允许只做退货接收
            List<v_shipping_detail_list> notShippedDetails = shippingOrderDetails.Where(a => a.ORDER_QTY != a.SHIPPED_QTY).ToList();
            if (notShippedDetails.Any())
            {
                throw new BusinessException(string.Format(C.R("行号[{0}]出库明细未发货完成，不允许退货"), string.Join(",", notShippedDetails.Select(a => a.LINE_ID).ToList())));
            }

            //已退货完，不允许再次退货
            List<v_shipping_detail_list> shippedDetails = shippingOrderDetails.Where(a => (string.IsNullOrEmpty(a.SOD_UDF7) ? 0 : Convert.ToDecimal(a.SOD_UDF7)) >= a.SHIPPED_QTY).ToList();
            // An empty SOD_UDF7 counts as zero returned. For example, with SHIPPED_QTY 10, "10" is
            // rejected and "4" passes. A non-numeric value makes Convert.ToDecimal throw a
            // FormatException.
            if (shippedDetails.Any())
            {
                throw new BusinessException(string.Format(C.R("行号[{0}]出库明细已退货完成，不允许退货"), string.Join(",", shippedDetails.Select(a => a.LINE_ID).ToList())));
            }
        }

        /// <summary>
        /// 获取出库单明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        public List<v_shipping_detail_list> GetShippingOrderDetail(string id, List<decimal> lineIds)
        {
            // Filters on both the order id and membership in lineIds, so only the requested lines
            // of this one order are returned.
            return repo.GetByQuery<v_shipping_detail_list>(s => s.SHIPPING_ORDER_ID == id && lineIds.Contains(s.LINE_ID)).ToList();
        }
    }
}
