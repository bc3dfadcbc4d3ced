/*
 * Turns a batch of shipping pick lines into new load detail lines for the registered load order.
 * SetProcessData stores the picks. Builder then rejects the batch if any pick is already loaded,
 * fills each new line from the pick, the order header and the matching shipping order line,
 * numbers the lines from the load's highest line id, and derives each line's status from its
 * quantities. Nothing is saved here; the caller receives the list.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    /// <summary>
    /// 出货序列到装车拣货详情明细
    /// </summary>
    public class ShippingPickDetailBuilder : IShippingPickDetailBuilderProvide, IDetailBuilder
    {
        /// <summary>
        /// Holds the picks set by SetProcessData; the next Builder call reads them, and they stay
        /// until replaced.
        /// </summary>
        private List<shipping_pick_detail> processData;
        private ILoadOrderRelatedData relatedData;
        private CacheShippingOrderRelatedData orderRelatedData;
        private CacheLotData lotData;
        BaseService fillService;

        public ShippingPickDetailBuilder(
            ILoadOrderRelatedData relatedData,
            CacheShippingOrderRelatedData orderRelatedData,
            CacheLotData lotData,
            BaseService fillService)
        {
            this.relatedData = relatedData;
            this.orderRelatedData = orderRelatedData;
            this.lotData = lotData;
            this.fillService = fillService;
        }


        /// <summary>
        /// 基于pick进行创建数据	
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<load_order_detail> Builder(LoadOrderOptions options)
        {
            // When StringHelper.IsEmpty reports the picks empty, an empty list comes back before
            // any check or lookup runs.
            if (StringHelper.IsEmpty(processData))
            {
                return new List<load_order_detail>();
            }

            // The check runs before any line is built, so one loaded pick rejects the whole batch
            // and no lines come back.
            CheckAlreadyLoaded(processData);

            var order = relatedData.GetOrder();
            // This local counter starts at the load's highest existing line id. It is passed by
            // ref to GetNextLineIdByMaxLineId for each line, so that call can carry it forward
            // from one new line to the next.
            decimal maxLineId = relatedData.MaxDetailLineId;

            // ToList runs the projection at once and in list order, so line ids follow the order
            // of the picks.
            return processData.Select(n =>
            {
              // The item description is cut to its first 255 characters when it has 255 or more,
              // so 300 characters become 255; null or shorter text is copied as is. LOAD_QTY and
              // PLAN_LOAD_QTY both take the pick's QTY.
              var detail = new load_order_detail
              {
                  KEY1 = n.CASE_ID,
                  SEAL = n.CASESEAL,
                  PICK_QTY = n.QTY,
                  LOTNUM = n.LOT,
                  SSCC = n.PLTID,
                  LPN_ID = n.LPN_ID,
                  PLT_ID = n.PLTID,
                  CASE_ID = n.CASE_ID,
                  BIN_CODE = null,
                  PALLET_ID = n.PALLET_ID,
                  ASRS_OUTBOUND = n.ASRS_OUTBOUND,
                  STAMP = n.STAMP,
                  ITEMDESC = options.Item.DESCR == null || options.Item.DESCR.Length < 255 ?
                  options.Item.DESCR : options.Item.DESCR.Substring(0, 255),
                  PICK_ID = n.PICK_ID,
                  SKU = n.SKU,
                  UOM = n.UOM,
                  UOM_QTY = n.UOM_QTY,
                  LPN_DETAIL_ID = n.LPN_DETAIL_ID,
                  LOAD_ID = order.LOAD_ID,
                  LINE_ID = fillService.GetNextLineIdByMaxLineId(ref maxLineId),
                  ALLOCATION_STRATEGY_ID = n.ALLOCATION_STRATEGY_ID,
                  WAVE_NBR = options.LoadWaveNumber,
                  ORDER_DATE = order.ORDER_DATE,
                  PICK_TYPE = n.PICK_TYPE,
                  STORE_BILL_ID = order.STORE_BILL_ID,
                  EDI_SN = order.EDI_SN,
                  SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                  SHIPPING_ORDER_LINE_ID = n.SHIPPING_ORDER_LINE_ID,
                  LANE = order.LANE,
                  ROUTE_ID = order.ROUTE_ID,
                  TRAN_MODE = order.TRAN_MODE,
                  CARRIER_CODE = order.CARRIER_CODE,
                  ORDER_TYPE = order.ORDER_TYPE,
                  LOAD_QTY = n.QTY,
                  LOAD_USER = null,
                  LOAD_B_DATE = null,
                  LOAD_E_DATE = null,
                  PLAN_LOAD_QTY = n.QTY,
                  PACKAGE_NEXT_OPERATION = n.PACKAGE_NEXT_OPERATION,
                  LOAD_SEQUENCE = null,

                  //出货明细
                  ITEM_ID = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).ITEM_ID,
                  RKEY = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).RKEY,
                  DEST_CODE = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_CODE,
                  DEST_NAME = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_NAME,
                  DEST_PROVINCE = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_PROVINCE,
                  DEST_CITY = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_CITY,
                  DEST_DISTRICT = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_DISTRICT,
                  DEST_ADDRESS = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_ADDRESS,
                  DEST_ZIP_CODE = orderRelatedData.GetDetail(n.SHIPPING_ORDER_LINE_ID).DEST_ZIP_CODE

              };
              // The status is set after the initializer because it reads the quantities just set.
              // With both quantities equal to QTY, a QTY of 5 gives Load and a QTY of 0 gives New.
              detail.DETAIL_STATUS = GetLoadStatus(detail);
              return detail;
            }).ToList();
        }

        /// <summary>
        /// 获取装车明细状态
        /// </summary>
        private string GetLoadStatus(load_order_detail detail)
        {
            // The tests run in order: a loaded quantity of zero is New whatever the plan, so 0
            // loaded against a plan of 0 is New, not Load.
            if (CommonMethod.GetDecValue(detail.LOAD_QTY) == 0)
            {
                return LoadOrderStatus.New.ToString();
            }

            if (CommonMethod.GetDecValue(detail.PLAN_LOAD_QTY) == CommonMethod.GetDecValue(detail.LOAD_QTY))
            {
                return LoadOrderStatus.Load.ToString();
            }

            // Loaded below plan, for example 3 of 5, is PartLoad; loaded above plan, for example 6
            // of 5, falls through to New.
            if (CommonMethod.GetDecValue(detail.LOAD_QTY) <
                CommonMethod.GetDecValue(detail.PLAN_LOAD_QTY))
            {
                return LoadOrderStatus.PartLoad.ToString();
            }

            return LoadOrderStatus.New.ToString();
        }

        /// <summary>
        /// 检查是否已经装车
        /// </summary>
        /// <param name="processData"></param>
        private void CheckAlreadyLoaded(List<shipping_pick_detail> processData)
        {
            // IS_LOAD is compared to "Y" exactly; any other value counts as not loaded.
            var loadedList = processData.Where(n => n.IS_LOAD == "Y").ToList();
            if (loadedList.Count > 0)
            {
                // The message lists each shipping order id once and the pick id of every loaded
                // pick.
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已经生成装车明细"), C.R("SHIPPING_ORDER_ID"),
                    loadedList.Select(n => n.SHIPPING_ORDER_ID).Distinct().Plain(","), C.R("PICK_ID"), loadedList.Select(n => n.PICK_ID).Plain(",")));
            }
        }

        /// <summary>
        /// 设置要处理数据
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(List<shipping_pick_detail> processData)
        {
            // Replaces the list reference rather than adding to it.
            this.processData = processData;
        }
    }
}
