/*
 * Matches a pallet's inventory at one location to an outbound order's open stockup details for one
 * SKU, then records picked quantities against them. Init must run first: it loads the inventory
 * rows for the LPN, SKU and location and the details in New or PartStockup status, throwing if
 * either set is empty. SearchStockupDetail and StockupExecute both keep only the details whose
 * copied fields match a loaded inventory row, replacing the stored list. The first returns those
 * matches with quantities; the second spreads the pick quantity over them and passes the result to
 * a newly resolved ShippingStockupService.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore;
using System;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Comparer;
using SCM.WMS7.DTO.Custom.Wave;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.Occupy;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Domain.StockupService;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.StockupExecute
{
    /// <summary>
    /// LF要求的出库备货修改
    /// </summary>
    public class LfShippingStockupService : ShippingStockupService
    {

        private CrudRepositoryBase repo;

        //查询备货明细传参
        private string shippingOrderId;
        private string skuId;
        private string loc;
        private string lpnId;
        /// <summary>
        /// StockupExecute works on a local copy of this value as its running remainder, so the
        /// field itself stays unchanged.
        /// </summary>
        private decimal pickQty;

        //出库单对应的仓库配置
        protected CacheSysSetting _sysSetting;

        //备货明细的查询结果见
        private List<ShippingStockupDetailQueryDTO> detailQueryList;

        //出库单对应的备货明细
        List<shipping_stockup_detail> stockupDatas;

        //符合查询的库存数据
        List<vinventory> invDatas;

        //等待被变更的库存的key
        private InvKey toInvKey;

        //仓库配置信息
        private WHConfigQueryDTO _whModel;

        //存储分配带出的货主ID
        CacheShippingOrderRelatedData shippingRelatedData;

        //存储说需要查找符合条件的备货明细的参数
        private List<StockupParamDTO> _searchDatas;

        //传入的拣货明细
        List<ShippingPickDetailQueryDTO> currentPickDetails;

        //最终被筛选出来的备货明细
        List<shipping_stockup_detail> _stockupExecDatas;

        public LfShippingStockupService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap) 
        {
            // Init loads only stockup details in these two statuses, so rows in any other status
            // never take part in matching or execution.
            stockupFilter = new List<int> { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            repo = unity.Resolve<CrudRepositoryBase>();
            shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _sysSetting = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheSysSetting>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();

        }
        private List<int> stockupFilter;

        /// <summary>
        /// 初始化查询数据
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="loc"></param>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="pickQty">left at 0 when the stock is only searched (SearchStockupDetail)</param>
        public void Init(string shippingOrderId, string loc, string lpnId, string skuId, decimal pickQty = 0) 
        {
            this.shippingOrderId = shippingOrderId;
            this.lpnId = lpnId;
            this.loc = loc;
            this.skuId = skuId;
            this.pickQty = pickQty;
            this.invDatas = repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId && x.SKU_ID == skuId && x.LOC == loc, true, true);
            this.CheckInvDatas();
            // This query reads this.shippingOrderId, this.skuId and stockupFilter, so the
            // assignments above must come before it.
            this.stockupDatas = repo.GetByQuery<shipping_stockup_detail>(x=>x.SHIPPING_ORDER_ID == this.shippingOrderId && x.SKU_ID == this.skuId && this.stockupFilter.Contains(x.STOCKUP_STATUS_SC), true, false);
            this.CheckStockupDatas();
        }
        /// <summary>
        /// 确认初始化可用库存
        /// </summary>
        private void CheckInvDatas() 
        {
            if (invDatas.IsEmpty())
            {
                throw new BusinessException($"未查找到托盘{lpnId} 货品{skuId} 货位{loc} 的库存信息");
            }
        }

        /// <summary>
        /// 确认查找到备货明细
        /// </summary>
        private void CheckStockupDatas()
        {
            if (stockupDatas.IsEmpty())
            {
                throw new BusinessException($"未查找到出库单{shippingOrderId} 货品{skuId} 的备货明细");
            }
        }

        /// <summary>
        /// 返回查找到的备货明细
        /// </summary>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> SearchStockupDetail() 
        {
            // Filtering runs again on every call and overwrites stockupDatas with the matches, so
            // StockupExecute later works from the narrowed list.
            this.FilterStockupByLotAttr();
            if (detailQueryList.IsEmpty())
            {
                throw new BusinessException($"托盘号{lpnId}对应库存信息未匹配到出库单{shippingOrderId}的备货明细");
            }
            List<shipping_order_detail> shippingDetails = repo.GetByQuery<shipping_order_detail>(x=>x.SHIPPING_ORDER_ID == shippingOrderId, true, false);
            foreach (ShippingStockupDetailQueryDTO item in detailQueryList)
            {
                // Order lines are matched by LINE_ID to the detail's ORDER_LINE_ID; a detail with
                // no matching line gets null ORDER_QTY and ORIGINAL_QTY.
                var ventity = shippingDetails.FirstOrDefault(x=>x.LINE_ID == item.ORDER_LINE_ID);
                item.ORDER_QTY = ventity?.ORDER_QTY;
                item.ORIGINAL_QTY = ventity?.ORIGINAL_QTY;
            }
            return detailQueryList;
        }

        /// <summary>
        /// 根据库存上的批次属性过滤备货明细
        /// </summary>
        private void FilterStockupByLotAttr()
        {
            // Rebuilt on every call so that repeated calls don't accumulate duplicate entries.
            detailQueryList = new List<ShippingStockupDetailQueryDTO>();
            List<shipping_stockup_detail> _detailListFiltered = new List<shipping_stockup_detail>();
            var skupack = Unity.Resolve<ISkuPackService>();
            foreach (var stockup in stockupDatas)
            {
                //处理入参,将实体转换为查询类
                SearchParameters baseSearchParam = new SearchParameters();
                // The requested SKU and location replace the cleared values, so the condition
                // fixes the pallet's SKU and location while the other copied fields come from this
                // stockup row.
                StockupParamDTO param = ConvertStockupDetailToStockupParam(stockup);
                param.SHIPPING_ORDER_ID = shippingOrderId;
                //添加字段
                param.SKU_ID = skuId;
                param.LOC = loc;
                CommonMethod.GetSqlWhereByModel<StockupParamDTO, vinventory>(baseSearchParam, param, "", false, true, false, true, null, false);
                // The condition is applied in memory to the inventory rows Init loaded, so no
                // further query runs for each detail.
                var searchDatas = invDatas.AsQueryable().Where(baseSearchParam.QueryModel, "").ToList();
                if (searchDatas.Any())
                {
                    var ventity = AutoMapperTool.Map<shipping_stockup_detail, ShippingStockupDetailQueryDTO>(stockup);
                    // Sums every matching row; for example, rows with 3 and 5 available give an
                    // AVAILABLE_QTY of 8.
                    ventity.AVAILABLE_QTY = searchDatas.Sum(x=>x.AVAILABLE_QTY);
                    detailQueryList.Add(ventity);
                    _detailListFiltered.Add(stockup);
                }
            }
            //重置备货明细变量
            stockupDatas = _detailListFiltered;
        }
        /// <summary>
        /// Copies the stockup row into a fresh parameter object and blanks the order, line, LPN,
        /// case and location fields, so those stockup-specific values are not carried into the
        /// inventory condition.
        /// </summary>
        private StockupParamDTO ConvertStockupDetailToStockupParam(shipping_stockup_detail stockup)
        {
            StockupParamDTO param = new StockupParamDTO();
            SCM.WMS7.DTO.AutoMapper.Extend<StockupParamDTO, shipping_stockup_detail>(param, stockup, string.Empty, false, null, Array.Empty<string>());
            param.SHIPPING_ORDER_ID = string.Empty;
            param.LINE_ID = null;
            param.ORDER_LINE_ID = null;
            param.LPN_ID = string.Empty;
            param.CASE_ID = string.Empty;
            param.LOC = string.Empty;
            return param;
        }

        /// <summary>
        /// 备货明细的查找和执行是分开的，有可能在这二个步骤间执行了减可订单量的操作，预计是执行了库存冻结，因此每次执行勾选之前都要先查一下数据再执行
        /// </summary>
        public void StockupExecute() 
        {
            FilterStockupByLotAttr();
            // Passed with the per-detail parameters to limit the execution to this order, SKU and
            // location.
            StockupParamDTO statisticsConditionDTO = new StockupParamDTO()
            {
                SHIPPING_ORDER_ID = this.shippingOrderId,
                SKU_ID = this.skuId,
                LOC = this.loc
            };
            List<StockupParamDTO> _statisticProperty = new List<StockupParamDTO>();


            //循环设置备货量
            decimal qty = this.pickQty;
            foreach (shipping_stockup_detail stockup in stockupDatas)
            {
                StockupParamDTO param = new StockupParamDTO();
                // Every field of the stockup row is copied, then PICKED_QTY is overwritten with
                // the amount to add, not with a running total.
                SCM.WMS7.DTO.AutoMapper.Extend<StockupParamDTO, shipping_stockup_detail>(param, stockup, string.Empty, false, null, Array.Empty<string>());
                // Example with pickQty 10 and open amounts 4 then 8: the first detail takes 4 (qty
                // becomes 6), the second takes 6 (qty becomes 0) and the loop stops. When qty
                // equals the open amount, the else branch takes all of it and qty becomes 0.
                if (stockup.STOCKUP_QTY.Value - stockup.PICKED_QTY.Value > qty)
                {
                    param.PICKED_QTY = qty;//备货增量
                    qty = 0;
                }
                else
                {
                    qty = qty - (stockup.STOCKUP_QTY.Value - stockup.PICKED_QTY.Value);
                    param.PICKED_QTY = stockup.STOCKUP_QTY.Value - stockup.PICKED_QTY.Value;
                }
                _statisticProperty.Add(param);
                if (qty == 0) 
                {
                    break;
                }
            }
            // Any excess beyond all open amounts goes onto the last detail, so pickQty 15 against
            // open amounts 4 and 8 gives 4 and 11. If filtering left no details and qty is above
            // zero, Last() throws InvalidOperationException.
            if (qty > 0) 
            {
                _statisticProperty.Last().PICKED_QTY += qty;
            }
            
            // A separately resolved ShippingStockupService performs the write; its setters run
            // before StockupExec, with LPN_ID and CASE_ID excluded from tracking and an empty list
            // of update fields.
            var stockupService = Unity.Resolve<ShippingStockupService>();
            stockupService.SetParam(this.shippingOrderId, _statisticProperty, statisticsConditionDTO);
            stockupService.SetIgnoreTrackingField(new List<string>() { "LPN_ID", "CASE_ID" });
            stockupService.SetUpdateStockupFields(new List<string>() { });
            stockupService.StockupExec();
        }

        private CrudRepositoryBase _repo; //数据基础操作类

        private string _shippingOrderId;

        private string _skuId;

        private string _loc;

        private string _lpnId;

        private decimal _pickQty;
    }
}
