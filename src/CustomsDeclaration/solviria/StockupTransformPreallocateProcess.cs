/*
 * Turns the stock-up lines of shipping orders into completed preallocation rows. Init loads the
 * orders, their details and their stock-up lines into the shared CacheShippingOrderRelatedData.
 * Execute checks lot tracing, then opens one ReadCommitted transaction. For each order it builds
 * preallocation rows, cancels the stock-up through CancelStockupFlowProcessor, writes the summed
 * quantities back to the order lines and bulk-inserts the rows. Location and area lookups that tag
 * each row are loaded once on first use and reused for every order, so Init must run before
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Message;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using Log;
using SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor;
using SCM.WMS7.Service.LopCommonProcess;
using SCM.WMS7.Service.Common.CommonEnum;
using SCM.WMS7.Service.LopCommonProcess.Constraints;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using SCM.Tms.DTO.Outside.Enums;
using SCM.WMS7.DTO.Mq;
using Quantum.FrameWorkCore.Components;
using SCM.WMS7.DTO.Mq.MessageBodyEntity;
using Newtonsoft.Json;
using System.Security.Claims;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class StockupTransformPreallocateProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private List<shipping_order> orders;
        /// <summary>
        /// Shared order cache: Init fills it, and Execute, GeneratePreallocateDetails and the lazy
        /// lookups all read it.
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        private List<shipping_preallocate_detail> preallocateDetails;
        /// <summary>
        /// Backing fields for LocationList and AreaDetails; null means the lookup has not been
        /// loaded yet.
        /// </summary>
        private List<location> locationList;
        private List<area_detail> areaDetails;
        private OutboundFunction function;
        private NextNumGenService nextNumberGenService;
        private List<string> orderIds;
        private CancelStockupFlowProcessor cancelStockupFlowProcessor;


        /// <summary>
        /// Every collaborator is resolved from the work context, so the processor and the services
        /// it calls share whatever that context scopes.
        /// </summary>
        public StockupTransformPreallocateProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.function = unity.Resolve<OutboundFunction>();
            this.nextNumberGenService = unity.Resolve<NextNumGenService>();
            this.cancelStockupFlowProcessor = unity.Resolve<CancelStockupFlowProcessor>();
        }

        /// <summary>
        /// Sets the orders to transform and loads them with their details and stock-up lines into the
        /// order cache (Execute reads relatedData.Stocks and registers each order).
        /// </summary>
        public void Init(List<string> orderIds)
        {
            this.orderIds = orderIds;
            relatedData.Fill(orderIds, orders: new List<shipping_order>(), details: new List<shipping_order_detail>(), stockupDetails: new List<shipping_stockup_detail>());
        }
        public void Execute()
        {
            // 备货明细必须有批次04 或生产日期
            CheckLotTraceField(relatedData.Stocks);
            // 设置配置仓库参数
            CommonMethod.GetWh(unity);
            // 开启事务
            var transaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var item in orderIds)
                {
                    // The cache is switched to this order before the preallocation rows are built
                    // and the stock-up is cancelled.
                    relatedData.Register(item);
                    relatedData.GetOrder();
                    // 获取预分配数据
                    var preallocationList = GeneratePreallocateDetails();
                    // 取消备货
                    cancelStockupFlowProcessor.SetOptions(new ShippingOrderOptions { ProhibitUpdateOrder = true });
                    cancelStockupFlowProcessor.Exceute(item);
                    // 明细回写数据
                    relatedData.GetAllDetails()
                        .Where(c => c.SHIPPING_ORDER_ID == item)
                        .ToList()
                        .ForEach(item =>
                        {
                            // Inside ForEach, item is the order detail, and each line gets the sum
                            // over its rows. For example, rows of 3 and 5 for LINE_ID 10 give 8,
                            // and a line with no rows gets 0.
                            item.PREALLOCATED_QTY = preallocationList
                                .Where(c => c.ORDER_LINE_ID == item.LINE_ID)
                                .Sum(x => x.PREALLOCATED_QTY);
                        });
                    // 备货辅助表插入
                    repo.BatchInsert(preallocationList.ToArray());
                    // The unit-of-work changes are flushed per order, but they only become final
                    // when the outer transaction commits after the loop.
                    unitOfWorkWrap.Commit();
                }
                transaction.Commit();
            }
            catch (Exception e)
            {
                // The wrapper is reset before the rollback so that no pending changes stay in the
                // unit of work; the error is then rethrown as a BusinessException that carries
                // only the message.
                unitOfWorkWrap.Reset();
                transaction.Rollback();
                throw new BusinessException(e.Message);
            }
        }

        /// <summary>
        /// Looks up the location by LOC, then the first area_detail in the same zone. It returns an
        /// empty string when the location is unknown, and null when the zone has no area_detail.
        /// </summary>
        private string GetAreaIdByLoc(string loc)
        {
            var loca = LocationList.FirstOrDefault(c => c.LOC == loc);
            if (loca != null)
            {
                var areaDetail = AreaDetails.FirstOrDefault(c => c.ZONE_ID == loca.ZONE_ID);
                return areaDetail?.AREA_ID;
            }
            return string.Empty;
        }
        /// <summary>
        /// 检查备货明细必要字段
        /// </summary>
        /// <param name="stockups"></param>
        /// exception class="BusinessException">业务异常</exception>
        private void CheckLotTraceField(List<shipping_stockup_detail> stockups)
        {
            // One of the two fields is enough. A line fails only when LOT_ATTR04 is empty and
            // PRODUCE_DATE is also missing, and the first such line stops the whole run before the
            // transaction opens.
            if (stockups.Any(c => string.IsNullOrEmpty(c.LOT_ATTR04) && !c.PRODUCE_DATE.HasValue))
            {
                throw new BusinessException("备货明细批次04和生产日期不能同时为空");
            }
        }
        private List<shipping_preallocate_detail> GeneratePreallocateDetails()
        {
            var preallocatedList = new List<shipping_preallocate_detail>();
            // One completed preallocation row is made for every stock-up line currently in the
            // cache. Its quantity equals the stock-up quantity, and its SPDL_UDF1 to SPDL_UDF4
            // fields hold the area, the production date, the location and the lot attribute.
            foreach (var item in relatedData.Stocks)
            {
                var newDetail = new shipping_preallocate_detail();
                newDetail = Mapper.Map(item, newDetail);
                newDetail.PREALLOCATE_ID = GeneratId();
                newDetail.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;
                newDetail.SPDL_UDF1 = GetAreaIdByLoc(item.LOC);
                // An empty string is stored when there is no production date; CheckLotTraceField
                // has then already ensured that LOT_ATTR04 is present.
                newDetail.SPDL_UDF2 = item.PRODUCE_DATE.HasValue ? item.PRODUCE_DATE.Value.ToDate("-") : string.Empty;
                newDetail.SPDL_UDF3 = item.LOC;
                newDetail.SPDL_UDF4 = item.LOT_ATTR04;
                newDetail.SPDL_UDF5 = "Y";
                newDetail.PREALLOCATED_QTY = item.STOCKUP_QTY;
                new BaseService().AutoFillModelData(newDetail);
                preallocatedList.Add(newDetail);
            }
            return preallocatedList;
        }
        /// <summary>
        /// Each row asks NextNumGenService for its own number under the table name and the current
        /// warehouse.
        /// </summary>
        private string GeneratId()
        {
            return nextNumberGenService.GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL", CommonMethod.GetWh(unity));
        }

        private List<location> LocationList
        {
            get
            {
                if (locationList == null)
                {
                    // Loaded once for the distinct LOC values of the stock-up lines cached at
                    // first use, then reused for later orders in the same run.
                    var locIds = relatedData.Stocks.Select(c => c.LOC).Distinct().ToList();
                    locationList = repo.GetByQuery<location>(c => locIds.Contains(c.LOC));
                }
                return locationList;
            }
        }

        private List<area_detail> AreaDetails
        {
            get
            {
                if (areaDetails == null)
                {
                    // The zone IDs come from the cached locations, so the first AreaDetails read
                    // also triggers the LocationList load.
                    var zoneIds = LocationList.Select(c => c.ZONE_ID);
                    areaDetails = repo.GetByQuery<area_detail>(c => zoneIds.Contains(c.ZONE_ID));
                }
                return areaDetails;
            }
        }
    }
}
