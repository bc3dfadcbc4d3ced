/*
 * Builds and removes tally work orders derived from shipping orders, groups receipt history rows,
 * and pages the tally work order view. CreateTallyWorkOrder checks its input, writes through _repo
 * and commits through _unitofWork. CreateTallyWorkOrderNew takes an already loaded shipping_order
 * and queues every insert on _unitOfWorkWrap without committing. Both create paths write a header,
 * one detail per line that is neither cancelled nor closed, status rows from the TallyWorkStatus
 * codes, and a create operation record. The delete methods mirror this split: DeleteTallyWorkOrder
 * deletes by shipping order id and commits, while DeleteTallyWorkOrderNew queues deletes by work
 * order id.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using static SCM.WMS7.DTO.AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.CustomsDeclaration.Lorrovex;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extent;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 入库任务组合 原为了解决表框中带PROP的查询出来中文丢失问题
        /// </summary>
        /// <param name="rdhList"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> ASNReceivingGrp(List<ReceiptDetailHistoryEditDTO> rdhList)
        {
            // Rows that share the receipt, line, owner, SKU, LPN, case, lot, produce date and
            // attributes 05/06 collapse into one row with RECEIVED_QTY summed. For example, two
            // rows with the same key and quantities 3 and 5 become one row with 8. The pack and
            // unit fields come from the first row of each group, so any differing values in later
            // rows are dropped. Groups keep the order of their first appearance. An empty list
            // yields an empty list, and a null list makes the LINQ call throw
            // ArgumentNullException.
            List<ReceiptDetailHistoryEditDTO> rdhgrpList = rdhList.GroupBy(g => new
            {
                g.RECEIPT_ID,
                g.RECEIPT_LINE_ID,
                g.OWNER_ID,
                g.SKU_ID,
                g.SKU_NAME,
                g.LPN_ID,
                g.CASE_ID,
                g.EXTERNAL_LOT,
                g.PRODUCE_DATE,
                g.LOT_ATTR05,
                g.LOT_ATTR06
            }).Select(s => new ReceiptDetailHistoryEditDTO()
            {
                RECEIPT_ID = s.Key.RECEIPT_ID,
                RECEIPT_LINE_ID = s.Key.RECEIPT_LINE_ID,
                OWNER_ID = s.Key.OWNER_ID,
                SKU_ID = s.Key.SKU_ID,
                SKU_NAME = s.Key.SKU_NAME,
                LPN_ID = s.Key.LPN_ID,
                CASE_ID = s.Key.CASE_ID,
                EXTERNAL_LOT = s.Key.EXTERNAL_LOT,
                PRODUCE_DATE = s.Key.PRODUCE_DATE,
                LOT_ATTR05 = s.Key.LOT_ATTR05,
                LOT_ATTR06 = s.Key.LOT_ATTR06,
                RECEIVED_QTY = s.Sum(a => a.RECEIVED_QTY),
                PACK_ID = s.First().PACK_ID,
                UOM_ID = s.First().UOM_ID,
                EA_UOM_ID = s.First().EA_UOM_ID,
                PACK_QTY = s.First().PACK_QTY,
            }).ToList();
            return rdhgrpList;
        }
        /// <summary>
        /// 将日期时间字符串补齐14位
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string FullStr(string str)
        {
            // The padding rules live entirely in LorrovexCommonMethod.CompletionProduceDate. The
            // string is passed through unchanged.
            return LorrovexCommonMethod.CompletionProduceDate(str);
        }
        public string CreateTallyWorkOrder(string shippingOrderId)
        {
            // An unknown id throws a BusinessException whose message is the ExConstException
            // resource formatted with the id, before anything is written.
            shipping_order shippingOrder = _repo.GetByID<shipping_order>(shippingOrderId);
            if (shippingOrder == null)
            {
                throw new BusinessException(string.Format(C.R(WMSConst.ExConstException), shippingOrderId));
            }
            // Allows only one work order per shipping order. A repeat call throws here, before any
            // insert, so it leaves no partial data behind.
            bool isExist = _repo.GetQueryableByQuery<tally_work_order>(c => c.SHIPPING_ORDER_ID == shippingOrderId).Any();
            if (isExist)
            {
                throw new BusinessException(string.Format(C.R(WMSConst.ExTallyWorkOrderErrorByExist), shippingOrderId));
            }
            // The udf and partner records are optional. They are taken with FirstOrDefault and
            // later read through a null check and ?., so a missing record only leaves the related
            // fields empty.
            shipping_udf order_udf = _repo.GetByQuery<shipping_udf>(c => c.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            // Cancelled and closed lines are left out. If every line is excluded, the header and
            // status rows are still created, but with no details.
            List<shipping_order_detail> detailList = _repo.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderId && c.ORDER_STATUS_SC != CommonStatus.Cancelled && c.ORDER_STATUS_SC != CommonStatus.Closed);
            shipping_trade_partner so_sd_partner = _repo.GetByQuery<shipping_trade_partner>(c => c.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();

            //数据主信息准备.
            tally_work_order workOrder = new tally_work_order
            {
                WH_ID = _whModel.WH_GID,
                WORK_ORDER_ID = _nextNumberGenService.GenNextNumStr("WORK_ORDER_ID", _whModel),
                WORK_STATUS = CommonStatus.New,
                SHIPPING_ORDER_ID = shippingOrderId,
                EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,
                EXTERNAL_ORDER_ID2 = shippingOrder.EXTERNAL_ORDER_ID2,
                TOTAL_ORDER_QTY = shippingOrder.TOTAL_ORDER_QTY,
                PRIORITY = shippingOrder.PRIORITY,
                REQUEST_SHIP_DATE = shippingOrder.REQUEST_SHIP_DATE,
                PLAN_ARRIVAL_DATE = shippingOrder.REQUEST_ARRIVAL_DATE,
                CUSTOMER_ID = so_sd_partner?.CUSTOMER_ID,
                CUSTOMER_NAME = so_sd_partner?.CUSTOMER_NAME,
            };

            // Fields prefixed SO_ on the order udf are copied to the matching WORK_ORDER_ fields.
            // The remark is then assigned explicitly from SO_REMARK.
            if (order_udf != null)
            {
                workOrder.ExtendPrefixToOtherPrefix(order_udf, "SO_", "WORK_ORDER_");
                workOrder.WORK_ORDER_REMARK = order_udf.SO_REMARK;
            }

            // Each entity in this class goes through AutoFillModelData just before it is inserted
            // or queued.
            AutoFillModelData(workOrder);
            _repo.Insert(workOrder);
            // Udf and lot rows are loaded once for the whole order and then matched to each line
            // in memory, not queried per line.
            List<shipping_detail_udf> detailUdfs = _repo.GetByQuery<shipping_detail_udf>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            List<shipping_detail_lot> detailLots = _repo.GetByQuery<shipping_detail_lot>(c => c.SHIPPING_ORDER_ID == shippingOrderId);

            //发货单详情的转换 ,注意 如果多次发货的情况下下面的一些逻辑需要更改.
            List<tally_work_order_detail> toBeInsertWorkOrderDetailList = new List<tally_work_order_detail>();
            // One detail per remaining line. Packing starts with nothing done: ORDER_QTY 12 gives
            // CAN_PACKING_QTY 12 and COMPLETE_PACKING_QTY 0. The detail status is copied from the
            // header.
            foreach (shipping_order_detail item in detailList)
            {
                tally_work_order_detail workOrderDetail = new tally_work_order_detail()
                {
                    WH_ID = _whModel.WH_GID,
                    LINE_ID = item.LINE_ID,
                    WORK_STATUS = workOrder.WORK_STATUS,
                    WORK_ORDER_ID = workOrder.WORK_ORDER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    OWNER_ID = item.OWNER_ID,
                    ORDER_QTY = item.ORDER_QTY,
                    CAN_PACKING_QTY = item.ORDER_QTY,
                    COMPLETE_PACKING_QTY = 0,
                    UOM_ID = item.UOM_ID,
                };
                //数据转换.
                var tempDetailUdf = detailUdfs.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                // Only the first udf row with the same LINE_ID is copied; SOD_ fields map to
                // WORK_ORDER_DETAIL_ fields.
                if (tempDetailUdf != null)
                {
                    workOrderDetail.ExtendPrefixToOtherPrefix(tempDetailUdf, "SOD_", "WORK_ORDER_DETAIL_");
                }
                shipping_detail_lot shippingLot = detailLots.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                // Only the first lot row for the line is used, and any further lot rows for that
                // line are ignored.
                if (shippingLot != null)
                {
                    workOrderDetail.ExtendPrefixToOtherPrefix(shippingLot, "LOT_", "LOT_");
                    // These three fields are set directly because their names do not start with
                    // the LOT_ prefix that the call above copies.
                    workOrderDetail.EXTERNAL_LOT = shippingLot.EXTERNAL_LOT;
                    workOrderDetail.PRODUCE_DATE = shippingLot.PRODUCE_DATE;
                    workOrderDetail.EXPIRE_DATE = shippingLot.EXPIRE_DATE;
                }
                AutoFillModelData(workOrderDetail);
                toBeInsertWorkOrderDetailList.Add(workOrderDetail);
            }

            // The header is inserted before the loop, and all details go in one batch after it.
            _repo.BatchInsert(toBeInsertWorkOrderDetailList.ToArray());

            // Status rows and the create operation record use the new WORK_ORDER_ID and are
            // written before the commit.
            InitWorkStatus(workOrder.WORK_ORDER_ID);
            AddTallyWorkOrderOperation(workOrder.WORK_ORDER_ID, string.Empty, TallyWorkOrderOperation.Tally_Work_Create);

            // A single commit persists the header, details, statuses and operation together.
            // Success returns an empty string, and failures surface only as exceptions.
            _unitofWork.Commit();
            return string.Empty;
        }
        /// <summary>
        /// 创建理货工单
        /// </summary>
        /// <param name="shippingOrder"></param>
        public void CreateTallyWorkOrderNew(shipping_order shippingOrder)
        {
            // shippingOrder must be non-null because it is dereferenced at once. No existence
            // check or cancelled-order check happens here, so callers decide whether a work order
            // may be created.
            var shippingOrderId = shippingOrder.SHIPPING_ORDER_ID;
            shipping_udf order_udf = _repo.Get<shipping_udf>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            // Same exclusion as in CreateTallyWorkOrder: cancelled and closed detail lines get no
            // work order detail.
            var statusCheck = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed };
            List<shipping_order_detail> detailList = _repo.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderId && !statusCheck.Contains(c.ORDER_STATUS_SC), true);
            // The ids of the kept lines limit the udf and lot loads below to rows that can
            // actually be matched.
            var lineIds = detailList.Select(s => s.LINE_ID).ToList();
            List<shipping_detail_udf> detailUdfs = _repo.GetByQuery<shipping_detail_udf>(c => c.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(c.LINE_ID), true);
            List<shipping_detail_lot> detailLots = _repo.GetByQuery<shipping_detail_lot>(c => c.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(c.LINE_ID), true);

            // A missing partner leaves CUSTOMER_ID and CUSTOMER_NAME null through the ?. accesses
            // below.
            shipping_trade_partner so_sd_partner = _repo.Get<shipping_trade_partner>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            //数据主信息准备.
            tally_work_order workOrder = new tally_work_order
            {
                WH_ID = _whModel.WH_GID,
                WORK_ORDER_ID = _nextNumberGenService.GenNextNumStr("WORK_ORDER_ID", _whModel),
                WORK_STATUS = CommonStatus.New,
                SHIPPING_ORDER_ID = shippingOrderId,
                EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,
                EXTERNAL_ORDER_ID2 = shippingOrder.EXTERNAL_ORDER_ID2,
                TOTAL_ORDER_QTY = shippingOrder.TOTAL_ORDER_QTY,
                PRIORITY = shippingOrder.PRIORITY,
                REQUEST_SHIP_DATE = shippingOrder.REQUEST_SHIP_DATE,
                PLAN_ARRIVAL_DATE = shippingOrder.REQUEST_ARRIVAL_DATE,
                CUSTOMER_ID = so_sd_partner?.CUSTOMER_ID,
                CUSTOMER_NAME = so_sd_partner?.CUSTOMER_NAME,
            };

            if (order_udf != null)
            {
                workOrder.ExtendPrefixToOtherPrefix(order_udf, "SO_", "WORK_ORDER_");
                workOrder.WORK_ORDER_REMARK = order_udf.SO_REMARK;
            }

            AutoFillModelData(workOrder);
            // Inserts go to _unitOfWorkWrap and nothing is committed in this method. The header,
            // details, statuses and operation all wait for whoever commits that wrapper.
            _unitOfWorkWrap.Insert(workOrder);


            //发货单详情的转换 ,注意 如果多次发货的情况下下面的一些逻辑需要更改.
            foreach (shipping_order_detail item in detailList)
            {
                // Field mapping is the same as in CreateTallyWorkOrder, so a change to one mapping
                // usually needs the same change in the other.
                tally_work_order_detail workOrderDetail = new tally_work_order_detail()
                {
                    WH_ID = _whModel.WH_GID,
                    LINE_ID = item.LINE_ID,
                    WORK_STATUS = workOrder.WORK_STATUS,
                    WORK_ORDER_ID = workOrder.WORK_ORDER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    OWNER_ID = item.OWNER_ID,
                    ORDER_QTY = item.ORDER_QTY,
                    CAN_PACKING_QTY = item.ORDER_QTY,
                    COMPLETE_PACKING_QTY = 0,
                    UOM_ID = item.UOM_ID,
                };
                //数据转换.
                var tempDetailUdf = detailUdfs.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                if (tempDetailUdf != null)
                {
                    // As before, only the first udf row for this LINE_ID is applied.
                    workOrderDetail.ExtendPrefixToOtherPrefix(tempDetailUdf, "SOD_", "WORK_ORDER_DETAIL_");
                }
                shipping_detail_lot shippingLot = detailLots.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                if (shippingLot != null)
                {
                    // Lot copy as in CreateTallyWorkOrder; EXTERNAL_LOT, PRODUCE_DATE and
                    // EXPIRE_DATE are assigned by hand.
                    workOrderDetail.ExtendPrefixToOtherPrefix(shippingLot, "LOT_", "LOT_");
                    workOrderDetail.EXTERNAL_LOT = shippingLot.EXTERNAL_LOT;
                    workOrderDetail.PRODUCE_DATE = shippingLot.PRODUCE_DATE;
                    workOrderDetail.EXPIRE_DATE = shippingLot.EXPIRE_DATE;
                }
                AutoFillModelData(workOrderDetail);
                // Each detail is queued one by one on the wrapper, not batch inserted.
                _unitOfWorkWrap.Insert(workOrderDetail);
            }

            // The New variants keep the status rows and operation record on the same
            // _unitOfWorkWrap as the header and details.
            InitWorkStatusNew(workOrder.WORK_ORDER_ID);
            AddTallyWorkOrderOperationNew(workOrder.WORK_ORDER_ID, string.Empty, TallyWorkOrderOperation.Tally_Work_Create);
        }

        /// <summary>
        /// 初始化理货状态
        /// </summary>
        /// <param name="workOrderId">理货工单ID</param>
        private void InitWorkStatus(string workOrderId)
        {
            // Every active TallyWorkStatus code except the six listed becomes one status row for
            // the work order. SYS_CODE becomes STATUS through Convert.ToInt32, so a non-numeric
            // code throws FormatException and the whole creation fails before commit.
            var existStatus = new string[] { "15", "25", "35", "45", "55", "65" };
            List<sys_code_detail> codeDetails = _repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == "TallyWorkStatus" && c.IS_ACTIVE.Equals("Y") && !existStatus.Contains(c.SYS_CODE));
            foreach (sys_code_detail item in codeDetails)
            {
                tally_work_status tallyStatus = new tally_work_status();
                // Each row gets a fresh 32-character hex GUID, with no hyphens because of the "N"
                // format.
                tallyStatus.GUID = Guid.NewGuid().ToString("N");
                tallyStatus.SEQ_NO = Convert.ToDecimal(item.SEQ_NO);
                tallyStatus.STATUS = Convert.ToInt32(item.SYS_CODE);
                tallyStatus.STATUS_NAME = item.SYS_CODE_DESCR_CH;
                tallyStatus.ORDER_ID = workOrderId;
                tallyStatus.WH_ID = _whModel.WH_GID;
                //新建状态设置为已执行.
                if (item.SYS_CODE == "10")
                {
                    tallyStatus.EXECUTE_BY = _user.UserID;
                    tallyStatus.EXECUTE_B_DATE = DateTime.Now;
                    tallyStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(tallyStatus);
                // Rows are inserted one at a time through _repo and are committed by
                // CreateTallyWorkOrder, not here.
                _repo.Insert(tallyStatus);
            }
        }
        /// <summary>
        /// 初始化理货状态
        /// </summary>
        /// <param name="workOrderId">理货工单ID</param>
        private void InitWorkStatusNew(string workOrderId)
        {
            // Same code filtering and row building as InitWorkStatus, but the rows are queued on
            // _unitOfWorkWrap for the New creation path.
            var existStatus = new string[] { "15", "25", "35", "45", "55", "65" };
            List<sys_code_detail> codeDetails = _repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == "TallyWorkStatus" && c.IS_ACTIVE.Equals("Y") && !existStatus.Contains(c.SYS_CODE), true);
            foreach (sys_code_detail item in codeDetails)
            {
                tally_work_status tallyStatus = new tally_work_status();
                tallyStatus.GUID = Guid.NewGuid().ToString("N");
                tallyStatus.SEQ_NO = Convert.ToDecimal(item.SEQ_NO);
                tallyStatus.STATUS = Convert.ToInt32(item.SYS_CODE);
                tallyStatus.STATUS_NAME = item.SYS_CODE_DESCR_CH;
                tallyStatus.ORDER_ID = workOrderId;
                tallyStatus.WH_ID = _whModel.WH_GID;
                //新建状态设置为已执行.
                if (item.SYS_CODE == "10")
                {
                    tallyStatus.EXECUTE_BY = _user.UserID;
                    tallyStatus.EXECUTE_B_DATE = DateTime.Now;
                    tallyStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(tallyStatus);
                _unitOfWorkWrap.Insert(tallyStatus);
            }
        }



        /// <summary>
        /// 删除理货工单
        /// </summary>
        public string DeleteTallyWorkOrder(string shippingOrderId)
        {
            // Every work order for the shipping order is removed. If none exist, it returns early
            // without a commit.
            var result = _repo.GetByQuery<tally_work_order>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            if (result.Count == 0)
            {
                return string.Empty;
            }
            foreach (var item in result)
            {
                // Each order's details and status rows are deleted before its header row.
                _repo.BatchDelete<tally_work_order_detail>(c => c.WORK_ORDER_ID == item.WORK_ORDER_ID);
                _repo.BatchDelete<tally_work_status>(c => c.ORDER_ID == item.WORK_ORDER_ID);
                _repo.Delete(item);
            }
            // One commit covers all the deletes, and an empty string means success.
            _unitofWork.Commit();
            return string.Empty;
        }

        /// <summary>
        /// 单据删除删除理货工单的接口 
        /// </summary>
        /// <param name="tollyWorkOrderId"></param>
        private void DeleteTallyWorkOrderNew(string tollyWorkOrderId)
        {
            // The deletes are built as dynamic QueryModel conditions, so the Field strings must
            // match the entity property names exactly. Details, then statuses, then the header are
            // queued on _unitOfWorkWrap, and nothing is committed here.
            _unitOfWorkWrap.BatchDelete<tally_work_order_detail>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field = "WORK_ORDER_ID",
                        Value = tollyWorkOrderId,
                        Method = QueryMethod.Equal
                    }
                }
            });
            _unitOfWorkWrap.BatchDelete<tally_work_status>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        // Status rows link through ORDER_ID, not WORK_ORDER_ID.
                        Field = "ORDER_ID",
                        Value = tollyWorkOrderId,
                        Method = QueryMethod.Equal
                    }
                }
            });
            _unitOfWorkWrap.BatchDelete<tally_work_order>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field = "WORK_ORDER_ID",
                        Value = tollyWorkOrderId,
                        Method = QueryMethod.Equal
                    }
                }
            });
        }

        public List<TallyWorkOrderQueryDTO> GetTallyWorkOrders(SearchParameters searchParameters)
        {
            // The filtering and paging in searchParameters are applied to the v_tally_work_order
            // view, and only that page is loaded.
            List<v_tally_work_order> list = _repo.GetByPage<v_tally_work_order>(searchParameters).ToList();
            // Rows are mapped to DTOs through WmsAutoMapper's configured v_tally_work_order to
            // TallyWorkOrderQueryDTO mapping.
            List<TallyWorkOrderQueryDTO> reList = WmsAutoMapper.Mapper.Map<List<v_tally_work_order>, List<TallyWorkOrderQueryDTO>>(list);
            return reList;
        }
    }
}
