/*
 * Prepares picking-and-stockup data for one shipping order, pallet, SKU and location. Init must
 * run first: it stores the keys and loads the matching inventory and stockup rows, throwing a
 * BusinessException when either set is empty. SearchStockupDetail relies on FilterStockupByLotAttr
 * to fill detailQueryList from that state. It throws if nothing matched, then copies order and
 * original quantities from the shipping order lines. ConvertStockupDetailToStockupParam copies a
 * stockup row but clears its order, line and location keys.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enums;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Urm;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.StockupExecute
{
    /// <summary>
    /// 出库拣货备货服务
    /// </summary>
    public partial class LfShippingStockupService : ShippingStockupService
    {
        private CrudRepositoryBase _repo; //数据基础操作类
        /// <summary>
        /// These five keys are set by Init and are used in its queries and error messages.
        /// </summary>
        private string _shippingOrderId;
        private string _skuId;
        private string _loc;
        private string _lpnId;
        private decimal _pickQty;
        protected CacheSysSetting _sysSetting;

        /// <summary>
        /// Filled by FilterStockupByLotAttr; SearchStockupDetail returns this list after adding
        /// quantities.
        /// </summary>
        private List<ShippingStockupDetailQueryDTO> detailQueryList;

        private List<shipping_stockup_detail> stockupDatas;
        private List<vinventory> invDatas;
        private InvKey toInvKey;
        private RoleManage.DTO.WHConfigQueryDTO _whModel;
        
        private CacheShippingOrderRelatedData shippingRelatedData;
        private List<StockupParamDTO> _searchDatas;
        private List<ShippingPickDetailQueryDTO> currentPickDetails;
        private List<shipping_stockup_detail> _stockupExecDatas;


        public void Init(string shippingOrderId, string loc, string lpnId, string skuId, decimal pickQty)
        {
            this._shippingOrderId = shippingOrderId;
            this._lpnId = lpnId;
            this._loc = loc;
            this._skuId = skuId;

            this._pickQty = pickQty;

            // Inventory must match the LPN, SKU and location together.
            invDatas = _repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId && x.SKU_ID == skuId && x.LOC == loc, true, true);
            // Inventory is checked before stockup rows are queried, so missing stock is reported
            // first.
            CheckInvDatas();


            // Only rows whose STOCKUP_STATUS_SC is in stockupFilter count, so rows in other
            // statuses are ignored.
            stockupDatas = _repo.GetByQuery<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID == _shippingOrderId && x.SKU_ID == _skuId && stockupFilter.Contains(x.STOCKUP_STATUS_SC));
            CheckStockupDatas();
        }


        private void CheckInvDatas()
        {
            if (StringHelper.IsEmpty(invDatas))
            {
                throw new BusinessException($"未查找到托盘{_lpnId} 货品{_skuId} 货位{_loc} 的库存信息");
            }
        }

        private void CheckStockupDatas()
        {
            if (StringHelper.IsEmpty(stockupDatas))
            {
                throw new BusinessException($"未查找到出库单{_shippingOrderId} 货品{_skuId} 的备货明细");
            }
        }


        //搜索备货明细
        public List<ShippingStockupDetailQueryDTO> SearchStockupDetail()
        {

            FilterStockupByLotAttr();

            if (StringHelper.IsEmpty(detailQueryList))
            {
                // The pallet's stock exists, but the lot-attribute filtering matched no stockup
                // detail.
                throw new BusinessException($"托盘号{_lpnId}对应库存信息未匹配到出库单{_shippingOrderId}的备货明细");
            }
            // All order lines are loaded in one query, then matched in memory by line ID.
            var orderDetail = _repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == _shippingOrderId);
            foreach (var item in detailQueryList)
            {               
                var order = orderDetail.FirstOrDefault(x => x.LINE_ID == item.ORDER_LINE_ID);
                // When a detail's ORDER_LINE_ID has no order line, both quantities become null.
                item.ORDER_QTY = order?.ORDER_QTY;
                item.ORIGINAL_QTY = order?.ORIGINAL_QTY;
            }
            return detailQueryList;
        }

        /// <summary>
        /// 备货参数转化
        /// </summary>
        /// <param name="stockup"></param>
        /// <returns></returns>
        private StockupParamDTO ConvertStockupDetailToStockupParam(shipping_stockup_detail stockup)
        {
            var dto = new StockupParamDTO();
            dto.Extend(stockup);
            // Order, line, LPN, case and location are blanked so the parameter carries only the
            // other copied stockup values.
            dto.SHIPPING_ORDER_ID = string.Empty;
            dto.LINE_ID = null;
            dto.ORDER_LINE_ID = null;
            dto.LPN_ID = string.Empty;
            dto.CASE_ID = string.Empty;
            dto.LOC = string.Empty;
            return dto;
        }
    }
}
