/*
 * Runs warehouse jobs and stock-up (备货) operations against a repository and unit of work that the
 * constructor resolves once from the work context. InventoryTransfer takes receipts that have
 * equipment rows and an empty R_UDF30. For each one it builds an inventory transfer that keeps the
 * location and sets lot attribute 01 to Y, then allocates it, confirms it and marks the receipt,
 * all inside one transaction per receipt. ExecStockup splits a typed quantity over available
 * inventory and over the open stock-up lines of a task and sort number. It posts pick details
 * through the shared allocation processor and stock-up rows through the stockup processor.
 * CancelExecStockup reverses picked quantities using the stock-up line id that was stored on each
 * pick. The conditions field and the _isOverStock flag are instance state that these calls share,
 * so the order of calls on one instance matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.Contract.ConvertValue;
using SCM.Contract.TMS7;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.ZenbeLor;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;

using Quantum.Framework;
using WmsAutoMapper;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.JsonEx;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZenbeLorService : BaseService
    {
        /// <summary>
        ///     工作环境
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Generic repository used for every read and for the Update/Insert calls. Those changes
        /// take effect through the _unitofWork commits made in each operation.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Its DataContext opens the database transactions and runs the processors' raw SQL and
        /// AddRange calls. Reset() is called before every rollback so that pending changes are not
        /// carried into the next commit.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        ///     仓库(配置)
        /// </summary>
        private WHConfigQueryDTO _whModel;

        private InboundCommonMethod _inboundCommond;

        /// <summary>
        /// Query model kept between calls. SetCondition sets it for GetStockTaskList and
        /// GetStockTaskDetailList. NextStockTaskDetailList and ExecStockup overwrite it with their
        /// own task filters, so a list call made after them on the same instance uses their filter.
        /// </summary>
        private QueryModel conditions;


        private OutboundCommonMethod _outboundCommonMethod;
        private ISkuPackService _skuPackService;

        /// <summary>
        ///     登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            // Read from Utility on every access rather than cached. OrderOverStock uses it to
            // stamp PICKED_BY.
            get { return Utility.GetLoginUser(); }
        }

        /// <summary>
        /// Set to true only in CheckAllowOverStock, when it returns PROMPT. ExecStockup reads it to
        /// decide which stock-up list must be non-empty and whether leftover inventory quantity is
        /// posted as over-stock through OrderOverStock.
        /// </summary>
        private bool _isOverStock;

        /// <summary>
        ///     出库分配
        /// </summary>
        private AllocationProcessor allocationProc;

        /// <summary>
        /// Applies ShippingWaveStockupDTO rows for one order line inside OrderStock, after the
        /// allocation processor has produced the pick details for that line.
        /// </summary>
        private StockupProcessor stockupProc;

        /// <summary>
        /// Collaborators are resolved once, so the same AllocationProcessor and StockupProcessor
        /// instances are reused by every ExecStockup call on this object. CancelExecStockup
        /// resolves its own instances instead.
        /// </summary>
        public ZenbeLorService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _inboundCommond = unity.Resolve<InboundCommonMethod>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            _skuPackService = unity.Resolve<ISkuPackService>();
            allocationProc = unity.Resolve<AllocationProcessor>();
            stockupProc = unity.Resolve<StockupProcessor>();
        }

        #region 任务加入
        /// <summary>
        /// 描述：筛选有入库设备且未回写R_UDF30的入库单，按其库存创建库存转移单（TO_LOT_ATTR01=Y），
        ///     分配并确认转移单，完成后将入库单的R_UDF30回写为Y
        /// </summary>
        /// <param name="orderTypes">入库单类型，逗号分隔</param>
        /// <param name="orderStatus">入库单状态，逗号分隔</param>
        /// <param name="logId"></param>
        public string InventoryTransfer(string orderTypes, string orderStatus, string logId)
        {
            // Services are resolved per run. nnService issues the transfer number, invSrv saves
            // the transfer header and lines, and baseSrv allocates and confirms the transfer.
            var nnService = _unity.Resolve<NextNumGenService>();
            var baseSrv = _unity.Resolve<BaseInfoService>();
            var invSrv = _unity.Resolve<InvInfoService>();
            var invCommSrv = _unity.Resolve<SCM.WMS7.Service.Inv.InvCommonMethod>();

            // WH_GID is written on the new transfer rows, while WH_ID only appears in the log
            // text.
            var curWhModel = _unity.Resolve<WHConfigQueryDTO>();
            var curLogUser = UserContext.GetLoginUser();

            // Tags every log entry of this run with the caller's logId so that one job execution
            // can be traced.
            LogEx.SetTransactionId(logId);
            // A single page of at most 99999 receipt rows is read. If more rows match in one run,
            // the rest are not seen until a later run.
            var pageSize = 99999;
            var spc = new SearchParameters
            {
                QueryModel = new QueryModel() { Items = new List<ConditionItem>() },
                PageInfo = new PageInfo { PageSize = pageSize }
            };
            // An empty type or status argument adds no filter. A value such as "A,B" is split into
            // ["A","B"] and matched with InValues.
            if (!string.IsNullOrEmpty(orderTypes))
            {
                spc.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_TYPE_SC", Method = QueryMethod.InValues, Value = orderTypes.Split(',') });
            }
            if (!string.IsNullOrEmpty(orderStatus))
            {
                spc.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_STATUS_SC", Method = QueryMethod.InValues, Value = orderStatus.Split(',') });
            }
            LogEx.LogInfo("组织查询条件参数：" + JsonConvert.JsonSerializer(spc));
            // ToList is applied before the null check, so only the empty case can actually trigger
            // the early return below.
            var receiptList = _repo.GetByPage<v_receipt_list>(spc).ToList();
            if (receiptList == null || !receiptList.Any())
            {
                return "没有符合条件的数据";
            }

            //已经存在入库版本
            receiptList = receiptList.Where(s => string.IsNullOrEmpty(s.R_UDF30)).ToList();

            // If the R_UDF30 filter removed every receipt, this list is empty, the equipment query
            // finds nothing, and the message below is returned with an empty id list.
            var receiptOrderIds = receiptList.Select(s => s.RECEIPT_ID).ToList();
            var receiptEquipmentDetailList =
                _repo.GetByQuery<receipt_equipment_detail>(r => receiptOrderIds.Contains(r.RECEIPT_ID));
            if (receiptEquipmentDetailList == null || !receiptEquipmentDetailList.Any())
            {
                // The comma-joined id string is passed through JsonSerializer, so it appears
                // quoted in the returned message.
                return "当前入库单" + string.Join(",",receiptOrderIds.ToArray()).JsonSerializer() + "没有入库设备";
            }

            // Only receipts that own at least one receipt_equipment_detail row continue. The
            // equipment rows themselves are not used after this point.
            var receiptEquipmentIds = receiptEquipmentDetailList.Select(r => r.RECEIPT_ID).Distinct().ToList();
            receiptList = receiptList.Where(r => receiptEquipmentIds.Contains(r.RECEIPT_ID)).ToList();

            LogEx.LogInfo(string.Format("当前仓库{0}所查到的符合条件的入库单一共{1},分别是:{2}", curWhModel.WH_ID, receiptList.Count,
                string.Join(",", receiptList.Select(s => s.RECEIPT_ID).ToArray())));

            // Each receipt gets its own transaction. A failure on one receipt does not undo
            // receipts that were already committed in this loop.
            if (receiptList != null && receiptList.Any())
            {
                foreach (var order in receiptList)
                {
                    #region 初始化变量

                    // A BusinessException rolls back only this receipt and the loop moves on. Any
                    // other exception rolls back and is rethrown, which ends the run with the
                    // earlier receipts already committed.
                    var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                    #endregion

                    try
                    {
                        LogEx.LogInfo("入库单" + order.RECEIPT_ID + "开始创建转移单");

                        #region 数据转换操作

                        // Only inventory rows of this receipt with INV_QTY above 0 are used. Each
                        // row becomes one transfer line.
                        var invList =_repo.GetByQuery<vinventory>(s => s.RECEIPT_ID == order.RECEIPT_ID && s.INV_QTY > 0);
                        if (invList == null || !invList.Any())
                        {
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "没有查到对应的库存信息");
                            
                        }
                        // The whole quantity must be available. For example, 10 on hand with only
                        // 8 available stops this receipt with a BusinessException before anything
                        // is saved.
                        var invQty = invList.Sum(s => s.INV_QTY);
                        var availableQty = invList.Sum(s=>s.AVAILABLE_QTY);
                        if (invQty != availableQty)
                        {
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存信息【库存量≠可用量】");
                        }

                        #region 创建库存转移单

                        LogEx.LogInfo("--------------开始创建库存转移单以及明细------------");

                        // The header uses fixed mode, type, reason and source codes. The receipt's
                        // external ids and INBOUND_ID are copied so the transfer can be matched
                        // back to its receipt.
                        var transferModel = new inv_transfer();
                        transferModel.WH_ID = curWhModel.WH_GID;
                        // The transfer number comes from the INV_TRANSFER sequence for the current
                        // warehouse configuration. The lines below reuse this number as their
                        // TRANSFER_ID.
                        transferModel.TRANSFER_ID = nnService.GenNextNumStr("INV_TRANSFER", curWhModel);
                        transferModel.OWNER_ID = order.OWNER_ID;
                        transferModel.TRANSFER_MODE_SC = "OrderTransfer";
                        transferModel.TRANSFER_TYPE_SC = "HB01";
                        transferModel.TRANSFER_REASON_SC = "Normal";
                        transferModel.ORDER_FROM_SC = "FromSystem";
                        transferModel.EXTERNAL_TRANSFER_ID = order.EXTERNAL_RECEIPT_ID;
                        transferModel.EXTERNAL_TRANSFER_ID2 = order.EXTERNAL_RECEIPT_ID2;
                        transferModel.OMS_TRANSFER_ID = order.INBOUND_ID;
                        transferModel.TRANSFER_DATE = DateTime.Now;
                        transferModel.CREATED_BY = curLogUser.TTID;
                        transferModel.CREATED_DATE = DateTime.Now;
                        transferModel.UPDATED_BY = curLogUser.TTID;
                        transferModel.UPDATED_DATE = DateTime.Now;
                        // Two fill steps run, the extension with the work context and then the
                        // base service's own. After both, IS_EDI_SYNC_FLG defaults to N only if it
                        // is still null.
                        transferModel.AutoFillModelData(_unity);
                        AutoFillModelData(transferModel);
                        transferModel.IS_EDI_SYNC_FLG = transferModel.IS_EDI_SYNC_FLG ?? "N";

                        // The header is saved from a DTO mapped from the model. Any non-empty
                        // error string aborts this receipt through the BusinessException path.
                        var invTransferEditDto = new InvTransferEditDTO();
                        AutoMapperTool.Map(transferModel, invTransferEditDto);
                        var errMsg = invSrv.SaveInvTransfer(invTransferEditDto, _unity, _unitofWork);
                        if (!string.IsNullOrEmpty(errMsg))
                        {
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "创建库存转移单失败,失败信息：" + errMsg);
                        }

                        #endregion

                        #region 创建库存转移单明细

                        var editDetailList = invTransferEditDto.InvTransferDetails;
                        var detailLineId = 1.0M;
                        var tranDetailList = new List<InvTransferDetailEditDTO>();
                        foreach (var invRow in invList)
                        {
                            var newDetail = new InvTransferDetailEditDTO();
                            newDetail.WH_ID = curWhModel.WH_GID;
                            newDetail.TRANSFER_ID = transferModel.TRANSFER_ID;
                            newDetail.LINE_ID = detailLineId++;
                            newDetail.CREATED_BY = curLogUser.TTID;
                            newDetail.CREATED_DATE = DateTime.Now;
                            newDetail.CREATED_BY = curLogUser.TTID;
                            newDetail.UPDATED_DATE = DateTime.Now;

                            // The two MapData calls fill the FROM_ and TO_ sides from the
                            // inventory row. The explicit assignments that follow run afterwards,
                            // so their values are the ones that remain for those fields.
                            CommonMethod.MapData(invRow, newDetail, null, "FROM_", false, false, true, false);
                            CommonMethod.MapData(invRow, newDetail, null, "TO_", false, false, true, false);

                            newDetail.OWNER_ID = invRow.OWNER_ID;
                            newDetail.SKU_OWNER_ID = invRow.SKU_OWNER_ID;
                            newDetail.SKU_ID = invRow.SKU_ID;
                            newDetail.SKU_NAME = invRow.SKU_NAME;
                            newDetail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                            // Each line moves the row's full available quantity. Because of the
                            // equality check above, the lines together move the receipt's whole
                            // INV_QTY.
                            newDetail.TRANSFER_QTY = invRow.AVAILABLE_QTY;
                            newDetail.PACK_ID = invRow.PACK_ID;
                            //from
                            newDetail.FROM_LOT = invRow.LOT;
                            newDetail.FROM_KEY_LOT = invRow.KEY_LOT;
                            newDetail.FROM_LOC = invRow.LOC;
                            newDetail.FROM_LPN_ID = invRow.LPN_ID;
                            newDetail.FROM_CASE_ID = invRow.CASE_ID;
                            //to
                            newDetail.TO_LOC = invRow.LOC;
                            newDetail.TO_LPN_ID = invRow.LPN_ID;
                            newDetail.TO_CASE_ID = invRow.CASE_ID;
                            newDetail.TO_LOT_ATTR01 = "Y";
                            newDetail.TO_PACK_ID = invRow.PACK_ID;
                            AutoFillModelData(newDetail);
                            tranDetailList.Add(newDetail);
                        }
                        // The locally built lines replace whatever the header DTO held, and they
                        // are saved in one call. The returned rows carry IS_OK, DATA_LINE_ID and
                        // ERROR_MSG.
                        editDetailList = tranDetailList;
                        var syncList = invSrv.SaveInvTransferInfoDetail("", editDetailList, _unity, null, "N", _unitofWork, "Y", true, false);
                        // A null or empty result counts as a failure of the line save.
                        if (syncList == null || !syncList.Any())
                        {
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存转移单" + transferModel.TRANSFER_ID + "明细保存失败，无任何返回信息");
                        }

                        // Result rows with an empty DATA_LINE_ID are left out of the counts. Any
                        // failed line aborts the receipt, and the message joins the distinct
                        // errors of every N row, including rows without a line id.
                        var okReceipt = syncList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                        var failReceipt = syncList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
                        if (failReceipt.Count > 0)
                        {
                            var errorMsgs = string.Join(";", syncList.Where(w => w.IS_OK == "N").Select(s => s.ERROR_MSG).Distinct().ToList().ToArray());
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存转移单" +
                                                        transferModel.TRANSFER_ID +
                                                        string.Format(C.R("WMS7BaseController_000001"), "",
                                                            okReceipt.Count, failReceipt.Count,
                                                            errorMsgs));
                        }

                        LogEx.LogInfo("库存转移单以及明细创建完成，单号" + transferModel.TRANSFER_ID + "，一共" +
                                             editDetailList.Count + "行明细，分别是" +
                                             string.Join(",", editDetailList.Select(s => s.LINE_ID).ToList().ToArray()));

                        #endregion

                        #endregion

                        #region 分配

                        // Allocation for the new transfer is checked the same way as the line
                        // save: an empty result or any failed line aborts this receipt.
                        var allocList = baseSrv.InvTransferAllocate(transferModel.TRANSFER_ID, curWhModel, _unity);
                        if (allocList == null || !allocList.Any())
                        {
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存转移单" + transferModel.TRANSFER_ID + "库存分配失败，【分配】无任何返回信息");
                        }

                        var okReceipt1 = allocList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                        var failReceipt1 = allocList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
                        if (failReceipt1.Count > 0)
                        {
                            var errorMsgs = string.Join(";", allocList.Where(w => w.IS_OK == "N").Select(s => s.ERROR_MSG).Distinct().ToList().ToArray());
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存转移单" + transferModel.TRANSFER_ID + string.Format(C.R("WMS7BaseController_000001"), "", okReceipt1.Count,
                                failReceipt1.Count,
                                errorMsgs));
                        }

                        LogEx.LogInfo("入库单" + order.RECEIPT_ID + "对应的库存转移单" + transferModel.TRANSFER_ID + "分配完成，开始确认");

                        #endregion

                        #region 确认

                        // Confirmation is checked with the same pattern. Only after it succeeds is
                        // the receipt marked as done.
                        var transList = baseSrv.InvTransferConfirm(transferModel.TRANSFER_ID, curWhModel, _unity);
                        if (transList == null || !transList.Any())
                        {
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存转移单" + transferModel.TRANSFER_ID +
                                                        "库存确认失败，【确认】无任何返回信息");
                        }

                        var okReceipt2 = transList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                        var failReceipt2 = transList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
                        if (failReceipt2.Count > 0)
                        {
                            var errorMsgs = string.Join(";", transList.Where(w => w.IS_OK == "N").Select(s => s.ERROR_MSG).Distinct().ToList().ToArray());
                            throw new BusinessException("入库单" + order.RECEIPT_ID + "对应的库存转移单" +
                                                        transferModel.TRANSFER_ID + string.Format(C.R("WMS7BaseController_000001"), "", okReceipt2.Count,
                                                            failReceipt2.Count,
                                                            errorMsgs));
                        }
                        LogEx.LogInfo("入库单" + order.RECEIPT_ID + "对应的库存转移单" + transferModel.TRANSFER_ID + "操作完成");

                        // Writes R_UDF30 = Y on the receipt's receipt_udf row, inserting the row
                        // if it does not exist. This is the mark that the filter at the start of
                        // the method checks.
                        var receiptModel = _repo.GetByID<receipt_udf>(order.RECEIPT_ID);
                        if (receiptModel != null)
                        {
                            receiptModel.R_UDF30 = "Y";
                            _repo.Update(receiptModel);
                        }
                        else
                        {
                            var receiptUdf = new receipt_udf
                            {
                                RECEIPT_ID = order.RECEIPT_ID,
                                R_UDF30 = "Y"
                            };
                            receiptUdf.AutoFillModelData(_unity);
                            _repo.Insert(receiptUdf);
                        }

                        // The unit of work is committed first and the database transaction second,
                        // so the pending repository changes are written before the transaction is
                        // finalised.
                        _unitofWork.Commit(true);
                        tran.Commit();

                        #endregion
                    }
                    catch (BusinessException error)
                    {
                        // Logs the message, discards pending unit-of-work changes and rolls back
                        // this receipt only, then continues with the next receipt.
                        LogEx.LogError(error.Message ?? "");
                        _unitofWork.Reset();
                        tran.Rollback();
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // A failure while rolling back is only logged at debug level, so the
                        // original exception is the one that gets rethrown.
                        try
                        {
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        LogEx.LogError(string.Format("入库单{0}Job执行异常:{1}", order.RECEIPT_ID, ex));
                        throw;
                    }
                    finally
                    {
                        // The transaction is disposed on every iteration, whichever path the
                        // iteration left by.
                        tran?.Dispose();
                    }
                }
            }

            // Commits anything still pending after the loop. The empty string is returned even
            // when some receipts were skipped by BusinessException; those skips appear only in the
            // log.
            _unitofWork.Commit(true);

            return string.Empty;
        }

        #endregion

        /// <summary>
        ///     设置查询条件
        /// </summary>
        /// <param name="queryModel"></param>
        public void SetCondition(QueryModel queryModel)
        {
            // Stored for the next GetStockTaskList or GetStockTaskDetailList call. Null means no
            // filter beyond the fixed status filter.
            conditions = queryModel;
        }

        /// <summary>
        ///     获取备货任务列表
        /// </summary>
        /// <returns></returns>
        public List<object> GetStockTaskList()
        {
            // Rows are grouped by task number (SSD_UDF1) and licence number (SSD_UDF3). For
            // example, (T1, A, 5/2) and (T1, A, 3/3) give one entry with STOCKUP_QTY 8 and
            // PICKED_QTY 5. A task that has two licence numbers yields two entries.
            var stockUpList = GetShippingStockupDetail(conditions);
            if (stockUpList == null || !stockUpList.Any())
            {
                return new List<object>();
            }

            var grp = stockUpList.GroupBy(p => new { p.SSD_UDF1, p.SSD_UDF3 }).ToDictionary(k => k.Key, v => v.ToList());
            var retList = new List<object>();
            foreach (var item in grp)
            {
                retList.Add(new
                {
                    TASK_ID = item.Key.SSD_UDF1,
                    LICENSE_NO = item.Key.SSD_UDF3,
                    STOCKUP_QTY = item.Value.Sum(p => p.STOCKUP_QTY),
                    PICKED_QTY = item.Value.Sum(p => p.PICKED_QTY)
                });
            }
            return retList;
        }


        /// <summary>
        ///     外部条件查询获得备货明细
        /// </summary>
        /// <returns></returns>
        private List<v_shipping_stockup_detail> GetShippingStockupDetail(QueryModel conditions)
        {
            // Keeps order lines whose order is new, part-allocated or allocated and whose stock-up
            // status is new, partly stocked up or stocked up. Fully stocked-up lines are included;
            // callers filter on PICKED_QTY themselves.
            var orderStatus = new List<int>
            {
                OrderStatus.New,
                OrderStatus.PartAllocated,
                OrderStatus.Allocated
            };
            var stockUpStatus = new List<int>
            {
                OrderStockupStatus.New,
                OrderStockupStatus.PartStockup,
                OrderStockupStatus.Stockup
            };
            var query = _repo.GetQueryableByQuery<v_shipping_stockup_detail>(
                p => orderStatus.Contains(p.ORDER_STATUS_SC) && stockUpStatus.Contains(p.STOCKUP_STATUS_SC));
            // The parameter hides the field of the same name. Callers pass the field, and null
            // skips the dynamic Where.
            if (conditions != null)
            {
                query = query.Where(conditions);
            }
            return query.ToList();
        }

        /// <summary>
        ///     获取任务备货任务明细
        /// </summary>
        /// <returns></returns>
        public List<StockUpDetailDto> GetStockTaskDetailList()
        {
            // Applies the stored conditions and returns one DTO per task, licence and sort number,
            // each carrying per-SKU totals.
            var stockUpList = GetShippingStockupDetail(conditions);
            if (stockUpList == null || !stockUpList.Any())
            {
                return new List<StockUpDetailDto>();
            }

            return GroupStockupDetail(stockUpList);
        }

        private List<StockUpDetailDto> GroupStockupDetail(List<v_shipping_stockup_detail> stockUpList)
        {
            // Groups are ordered by SSD_UDF4 as text, so sort number "10" comes before "2".
            var grp = stockUpList.GroupBy(p => new {p.SSD_UDF1, p.SSD_UDF3, p.SSD_UDF4}).OrderBy(o => o.Key.SSD_UDF4)
                .ToDictionary(k => k.Key, v => v.ToList());
            var retList = new List<StockUpDetailDto>();
            foreach (var item in grp)
            {
                var dto = new StockUpDetailDto();
                dto.SSD_UDF1 = item.Key.SSD_UDF1;
                dto.SSD_UDF3 = item.Key.SSD_UDF3;
                var tempVal = 0;
                // A non-numeric sort number becomes 0, because TryParse leaves its out value at 0
                // when parsing fails.
                dto.SSD_UDF4 = int.TryParse(item.Key.SSD_UDF4, out tempVal) ? int.Parse(item.Key.SSD_UDF4) : tempVal;
                // SKUs are merged per owner and SKU key, and the name is taken from the first row
                // of each group.
                dto.StockUpSkuList = item.Value.GroupBy(p => CommonMethod.GenerateUniqueKey(p.OWNER_ID, p.SKU_ID)).Select(s =>
                    new StockUpSkuDetailDto
                    {
                        OWNER_ID = s.First().OWNER_ID,
                        SKU_ID = s.First().SKU_ID,
                        SKU_NAME = s.First().SKU_NAME,
                        STOCKUP_SKU_TOTAL_QTY = s.Sum(m => m.STOCKUP_QTY),
                        PICKED_SKU_TOTAL_QTY = s.Sum(m => m.PICKED_QTY)
                    }).ToList();
                foreach (var skuItem in dto.StockUpSkuList)
                {
                    //未备货数量为负数时置为0
                    skuItem.UN_STOCKUP_SKU_TOTAL_QTY =
                        CommonMethod.GetDecReduce(skuItem.STOCKUP_SKU_TOTAL_QTY, skuItem.PICKED_SKU_TOTAL_QTY);
                    if (skuItem.UN_STOCKUP_SKU_TOTAL_QTY < 0)
                    {
                        skuItem.UN_STOCKUP_SKU_TOTAL_QTY = 0;
                    }
                }

                // If no SKU has anything picked, the status is 开放 (New). If every SKU has picked
                // at least its stock-up total, it is 备货完成. For example, totals of 5/5 and 3/0 give
                // 部分备货.
                if (dto.StockUpSkuList.All(p => p.PICKED_SKU_TOTAL_QTY == 0))
                {
                    dto.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                    dto.STOCKUP_STATUS = "开放";
                }
                else if (dto.StockUpSkuList.All(p => p.PICKED_SKU_TOTAL_QTY >= p.STOCKUP_SKU_TOTAL_QTY))
                {
                    dto.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                    dto.STOCKUP_STATUS = "备货完成";
                }
                else
                {
                    dto.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                    dto.STOCKUP_STATUS = "部分备货";
                }

                retList.Add(dto);
            }

            return retList;
        }

        /// <summary>
        ///     更新车牌号
        /// </summary>
        /// <param name="taskId">任务号</param>
        /// <param name="licenseNo">车牌号</param>
        public void UpdateLicenseNo(string taskId, string licenseNo)
        {
            // Named lock keyed by task number and set to the current warehouse. It keeps two
            // licence updates for the same task from running at the same time.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ZenbeLor_UpdateLicenseNo",
                taskId))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                // Every stock-up row of the task is loaded. It must exist, and only the first
                // row's licence is compared, so an unchanged value is rejected before any row is
                // touched.
                var detailList = _repo.GetByQuery<shipping_stockup_detail>(p => p.SSD_UDF1 == taskId);
                CheckStockUpDetailExists(detailList, $"任务号[{taskId}]");
                CheckLicenseNoEqual(detailList.First().SSD_UDF3, licenseNo);
                // Rows are changed in place without an Update call, and then the unit of work is
                // committed.
                foreach (var item in detailList)
                {
                    item.SSD_UDF3 = licenseNo;
                }

                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        ///     验证输入数量是否允许超发
        /// </summary>
        /// <param name="taskId">任务号</param>
        /// <param name="caseNo">箱号</param>
        /// <param name="skuId">物料号</param>
        /// <param name="sortNo">顺序号</param>
        /// <param name="qty">数量</param>
        /// <param name="invHasList">当前查询到可用库存</param>
        /// <returns>ALLOW允许 PROMPT提示是否超发 REJECT禁止</returns>
        public string CheckAllowOverStock(string taskId, string caseNo, string skuId, string sortNo, decimal qty,
            List<vinventory> invHasList = null)
        {
            //1、查询库存
            //1.1、根据箱号查询库存
            //1.2、根据物料查询库存
            var availableQty = 0.0M;
            // With a case number, an inventory list passed in is reused; otherwise the case's
            // available rows are read. The SKU is then taken from that inventory and replaces the
            // skuId argument for the stock-up lookup.
            var invList = new List<vinventory>();
            if (!string.IsNullOrEmpty(caseNo))
            {
                invList = invHasList != null && invHasList.Any() ? invHasList : GetInvList(caseNo, skuId, qty);
                CheckInvExists(invList);
                skuId = invList.FirstOrDefault()?.SKU_ID;
                availableQty = invList.Sum(p => p.AVAILABLE_QTY.Value);
            }
            else
            {
                // Without a case number, the given SKU's available inventory is used, and that SKU
                // is also used for the stock-up lookup.
                invList = invHasList != null && invHasList.Any() ? invHasList : GetInvList(caseNo, skuId, qty);
                CheckInvExists(invList);
                availableQty = invList.Sum(p => p.AVAILABLE_QTY.Value);
            }

            // A quantity above the summed available quantity is rejected outright, before any
            // stock-up line is checked.
            if (qty > availableQty)
            {
                throw new BusinessException(C.R($"输入数量[{qty}]大于库存可用数量[{availableQty}],请检查!"));
            }


            //2、1 查询备货明细(参数taskId sortNo skuId)
            var stockUpDetailList = _repo.GetByQuery<shipping_stockup_detail>(p => p.SSD_UDF1 == taskId && p.SSD_UDF4 == sortNo && p.SKU_ID == skuId).ToList();

            // Matches stock-up rows on task, sort number and SKU directly from the table, with no
            // order-status filter.
            if (stockUpDetailList == null || !stockUpDetailList.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的备货明细,请检查!"));
            }
            // Keeps only lines that are still open. For example, lines of 10/4 and 5/5 leave a
            // need of 6: a quantity of 6 returns ALLOW, while 7 falls through to the setting
            // check.
            stockUpDetailList = stockUpDetailList.Where(p => p.PICKED_QTY < p.STOCKUP_QTY).ToList();
            if (stockUpDetailList.Any())
            {
                var outQty = qty;
                var needNumber = stockUpDetailList.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY);
                if (outQty <= needNumber)
                {
                    return "ALLOW";
                }
            }

            //3、如果输入的数量小于或等于备货明细上对应的数量，就不消提示，可使用
            if (!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10024"))
            {
                 
                // Over-stock is refused when setting SYS-10024 is off. ExecStockup turns REJECT
                // into an exception.
                return "REJECT";
            }
            // Over-stock is allowed but flagged. ExecStockup then posts the quantity that exceeds
            // the open demand through OrderOverStock.
            _isOverStock = true;
            return "PROMPT";
        }


        private void CheckWholeCaseEnough(List<v_shipping_stockup_detail> stockUpDetailList, List<vinventory> invList)
        {
            var shipStockQty = stockUpDetailList.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY);
            var invQty = invList.Sum(p => p.AVAILABLE_QTY);
            if (shipStockQty < invQty)
            {
                throw new BusinessException(C.R($"未分配数量[{shipStockQty}]小于库存可用量[{invQty}]不能拆箱,请检查!"));
            }
        }

        private void CheckInvQty(List<vinventory> invList, decimal qty)
        {
            var needQty = qty;
            if (needQty > invList.Sum(p => p.AVAILABLE_QTY))
            {
                throw new BusinessException(
                    C.R($"数量[{qty}]大于库存可用量[{invList.Sum(p => p.AVAILABLE_QTY)}],请检查!"));
            }
        }

        /// <summary>
        ///     验证是否存在库存
        /// </summary>
        /// <param name="invList"></param>
        /// <summary>
        /// Available stock of the case when a case number is given, otherwise of the SKU; the
        /// quantity is split over it later (OrganizationInvDictory).
        /// </summary>
        private List<vinventory> GetInvList(string caseNo, string skuId, decimal qty)
        {
            // Rows with zero or null available quantity are excluded, so an empty result means
            // there is nothing to pick from.
            if (!string.IsNullOrEmpty(caseNo))
            {
                return _repo.GetByQuery<vinventory>(p => p.CASE_ID == caseNo && p.AVAILABLE_QTY > 0).ToList();
            }
            return _repo.GetByQuery<vinventory>(p => p.SKU_ID == skuId && p.AVAILABLE_QTY > 0).ToList();
        }

        private void CheckInvExists(List<vinventory> invList)
        {
            // Null and empty lists are both rejected with the same message.
            if (invList == null || !invList.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的库存"));
            }
        }

        private void CheckQty(decimal qty)
        {
            // Zero and negative quantities are both rejected. ExecStockup calls this first, right
            // after taking its lock.
            if (qty <= 0)
            {
                throw new BusinessException(C.R("数量不能小于等于0"));
            }
        }

        #region 执行备货

        /// <summary>
        /// Posts one inventory row's leftover quantity against a single stock-up line and its order
        /// line, even when this takes PICKED_QTY past STOCKUP_QTY.
        /// </summary>
        private void OrderOverStock(shipping_order_detail orderDetail, shipping_stockup_detail stockDetail,
            decimal invQty, vinventory invItem)
        {
            var completeQty = 0.0M;
            var needAllocPickDetails = new List<shipping_pick_detail>();
            // The shared processor is reset and pointed at the stock-up line's order and order
            // line before the single pick request is built.
            allocationProc.ResetDetailInfo();
            allocationProc.SetProcessData(stockDetail.SHIPPING_ORDER_ID, stockDetail.ORDER_LINE_ID.Value);
            var queryModels = new List<ShippingPickDetailQueryDTO>();
            var queryModel = OrganizationShippingPickDetail(invItem, orderDetail,
                WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingStockupDetailEditDTO>(stockDetail),
                invQty);
            queryModels.Add(queryModel);

            stockDetail.PICKED_BY = LoginUser.UserID;
            stockDetail.PICKED_DATE = DateTime.Now;
            // The picked quantity grows by the posted amount. For example, 10 picked plus an
            // over-stock of 3 becomes 13 against a stock-up quantity of 10.
            stockDetail.PICKED_QTY = CommonMethod.GetDecPlus(stockDetail.PICKED_QTY, invQty);
            AutoFillModelData(stockDetail);

            // IgnoreStatus is set before ManualExceute, and this is the only place in this class
            // that sets it.
            allocationProc.IgnoreStatus();
            allocationProc.ManualExceute(queryModels);
            // Allocated quantities of the produced pick details are summed, with null totals
            // counted as 0. UpdateOrderInfo then receives that amount.
            completeQty += allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0; //出库单级分配数量
            needAllocPickDetails.AddRange(allocationProc.PickDetails);

            //更新出库单行
            allocationProc.UpdateOrderInfo(completeQty);

            // Any SQL the processor assembled runs on the same context before the pick details are
            // added.
            if (!string.IsNullOrEmpty(allocationProc.ExecSqlStr))
            {
                _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProc.ExecSqlStr);
            }

            //添加拣货明细
            if (needAllocPickDetails.Any())
            {
                _unitofWork.DataContext.shipping_pick_detail.AddRange(needAllocPickDetails);
            }

            // Pick details and order info are committed first. UpdateOrderStatus and the operation
            // history follow, and a second commit saves them.
            _unitofWork.Commit(true);

            //更新出库单状态
            allocationProc.UpdateOrderStatus();

            //记录操作历史
            if (allocationProc.ShppingOperations != null && allocationProc.ShppingOperations.Any())
            {
                _unitofWork.DataContext.shipping_operation.AddRange(allocationProc.ShppingOperations);
            }

            _unitofWork.Commit(true);

            // The OMS message and the wave-status update come only after both commits.
            allocationProc.SendMessageToOMS();

            _outboundCommonMethod.UpdateWaveStatus(stockDetail.SHIPPING_ORDER_ID, null, null, _unity);
        }

        /// <summary>
        ///     出库单备货
        /// </summary>
        /// <param name="caseNo">箱号</param>
        /// <param name="detailList">出库单明细</param>
        /// <param name="orderGrps">按出库单分组的备货明细</param>
        /// <param name="invQty">备货数量</param>
        /// <param name="invItem">库存</param>
        /// <returns>剩余未备货数量</returns>
        private decimal OrderStock(string caseNo, List<shipping_order_detail> detailList,
            Dictionary<string, List<ShippingStockupDetailEditDTO>> orderGrps, decimal invQty, vinventory invItem)
        {
            //循环操作出库
            foreach (var orderGrp in orderGrps)
            {
                var completeQty = 0.0M;
                var needAllocPickDetails = new List<shipping_pick_detail>();

                //按照出库单的行号分组备货明细的不同,然后单笔备货明细表需要拆分
                foreach (var stockupDetailGrp in orderGrp.Value.GroupBy(p => p.ORDER_LINE_ID)
                    .ToDictionary(k => k.Key, v => v.ToList()))
                {
                    // Empty line groups are skipped without calling the processors.
                    if (!stockupDetailGrp.Value.Any())
                    {
                        continue;
                    }

                    // The order line is looked up in the preloaded order details by order id and
                    // line id.
                    var detail = detailList.FirstOrDefault(p =>
                        p.SHIPPING_ORDER_ID == orderGrp.Key && p.LINE_ID == stockupDetailGrp.Key);
                    //处理出库单备货
                    allocationProc.SetProcessData(orderGrp.Key, stockupDetailGrp.Key.GetValueOrDefault());
                    var stockList = new List<ShippingWaveStockupDTO>();
                    var queryModels = new List<ShippingPickDetailQueryDTO>();
                    foreach (var stockupItem in stockupDetailGrp.Value.ToList())
                    {
                        // Remaining need of the line. When the need equals the quantity left, the
                        // else branch takes it all and sets invQty to 0.
                        var stockQty = CommonMethod.GetDecReduce(stockupItem.STOCKUP_QTY, stockupItem.PICKED_QTY);
                        var currentStockQty = 0.0M;
                        if (invQty > stockQty)
                        {
                            currentStockQty = stockQty;
                            invQty = CommonMethod.GetDecReduce(invQty, stockQty);
                        }
                        else
                        {
                            currentStockQty = invQty;
                            invQty = 0;
                        }

                        var queryModel = OrganizationShippingPickDetail(invItem, detail, stockupItem, currentStockQty);
                        queryModels.Add(queryModel);
                        var stock = OrganizationShippingStockDetail(caseNo, stockupItem, currentStockQty);
                        stockList.Add(stock);

                        // These DTOs belong to the caller's dictionary. The raised PICKED_QTY
                        // therefore carries over when ExecStockup calls this again for the next
                        // inventory row, and the line's remaining need shrinks.
                        stockupItem.PICKED_QTY =
                            CommonMethod.GetDecPlus(stockupItem.PICKED_QTY, currentStockQty); //已拣货数量累加备货数量
                        if (stock.PICKED_QTY >= stockupItem.STOCKUP_QTY) //如果已拣货数量大于等于备货数量,则剩余明细以及后续明细无需再处理
                        {
                            stockupDetailGrp.Value.Remove(stockupItem);
                        }

                        if (invQty <= 0) //如果可操作数量为0,则不再继续操作
                        {
                            break;
                        }
                    }

                    // All pick requests of one order line run together. completeQty keeps adding
                    // up across the lines of the same order, and the stockup processor receives
                    // that running total.
                    allocationProc.ManualExceute(queryModels);
                    completeQty += allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0; //出库单级分配数量
                    needAllocPickDetails.AddRange(allocationProc.PickDetails);
                    // The stockup processor works on the order line that the allocation processor
                    // holds. Its inventory cache is cleared after each line.
                    stockupProc.SetProcessData(allocationProc.Detail, null, true, true, true, true, true, true);
                    stockupProc.SetStockup(stockList);
                    stockupProc.Exceute(completeQty);
                    stockupProc.ClearInventoryCache();
                    if (invQty <= 0)
                    {
                        break;
                    }
                }

                //更新出库单行
                allocationProc.UpdateOrderInfo(completeQty);

                // The same save sequence as in OrderOverStock runs once per order: SQL, pick
                // details, commit, status update and history, commit, OMS message, wave status.
                if (!string.IsNullOrEmpty(allocationProc.ExecSqlStr))
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProc.ExecSqlStr);
                }

                //添加拣货明细
                if (needAllocPickDetails.Any())
                {
                    _unitofWork.DataContext.shipping_pick_detail.AddRange(needAllocPickDetails);
                }

                _unitofWork.Commit(true);

                //更新出库单状态
                allocationProc.UpdateOrderStatus();

                //记录操作历史
                if (allocationProc.ShppingOperations != null && allocationProc.ShppingOperations.Any())
                {
                    _unitofWork.DataContext.shipping_operation.AddRange(allocationProc.ShppingOperations);
                }

                _unitofWork.Commit(true);

                allocationProc.SendMessageToOMS();

                _outboundCommonMethod.UpdateWaveStatus(orderGrp.Key, null, null, _unity);

                //如果当前可操作数量=0，则不再继续操作
                if (invQty <= 0)
                {
                    break;
                }
            }

            return invQty;
        }

        private static ShippingWaveStockupDTO OrganizationShippingStockDetail(string caseNo,
            ShippingStockupDetailEditDTO stockupItem, decimal stockQty)
        {
            // Builds the stock-up result row for one stock-up line. PICKED_QTY is the new running
            // total, for example 4 already picked plus 3 now gives 7.
            var stockModel = new ShippingWaveStockupDTO();
            stockModel.LINE_ID = stockupItem.LINE_ID ?? 0;
            stockModel.LOC = stockupItem.LOC;
            stockModel.LPN_ID = stockupItem.LPN_ID;
            // An order-level stock-up, given without a case number, is recorded with case "N/A".
            if (string.IsNullOrEmpty(caseNo))
            {
                stockModel.CASE_ID = "N/A";
            }
            else
            {
                stockModel.CASE_ID = caseNo;
            }

            stockModel.ORDER_LINE_ID = stockupItem.ORDER_LINE_ID ?? 0;
            stockModel.OWNER_ID = stockupItem.OWNER_ID;
            stockModel.SHIPPING_ORDER_ID = stockupItem.SHIPPING_ORDER_ID;
            stockModel.SKU_ID = stockupItem.SKU_ID;
            stockModel.PICKED_QTY = CommonMethod.GetDecPlus(stockupItem.PICKED_QTY, stockQty);
            return stockModel;
        }

        /// <summary>
        /// The order identity and pack come from the order line, while location, lot, LPN and case
        /// come from the inventory row. PICK_UDF1 keeps the stock-up line id as text, and PICK_UDF2
        /// and PICK_UDF4 keep task and sort number. CancelExecStockup uses these fields to find and
        /// reverse the pick.
        /// </summary>
        private static ShippingPickDetailQueryDTO OrganizationShippingPickDetail(vinventory invItem,
            shipping_order_detail detailModel, ShippingStockupDetailEditDTO stockupItem, decimal stockQty)
        {
            var queryModel = new ShippingPickDetailQueryDTO
            {
                WH_ID = stockupItem.WH_ID,
                SHIPPING_ORDER_ID = detailModel.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = detailModel.LINE_ID,
                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                OWNER_ID = detailModel.OWNER_ID,
                SKU_ID = detailModel.SKU_ID,
                SKU_NAME = detailModel.SKU_NAME,
                PACK_ID = detailModel.PACK_ID,
                PACK_QTY = detailModel.PACK_QTY.GetValueOrDefault(),
                UOM_ID = detailModel.UOM_ID,
                EA_UOM_ID = detailModel.EA_UOM_ID,
                ALLOCATED_QTY = stockQty,
                LOC = invItem.LOC,
                LOT = invItem.LOT,
                KEY_LOT = invItem.KEY_LOT,
                LPN_ID = invItem.LPN_ID,
                CASE_ID = invItem.CASE_ID,
                STOCKUP_LINE_ID = stockupItem.LINE_ID,
                PICK_UDF1 = stockupItem.LINE_ID.ToString(),
                PICK_UDF2 = stockupItem.SSD_UDF1,
                PICK_UDF3 = stockupItem.SSD_UDF3,
                PICK_UDF4 = stockupItem.SSD_UDF4,
                PICK_UDF5 = stockupItem.SSD_UDF5,
                PICK_UDF6 = stockupItem.SSD_UDF6
            };
            return queryModel;
        }

        /// <summary>
        ///     按箱号库位分组
        /// </summary>
        /// <param name="caseNo"></param>
        /// <param name="skuId"></param>
        /// <param name="pickQty"></param>
        /// <param name="invList"></param>
        /// <returns></returns>
        private Dictionary<vinventory, decimal> OrganizationInvDictory(string caseNo, string skuId, decimal pickQty,
            List<vinventory> invList)
        {
            // Without a case, the quantity is filled greedily in list order. For example, 7 over
            // rows with 5 and 4 available gives {row1:5, row2:2}. Quantity beyond the total is
            // dropped.
            var invDictory = new Dictionary<vinventory, decimal>();
            if (string.IsNullOrEmpty(caseNo))
            {
                foreach (var item in invList)
                {
                    if (pickQty > item.AVAILABLE_QTY)
                    {
                        invDictory.Add(item, item.AVAILABLE_QTY.Value);
                        pickQty = CommonMethod.GetDecReduce(pickQty, item.AVAILABLE_QTY);
                    }
                    else
                    {
                        invDictory.Add(item, pickQty);
                        pickQty = 0;
                    }

                    if (pickQty == 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                // With a case, every row of the case is taken at its full available quantity,
                // whatever quantity was requested. For example, asking for 2 from a case holding
                // 12 gives 12.
                invDictory = invList.ToDictionary(k => k, v => v.AVAILABLE_QTY.Value);
            }

            return invDictory;
        }

        #endregion

        #region 取消备货

        /// <summary>
        ///     取消备货
        /// </summary>
        /// <param name="taskId">任务号</param>
        /// <param name="caseNo">箱号</param>
        /// <param name="skuId">物料号</param>
        /// <param name="qty">数量</param>
        /// <param name="sortNo">顺序号</param>
        /// <returns></returns>
        public ExecStockupDto CancelExecStockup(string taskId, string caseNo, string skuId, decimal qty, string sortNo)
        {
            // The response echoes the request. FillResInfo later replaces SKU id and name with the
            // values from the first pick found.
            var resDto = new ExecStockupDto();
            resDto.SSD_UDF1 = taskId;
            resDto.SORT_NO = sortNo;
            resDto.CASE_NO = caseNo;
            resDto.SKU_ID = skuId;
            resDto.QTY = qty;
            // The lock name is the same as in ExecStockup, with a key of task|sort|case|sku, so
            // stock-up and cancel on the same key do not overlap.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ZenbeLor_ExecStockupLock",
                taskId + "|" + sortNo + "|" + caseNo + "|" + skuId,
                condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                var pickList = new List<shipping_pick_detail>();

                //箱号为空则为订单备货，默认为 N/A,所以通过该SKU-ID查询对应的分配明细
                if (string.IsNullOrEmpty(caseNo))
                {
                    // Without a case, exactly one pick is matched: same SKU, task and sort number,
                    // case "N/A", status 10, and an allocated quantity equal to qty. For example,
                    // cancelling 3 does not match a pick of 5.
                    var pickItem = _repo.Get<shipping_pick_detail>(p =>
                        p.SKU_ID == skuId && p.PICK_UDF2 == taskId && p.PICK_UDF4 == sortNo &&
                        p.ALLOCATED_QTY == qty && p.CASE_ID == "N/A" && p.ORDER_STATUS_SC == 10);
                    if (pickItem != null)
                    {
                        pickList.Add(pickItem);
                    }
                }
                else
                {
                    //箱拆备货，则根据箱号查询
                    pickList = _repo.GetByQuery<shipping_pick_detail>(p =>
                        p.CASE_ID == caseNo && p.ORDER_STATUS_SC == 10);
                }

                CheckShippingPickDetailExists(pickList); //验证分配明细存在
                FillResInfo(resDto, pickList.First().SKU_ID, pickList.First().SKU_NAME, pickList.First().PACK_ID);
                var allocationProc = _unity.Resolve<AllocationProcessor>();
                var stockProc = _unity.Resolve<StockupProcessor>();
                var orderIds = pickList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                // PICK_UDF1 holds the stock-up line id written at pick time. decimal.Parse throws
                // on a non-numeric value here, before the transaction is opened.
                var stockupLineIds = pickList.Select(p => decimal.Parse(p.PICK_UDF1)).Distinct().ToList();
                // Order ids and line ids are filtered separately, so the list can contain extra
                // pairs. The per-pick filter below matches both values together.
                var stockList=  _repo.GetByQuery<shipping_stockup_detail>(p =>
                orderIds.Contains(p.SHIPPING_ORDER_ID) && stockupLineIds.Contains(p.LINE_ID));
                var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    //按照出库单分组
                    foreach (var orderGrp in pickList.GroupBy(p => p.SHIPPING_ORDER_ID)
                                 .ToDictionary(k => k.Key, v => v.ToList()))
                    {
                        foreach (var pickItemGrp in orderGrp.Value.GroupBy(p => p.ORDER_LINE_ID)
                                     .ToDictionary(k => k.Key, v => v.ToList()))
                        {
                            // The processor is pointed at each order line before its picks are
                            // cancelled.
                            allocationProc.SetProcessData(orderGrp.Key, pickItemGrp.Key.Value, true, true, null);
                            var invDic = new Dictionary<shipping_stockup_detail, decimal>();
                            foreach (var pickItem in pickItemGrp.Value)
                            {
                                var lineId = 0.0M;
                                if (string.IsNullOrEmpty(pickItem.PICK_UDF1) ||
                                    !decimal.TryParse(pickItem.PICK_UDF1, out lineId))
                                {
                                    throw new BusinessException(C.R($"出库订单[{pickItem.SHIPPING_ORDER_ID}]拣货ID[{pickItem.PICK_ID}]记录备货明细行号有误[{pickItem.PICK_UDF1}],请检查!"));
                                }

                                var stockItemList =
                                    stockList.Where(p => p.SHIPPING_ORDER_ID == pickItem.SHIPPING_ORDER_ID && p.LINE_ID == lineId).ToList();
                                // A pick's allocated quantity is taken off its stock-up rows,
                                // capped at each row's picked quantity. For example, with 5
                                // allocated and 8 picked, 5 is removed. With 5 allocated and only
                                // 3 picked, 3 is removed and the 2 left over is not applied to
                                // that row.
                                var allocQty = pickItem.ALLOCATED_QTY.Value;
                                foreach (var stockItem in stockItemList)
                                {
                                    var subQty = 0.0M;
                                    if (allocQty > stockItem.PICKED_QTY)
                                    {
                                        allocQty = CommonMethod.GetDecReduce(allocQty, stockItem.PICKED_QTY);
                                        subQty = stockItem.PICKED_QTY.Value;
                                    }
                                    else
                                    {
                                        subQty = allocQty;
                                        allocQty = 0;
                                    }

                                    // Quantities for the same stock-up row are added across picks,
                                    // so each row is adjusted once with the total.
                                    if (!invDic.ContainsKey(stockItem))
                                    {
                                        invDic.Add(stockItem, subQty);
                                    }
                                    else
                                    {
                                        invDic[stockItem] = invDic[stockItem] + subQty;
                                    }

                                    if (allocQty == 0)
                                    {
                                        break;
                                    }
                                }
                            }

                            // The stock-up rows are adjusted first, then the allocation processor
                            // cancels the picks of this order line.
                            CancelStock(invDic);
                            allocationProc.Cancel(pickItemGrp.Value);
                        }
                    }

                    // Everything is committed only after all orders have been processed; any
                    // exception rolls the whole cancel back.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // The serialized exception is logged at info level, then pending changes are
                    // discarded, the transaction is rolled back and the exception is rethrown.
                    LogEx.LogInfo(C.R($"任务号[{taskId}]顺序号[{sortNo}]箱号[{caseNo}]货品[{skuId}]取消备货异常:{ex.JsonSerializer()}"));
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }

                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }

            return resDto;
        }

        /// <summary>
        ///     取消备货
        /// </summary>
        /// <param name="stockUpDic"></param>
        private void CancelStock(Dictionary<shipping_stockup_detail, decimal> stockUpDic)
        {
            //重置数量及备货状态
            foreach (var item in stockUpDic)
            {
                // Status is recomputed from the reduced quantity. For example, with 10 stocked up
                // and 10 picked, cancelling 4 leaves 6, which gives PartStockup. A null PICKED_QTY
                // stays null, fails both comparisons and ends as New.
                item.Key.PICKED_QTY = item.Key.PICKED_QTY - item.Value;
                if (item.Key.PICKED_QTY >= item.Key.STOCKUP_QTY)
                {
                    item.Key.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
                else if (item.Key.PICKED_QTY > 0)
                {
                    item.Key.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                }
                else
                {
                    item.Key.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                }
                _repo.Update(item.Key);
            }
        }

        /// <summary>
        ///     验证分配明细是否存在
        /// </summary>
        /// <returns></returns>
        private void CheckShippingPickDetailExists(Dictionary<shipping_pick_detail, decimal> pickDic)
        {
            // Overload for callers that hold pick details with quantities; the message is the same
            // as the list overload below.
            if (pickDic == null || !pickDic.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的分配明细,请检查!"));
            }
        }

        private void CheckShippingPickDetailExists(List<shipping_pick_detail> pickList)
        {
            // Null and empty lists are rejected alike. CancelExecStockup relies on this before it
            // reads the first element.
            if (pickList == null || !pickList.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的分配明细,请检查!"));
            }
        }

        #endregion

        /// <summary>
        /// 检查车牌号是否相同（TASK_ID）
        /// </summary>
        /// <param name="oldLicenseNo"></param>
        /// <param name="newLicenseNo"></param>
        private void CheckLicenseNoEqual(string oldLicenseNo, string newLicenseNo)
        {
            // Two nulls count as equal and are rejected as well.
            if (oldLicenseNo == newLicenseNo)
            {
                throw new BusinessException(C.R("车牌号未发生改变无需修改"));
            }
        }

        /// <summary>
        /// 检查备货明细是否为空（TASK_ID）
        /// </summary>
        /// <param name="stockUpDetailList"></param>
        /// <param name="tips">提示</param>
        private void CheckStockUpDetailExists(List<shipping_stockup_detail> stockUpDetailList, string tips = "")
        {
            // The caller's hint is appended to the message, for example the task number from
            // UpdateLicenseNo.
            if (stockUpDetailList == null || !stockUpDetailList.Any())
            {
                throw new BusinessException(C.R($"未查询到符合条件的备货明细,请检查![Tips:{tips}]"));
            }
        }

        private void CheckStockUpDetailExists(List<v_shipping_stockup_detail> stockUpDetailList)
        {
            // Overload for the view rows read by ExecStockup; it takes no hint text.
            if (stockUpDetailList == null || !stockUpDetailList.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的备货明细,请检查!"));
            }
        }

        /// <summary>
        /// 获取下一任务详情
        /// </summary>
        /// <param name="taskId">任务号</param>
        /// <param name="currentSortNo">当前顺序号</param>
        /// <returns></returns>
        public List<StockUpDetailDto> NextStockTaskDetailList(string taskId, string currentSortNo)
        {
            // Overwrites the shared conditions with a filter on this task, and later list calls on
            // the instance keep that filter.
            conditions = new QueryModel();
            conditions.Items = new List<ConditionItem>() { new ConditionItem() { Field = "SSD_UDF1", Method = QueryMethod.Equal, Value = taskId } };
            var stockUpList = GetShippingStockupDetail(conditions);
            if (stockUpList == null || !stockUpList.Any())
            {
                return new List<StockUpDetailDto>();
            }
            // Sort numbers are ordered numerically here, and int.Parse throws on a non-numeric
            // one. GroupStockupDetail instead turns such a value into 0.
            var sortNoList = stockUpList.Select(p => p.SSD_UDF4).Distinct().OrderBy(o => int.Parse(o)).ToList();
            // The search wraps around. For [1, 2, 5] with current 5 the next is 1. A current value
            // that is not in the list has index -1, so the first entry is returned.
            var nextSortNo = CalcNextSortNo(sortNoList, currentSortNo, stockUpList);
            // Only rows with the chosen sort number are grouped, so the result describes one stop
            // of the task.
            var nextTaskList = stockUpList.Where(p => p.SSD_UDF4 == nextSortNo).ToList();  //找到当前订单下的任务明细
            return GroupStockupDetail(nextTaskList);
        }

        /// <summary>
        /// 计算下一顺序号
        /// </summary>
        /// <param name="idList">当前操作人量的顺序号</param>
        /// <param name="currentId">当前下一货位ID</param>
        /// <param name="direction">方向</param>
        /// <param name="shippingStockUpList"></param>
        /// <returns></returns>
        public string CalcNextSortNo(List<string> idList, string currentId,
            List<v_shipping_stockup_detail> shippingStockUpList, LocDirection direction = LocDirection.Positive)
        {
            // An empty list or an empty current id is rejected before any stepping starts.
            if (idList == null || !idList.Any() || string.IsNullOrEmpty(currentId))
            {
                throw new BusinessException(C.R("顺序参数有误"));
            }
            // Stepping stops at the first non-empty id or when it comes back to the starting
            // index. For example, ["1", "", "3"] with current "1" skips the empty entry and
            // returns "3".
            var originalIndex = idList.IndexOf(currentId);
            var nextId = string.Empty;
            while (true)
            {
                var currIndex = idList.IndexOf(currentId); // 返回当前操作人的量的ID
                switch (direction)
                {
                    case LocDirection.Positive:
                        if (idList.Count - 1 == currIndex)
                        {
                            currIndex = 0;
                        }
                        else
                        {
                            currIndex++;
                        }
                        break;

                    // The reversed direction wraps from index 0 to the last entry.
                    case LocDirection.Reversed:
                        //如果当前下标已经是0则取集合最大值，反之
                        if (currIndex == 0)
                        {
                            currIndex = idList.Count - 1;
                        }
                        else
                        {
                            currIndex--;
                        }
                        break;
                }

                nextId = idList[currIndex]; //对应货位ID

                // If every entry is empty and the start index is reached again, the empty id is
                // returned.
                if ((!string.IsNullOrEmpty(nextId)) || currIndex == originalIndex) break;
                currentId = idList[currIndex];
            }
            return nextId;
        }

        /// <summary>
        /// 执行备货
        /// </summary>
        /// <param name="taskId">任务号</param>
        /// <param name="caseNo">箱号</param>
        /// <param name="skuId">物料号</param>
        /// <param name="qty">数量</param>
        /// <param name="sortNo">顺序号</param>
        /// <returns></returns>
        public ExecStockupDto ExecStockup(string taskId, string caseNo, string skuId, decimal qty, string sortNo)
        {
            var resDto = new ExecStockupDto();
            resDto.SSD_UDF1 = taskId;
            resDto.SORT_NO = sortNo;
            resDto.CASE_NO = caseNo;
            resDto.SKU_ID = skuId;
            resDto.QTY = qty;
            // Uses the same lock as CancelExecStockup, keyed by task, sort number, case and SKU.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ZenbeLor_ExecStockupLock",
                taskId + "|" + sortNo + "|" + caseNo + "|" + skuId,
                condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                // The quantity is validated only after the lock has been taken.
                CheckQty(qty);

                var needPickQty = qty;
                //1、查询库存
                var invList = GetInvList(caseNo, skuId, qty);
                CheckInvExists(invList);

                // Splits the typed quantity into a per-inventory-row quantity; with a case number,
                // each row's full available quantity is used.
                var invDictory = OrganizationInvDictory(caseNo, skuId, needPickQty, invList);

                //2、1 查询备货明细(参数taskId sortNo)
                conditions = new QueryModel();
                // The shared conditions are rebuilt for this task and sort number, with the SKU
                // added below.
                conditions.Items = new List<ConditionItem>()
                {
                    new ConditionItem("SSD_UDF1", QueryMethod.Equal, taskId),
                    new ConditionItem("SSD_UDF4", QueryMethod.Equal, sortNo)
                };
                if (!string.IsNullOrEmpty(caseNo))
                {
                    // With a case number, the quantity becomes the case's whole available total,
                    // and the SKU comes from the case's inventory. For example, typing 2 for a
                    // case holding 12 stocks up 12.
                    qty = invDictory.Values.Sum(p => p);
                    conditions.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, invList.First().SKU_ID));
                }
                else
                {
                    conditions.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, skuId));
                }
                // PROMPT is handled like ALLOW at this point, apart from the _isOverStock flag it
                // sets. The inventory already read is passed in so it is not queried again.
                if (CheckAllowOverStock(taskId, caseNo, skuId, sortNo, qty, invList) == "REJECT")  //是否允许备货
                {
                    throw new BusinessException(C.R($"输入数量[{qty}]大于备货需求数量且不允许超发,请检查!"));
                }
                FillResInfo(resDto, invList.First().SKU_ID, invList.First().SKU_NAME, invList.First().PACK_ID);

                var stockUpDetailList = GetShippingStockupDetail(conditions);
                // Only lines that are still open can receive quantity in OrderStock.
                var stockUpDetailActualList =
                    stockUpDetailList?
                        .Where(p => p.PICKED_QTY < p.STOCKUP_QTY).ToList(); //有效备货即已经拣货数量小于备货数量 
                // When over-stock is flagged, any stock-up line of the task, sort number and SKU
                // is enough, even a fully picked one. Otherwise at least one open line is
                // required.
                if (_isOverStock)
                {
                    CheckStockUpDetailExists(stockUpDetailList);
                }
                else
                {
                    CheckStockUpDetailExists(stockUpDetailActualList);
                }

                // When over-stock is flagged and no line is open, these id lists are empty. No
                // stock-up groups are then built, and all of the quantity goes to over-stock.
                var orderIds = stockUpDetailActualList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                var orderLineIds = stockUpDetailActualList.Select(p => p.ORDER_LINE_ID.Value).Distinct().ToList();
                var stockupLineIds = stockUpDetailActualList.Select(p => p.LINE_ID.Value).Distinct().ToList();
                //出库单明细 
                var detailList =
                    _repo.GetByQuery<shipping_order_detail>(p =>
                        orderIds.Contains(p.SHIPPING_ORDER_ID) && orderLineIds.Contains(p.LINE_ID));
                //备货明细
                var stockUpList =
                    _repo.GetByQuery<shipping_stockup_detail>(p =>
                        orderIds.Contains(p.SHIPPING_ORDER_ID) && stockupLineIds.Contains(p.LINE_ID));
                // Mapped to DTOs and grouped by order. OrderStock changes these DTOs, so the
                // quantity taken by one inventory row is seen by the next.
                var stockUpGrps = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailEditDTO>>(stockUpList)
                    .GroupBy(p => p.SHIPPING_ORDER_ID)
                    .ToDictionary(k => k.Key, v => v.ToList());
                var invQtyGrps = new Dictionary<vinventory, decimal>();

                // OrderStock and OrderOverStock commit the unit of work several times. They run on
                // the DataContext that opened this transaction, so their writes become final only
                // at tran.Commit, or are undone by the rollback.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        if (stockUpGrps != null && stockUpGrps.Any())
                        {
                            foreach (var invItem in invDictory)
                            {
                                //备货数量不足的时候会出现
                                //备货数量=pick 数量
                                var currentQty = invItem.Value;
                                // Whatever part of this row's quantity was not placed against open
                                // demand is kept. For example, 8 on the row against an open need
                                // of 5 leaves 3.
                                currentQty = OrderStock(caseNo, detailList, stockUpGrps, currentQty, invItem.Key);
                                if (currentQty > 0)
                                {
                                    invQtyGrps.Add(invItem.Key, currentQty);
                                }
                            }
                        }
                        else
                        {
                            invQtyGrps = invDictory;
                        }

                        // Leftover quantity is posted only when over-stock was flagged; otherwise
                        // it is not posted anywhere.
                        if (_isOverStock && invQtyGrps.Any())
                        {
                            #region 超发

                            // All leftover quantity goes to the line of the lowest order id in the
                            // full list, which includes fully picked lines, and to that line's
                            // order line.
                            var firstStockViewDetail = stockUpDetailList.OrderBy(p => p.SHIPPING_ORDER_ID).First();

                            var firstStockDetail = _repo.GetByID<shipping_stockup_detail>(
                                firstStockViewDetail.SHIPPING_ORDER_ID, firstStockViewDetail.LINE_ID);

                            var firstOrderDetail = _repo.GetByID<shipping_order_detail>(
                                firstStockViewDetail.SHIPPING_ORDER_ID, firstStockViewDetail.ORDER_LINE_ID);
                            
                            foreach (var invItem in invQtyGrps)
                            {
                                OrderOverStock(firstOrderDetail, firstStockDetail, invItem.Value, invItem.Key);
                            }
                            #endregion    
                        }

                        // Commits after all inventory rows are processed. Any exception rolls back
                        // everything done inside this method, and the lock is released when the
                        // using block ends.
                        _unitofWork.Commit(true);
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The serialized exception is logged at info level, then pending changes
                        // are discarded, the transaction is rolled back and the exception is
                        // rethrown.
                        LogEx.LogInfo(C.R($"任务号[{taskId}]顺序号[{sortNo}]箱号[{caseNo}]货品[{skuId}]备货异常:{ex.JsonSerializer()}"));
                        try
                        {
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        throw;
                    }
                }
            }

            return resDto;
        }

        private void FillResInfo(ExecStockupDto resDto, string skuId, string skuName, string packId)
        {
            // Only the SKU id and name in the response are replaced.
            resDto.SKU_ID = skuId;
            resDto.SKU_NAME = skuName;
        }

        #region 更改明细备注信息

        /// <summary>
        /// 按质检明细拆分入库明细
        /// </summary>
        /// <param name="qcID">质检单ID</param>
        /// <param name="lineid">行号</param>
        /// <param name="kjbl">扣减比例</param>
        /// <returns></returns>
        public string SplitReceiptByQCDetailHistory(string qcID, decimal lineid,string kjbl)
        {
            // Every exception is caught and returned as text, with the inner exception in 【】. An
            // empty string means success.
            try
            {
                var qcdetailCrudRepository = _unity.Resolve<CrudRepository<qc_detail>>();
                // The QC line is found by id and line number, and its receipt id and receipt line
                // locate the receipt detail to split.
                var detailModel = qcdetailCrudRepository.GetByID(qcID, lineid);
                var rowInfo = _repo.Get<v_receipt_detail_list>(d =>
                    d.RECEIPT_ID == detailModel.RECEIPT_ID &&
                    d.LINE_ID == detailModel.RECEIPT_LINE_ID);
                var editDto = WmsAutoMapper.Mapper.Map<v_receipt_detail_list, ReceiptDetailEditDTO>(rowInfo);
                // The ratio is compared as text. "0" is rejected and "100" marks the whole line
                // FREE. Other spellings such as "100.0" take the split path, and a non-numeric
                // value fails in Convert.ToDecimal and comes back as the error text.
                if (kjbl == "0")
                {
                    return "扣减比例不能等于0";
                }
                if (kjbl == "100")
                {
                    var lotModel = _repo.Get<receipt_detail_lot>(d =>
                        d.RECEIPT_ID == detailModel.RECEIPT_ID &&
                        d.LINE_ID == detailModel.RECEIPT_LINE_ID);
                    var udfModel = _repo.Get<receipt_detail_udf>(d =>
                        d.RECEIPT_ID == detailModel.RECEIPT_ID &&
                        d.LINE_ID == detailModel.RECEIPT_LINE_ID);
                    // With a 100 ratio, the lot row's SKU_PROPERTY is set to FREE on the existing
                    // line and no new line is created.
                    lotModel.SKU_PROPERTY = "FREE";
                    if (udfModel != null)
                    {
                        _repo.Update(udfModel);
                    }
                    _repo.Update(lotModel);
                    _unitofWork.Commit(true);
                    return "";
                }
                else
                {
                    // The quantity is ratio/100 times QC_QTY, rounded up. For example, "15" with a
                    // QC quantity of 7 gives 1.05, which becomes 2.
                    decimal qty = Convert.ToDecimal(kjbl)/100*detailModel.QC_QTY.Value;
                    qty = Math.Ceiling(qty);
                    // The copy of the original row gets LINE_ID 0, the computed quantity as
                    // expected and original quantity, property FREE and the ratio in RD_UDF3. It
                    // is then passed to Save under RECEIPTDETAIL.
                    editDto.LINE_ID = 0;
                    editDto.EXPECTED_QTY = qty;
                    editDto.ORIGINAL_QTY = qty;
                    editDto.SKU_PROPERTY = "FREE";
                    editDto.RD_UDF3 = kjbl;
                    BaseInfoService bs = _unity.Resolve<BaseInfoService>();
                    var type = new List<Object>();
                    type.Add(editDto);
                    bs.Save("RECEIPTDETAIL", type);
                    var rectRow = _repo.Get<receipt_detail>(d =>
                        d.RECEIPT_ID == detailModel.RECEIPT_ID &&
                        d.LINE_ID == detailModel.RECEIPT_LINE_ID);
                    // The original line's expected quantity drops by the same amount, for example
                    // from 20 to 18 when 2 is split off.
                    rectRow.EXPECTED_QTY = rectRow.EXPECTED_QTY - qty;
                    _repo.Update(rectRow);
                    _unitofWork.Commit(true);
                    return "";
                }
            }
            catch (Exception e)
            {
                return e.Message + string.Format("【{0}】", e.InnerException);
            }
        }
        #endregion
    }
}
