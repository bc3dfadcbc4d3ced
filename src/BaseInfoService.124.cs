/*
 * Two independent jobs share this partial class. The first reads one page of outbound transfers
 * and writes one inventory_history row per detail line for each day of the transfer's date range.
 * It then sets a flag on each processed transfer so later calls skip it, and calls uow.Commit once
 * at the end. The second copies New receipts into ReceiptEditDTO objects with fresh receipt ids
 * and zeroed progress quantities. It saves them through an InboundInfoService resolved from the
 * context for the given warehouse configuration, and gathers every rejection or save message into
 * one SyncResult.
 */
using Quantum.Framework;
using Quantum.FrameWork.ILog;
using Quantum.FrameWork.WebClientProxy;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.KPI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.DependencyFactory;
using SCM.Contract.Common.IService.Upload;
using SCM.Contract.WebWork.IService.IService;
using SCM.Contract.WebWork.IService.ITransEntity;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DataAccess.Common;
using SCM.WMS7.DataAccess.Edit;
using SCM.WMS7.DataAccess.LOV;
using SCM.WMS7.DataAccess.Query;
using SCM.WMS7.DataAccess.Stats;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.BillContract;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Pt;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Inbound;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
      


        /// <summary>
        /// Builds daily inventory rows from at most processCount transfers per call. Flagged
        /// transfers drop out of the filter, so repeated calls work through the backlog.
        /// </summary>
        public void CreateInventoryHistoryByArgs(IWmsWorkContext unity, string transactionId, List<string> transferTypeList, string chargeObjectID, int processCount = 1000)
        {
            // The log transaction id is changed only when a non-empty one is supplied.
            if (!string.IsNullOrEmpty(transactionId))
            {
                LogEx.SetTransactionId(transactionId);
            }
            // The login user is read once here and stamped as UPDATED_BY on every transfer flagged
            // below.
            var User = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var query = unity.Resolve<CrudRepositoryBase>();
            // Only page 1 is fetched, ordered by CREATED_DATE, so each call handles at most
            // processCount transfers.
            SearchParameters sp = new SearchParameters()
            {
                PageInfo = new PageInfo()
                {
                    CurrentPage = 1,
                    PageSize = processCount,
                    SortField = "CREATED_DATE",
                }
            };
            List<ConditionItem> itemlist = sp.QueryModel.Items;
            itemlist.Add(new ConditionItem() { Field = "OTRANSFER_STATUS_SC", Method = QueryMethod.In, Value = new[] { InvOtransferStatus.Confirmed, InvOtransferStatus.Closed } });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "OTRANSFER_CONFIRM_BY", Method = QueryMethod.NotEqual, Value =null });
            // The two conditions sharing OrGroup "UDF10" are combined with OR. A transfer matches
            // when its flag is something other than "Y" or is null, so a null flag is caught by
            // the Equal condition.
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "OTR_UDF10", Method = QueryMethod.NotEqual, Value = "Y", OrGroup = "UDF10" });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "OTR_UDF10", Method = QueryMethod.Equal, Value = null, OrGroup = "UDF10" });
            // OTR_UDF1 and OTR_UDF2 hold the start and end of the range as text; they are parsed
            // in the loop below.
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "OTR_UDF1", Method = QueryMethod.NotEqual, Value = null });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "OTR_UDF2", Method = QueryMethod.NotEqual, Value = null });

            if (transferTypeList != null && transferTypeList.Any())
            {
             
                sp.QueryModel.Items.Add(new ConditionItem() { Field = "OTRANSFER_TYPE_SC", Method = QueryMethod.In, Value = transferTypeList.ToArray() });
            }

            if (!string.IsNullOrEmpty(chargeObjectID))
            {
                // The ids are split on commas without trimming, so "A, B" yields " B" with a
                // leading space.
                var _arr = chargeObjectID.Split(',');
                sp.QueryModel.Items.Add(new ConditionItem() { Field = "CHARGE_OBJECT_ID", Method = QueryMethod.In, Value = _arr });
            }

            //查询 出库单
            var otransferlist = query.GetByPage<inv_otransfer>(sp).ToList();
            LogEx.LogInfo(string.Format(C.R("WebApiService_000420"), otransferlist.Count));
            // With nothing to process, the method returns before any commit.
            if (otransferlist.Count == 0)
            {
                return;
            }
            var ids = otransferlist.Select(x => x.OTRANSFER_ID).ToList();
            // All detail lines for the page are loaded in one query and filtered per transfer in
            // memory.
            var oTransFerDetailAllList = query.GetByQuery<inv_otransfer_detail>(x => ids.Contains(x.OTRANSFER_ID),true);
            var skuIds = oTransFerDetailAllList.Select(x => x.SKU_ID).Distinct().RemoveNull();
            var skuAllList = query.GetByQuery<sku>(x => skuIds.Contains(x.SKU_ID),true);
            //生成出库时间区间的 每日库存数据
            foreach (var item in otransferlist)
            {
                // canGen becomes true only when both fields parse as dates and the start day is
                // strictly before the end day.
                bool canGen = false;
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;
                //处理新增库存数据
                if (DateTime.TryParse(item.OTR_UDF1, out startDate) && DateTime.TryParse(item.OTR_UDF2, out endDate))
                {
                    if (startDate.Date < endDate.Date)
                    {
                        canGen = true;
                    }
                }

                // Skipped transfers keep their flag unset, so they match the query again on the
                // next call.
                if (!canGen)
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiService_000421"), item.OTRANSFER_ID));
                    continue;
                }

                // This picks out the detail lines of the current transfer from the preloaded list.
                var otransferDetailList = oTransFerDetailAllList.FindAll(x=>x.OTRANSFER_ID== item.OTRANSFER_ID);

                
               
                //库存天数
                for (DateTime i = startDate.AddDays(1).Date; i <= endDate.Date; i = i.AddDays(1))
                {
                    //新增
                    InventoryHistoryQueryDTO invResult = new InventoryHistoryQueryDTO()
                    {
                        
                        INV_DAY = i.ToString("yyyy-MM-dd"),
                        OWNER_ID = item.CHARGE_OBJECT_ID,
                        RECEIPT_DATE = item.OTRANSFER_DATE,
                        STORAGE_GEN_MODE = "DailyInv",
                        IS_BILLING = "N"
                    };
                    // For a start on day D and an end on day D+3, the loop covers D+1, D+2 and
                    // D+3, giving three rows per detail line. A transfer with two lines therefore
                    // yields six rows.
                    foreach (var detailItem in otransferDetailList)
                    {
                        invResult.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(invResult.OWNER_ID, unity);
                        invResult.SKU_ID = detailItem.SKU_ID;
                        invResult.SKU_NAME = detailItem.SKU_NAME;
                        invResult.SKU_PROPERTY = detailItem.SKU_PROPERTY;
                        invResult.PACK_ID = detailItem.PACK_ID;
                        // A null OTRANSFER_QTY is stored as 0.
                        invResult.INV_QTY = detailItem.OTRANSFER_QTY.GetValueOrDefault();

                        invResult.LPN_QTY = 0;
                        invResult.CASE_QTY = 0;
                        // The same invResult is reused for every line, but every line-specific
                        // field is overwritten before each mapping. Each mapping produces a
                        // separate inventory_history that is null-converted, audit-filled and
                        // inserted.
                        inventory_history model = WmsAutoMapper.Mapper.Map<InventoryHistoryQueryDTO, inventory_history>(invResult);
                        CommonMethod.ConvertNULL<inventory_history>(model, true);
                        this.AutoFillModelData<inventory_history>(model);
                        query.Insert<inventory_history>(model);
                    }
                }

                // Setting OTR_UDF10 to "Y" is what excludes this transfer from the query on later
                // calls.
                item.OTR_UDF10 = "Y";
                item.UPDATED_BY = User.UserID;
                item.UPDATED_DATE = DateTime.Now;
            }

            // Inserts and flag changes are followed by this single commit; an exception earlier in
            // the method skips it.
            uow.Commit(true);
        }

        /// <summary>
        /// Copies receipts into another warehouse's context as new receipts. The returned ERROR_MSG
        /// concatenates all problems, each ending with ";".
        /// </summary>
        public SyncResult SaveReceiptToExternalWareHouse(List<string> receiptIds, IWmsWorkContext unity, WHConfigQueryDTO wh)
        {
            // result accumulates error text; an empty result at the end means success.
            string result = string.Empty;
            List<object> models = new List<object>();

            var receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            var ownerCrud = unity.Resolve<CrudRepository<owner>>();
            var receiptUdfCrud = unity.Resolve<CrudRepository<receipt_udf>>();
            var receiptDetailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptDetailLotCrud = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var receiptDetailUdfCrud = unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var inbpundCmm = unity.Resolve<InboundCommonMethod>();

            //查询数据
            IWmsWorkContext Uc = UnityTool.GetUnityContainer(ref wh);
            // Reads go through the repositories resolved from unity. Uc, obtained from wh, is used
            // only for the final save.
            var receiptList = receiptCrud.GetByQuery(x => receiptIds.Contains(x.RECEIPT_ID), true);

            // Receipts not in New status are reported and dropped. If B is not New among A and B,
            // result starts with "B" plus the resource text, and only A continues.
            if (receiptList.Any(x => x.RECEIPT_STATUS_SC != ReceiptStatus.New))
            {
                var nonNewReceiptIds = receiptList.FindAll(x => x.RECEIPT_STATUS_SC != ReceiptStatus.New).Select(x => x.RECEIPT_ID);
                result += string.Join(",", nonNewReceiptIds) + C.R(",BillingService_000006;");
                receiptList.RemoveAll(x => nonNewReceiptIds.Contains(x.RECEIPT_ID));
            }

            // When no receipt remains, the message is either the collected rejection text or, if
            // none was found at all, a message listing the requested ids.
            if (receiptList.Count == 0)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.IsNullOrEmpty(result) ? C.R("WebApiService_000422") + "[" + string.Join(",", receiptIds) + "]" : result
                };
            }

            // Maps each source receipt id to its new id so save results can be reported against
            // the source id.
            Dictionary<string, string> receiptIdRelMap = new Dictionary<string, string>();
            foreach (var receiptmodel in receiptList)
            {
                ReceiptEditDTO dto = new ReceiptEditDTO();
                // Several mappings fill the same dto in turn: the header, then transport, trade
                // partner and udf data.
                WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(receiptmodel, dto);

                WmsAutoMapper.Mapper.Map<receipt_transport, ReceiptEditDTO>(receiptmodel.receipt_transport, dto);
                WmsAutoMapper.Mapper.Map<receipt_trade_partner, ReceiptEditDTO>(receiptmodel.receipt_trade_partner, dto);

                var receiptUdfModel = receiptUdfCrud.GetByID(receiptmodel.RECEIPT_ID);
                WmsAutoMapper.Mapper.Map<receipt_udf, ReceiptEditDTO>(receiptUdfModel, dto);

                //货主关系人员信息
                var ownerModel = ownerCrud.GetByID(receiptmodel.OWNER_ID);

                List<ReceiptDetailEditDTO> detailDTOList = new List<ReceiptDetailEditDTO>();
                //查询明细
                var receiptDetailModels = receiptDetailCrud.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID, true);
                ReceiptDetailEditDTO detailDTO = null;
                foreach (var item in receiptDetailModels)
                {
                    detailDTO = new ReceiptDetailEditDTO();
                    //明细
                    WmsAutoMapper.Mapper.Map<receipt_detail, ReceiptDetailEditDTO>(item, detailDTO);

                    // Lot and udf rows are looked up by receipt id plus line id.
                    var recDetailLotModel = receiptDetailLotCrud.GetByID(receiptmodel.RECEIPT_ID, item.LINE_ID);
                    WmsAutoMapper.Mapper.Map<receipt_detail_lot, ReceiptDetailEditDTO>(recDetailLotModel, detailDTO);


                    var recDetailUdfModel = receiptDetailUdfCrud.GetByID(receiptmodel.RECEIPT_ID, item.LINE_ID);
                    WmsAutoMapper.Mapper.Map<receipt_detail_udf, ReceiptDetailEditDTO>(recDetailUdfModel, detailDTO);
                    //清空上架数据

                    detailDTO.PALLETIZED_QTY = 0;
                    // Progress fields are reset so the copy starts as an unreceived line.
                    detailDTO.RECEIVED_QTY = 0;
                    detailDTO.REJECTED_QTY = 0;
                    detailDTO.PREQC_QTY = 0;
                    detailDTO.LPN_ID = string.Empty;
                    detailDTO.CASE_ID = string.Empty;
                    detailDTO.RECEIPT_DATE = null;

                    detailDTO.DISTRIBUTE_STATUS_SC = ProcessStatus.New;

                    // The expected quantity is divided by the pack quantity, e.g. 240 with
                    // PACK_QTY 12 becomes 20.
                    detailDTO.EXPECTED_QTY = detailDTO.EXPECTED_QTY / detailDTO.PACK_QTY.GetDecValue();

                    detailDTOList.Add(detailDTO);
                }

                dto.ReceiptDetailList = detailDTOList;
                //单号处理
                var asnId = (ownerModel?.ASN_ALPHA_PREFIX ?? "") + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", wh);
                receiptIdRelMap.Add(receiptmodel.RECEIPT_ID, asnId);
                dto.RECEIPT_ID = asnId;
                // Header totals and statuses are reset so the copy starts as a fresh receipt.
                dto.RECEIPT_STATUS_SC = CommonStatus.New.ToString();
                dto.TOTAL_AMOUNT = 0M;
                dto.TOTAL_EXPECTED_QTY = 0M;
                dto.TOTAL_GROSS_WGT = 0M;
                dto.TOTAL_NET_WGT = 0M;
                dto.TOTAL_PUTAWAY_QTY = 0M;
                dto.TOTAL_RECEIVED_QTY = 0M;
                dto.TOTAL_REJECTED_QTY = 0M;
                dto.TOTAL_VOLUME = 0M;
                dto.PT_STATUS_SC = CommonStatus.New.ToString();
                dto.IS_APPOINTMENT = "N";

                models.Add(dto);
            }

           var resultList =  Uc.Resolve<InboundInfoService>().SaveReceipt("", models, Uc, null, false, null, true);
            if (resultList != null && resultList.Count > 0)
            {
                // Each result entry is a list whose first element may be the saved ReceiptEditDTO
                // and whose second is a message. For new id P1 from source R1 with message m,
                // "R1,m;" is appended.
                foreach (List<object> item in resultList)
                {
                    var obj = (item[0] as ReceiptEditDTO);
                    if (obj != null && receiptIdRelMap.ContainsValue(obj.RECEIPT_ID))
                    {
                        result += receiptIdRelMap.First(x => x.Value == obj.RECEIPT_ID).Key + ",";
                    }
                    // This always appends at least ";", so any returned entry makes result
                    // non-empty.
                    result += item[1]?.ToString() + ";";

                }
            }

            // IS_OK is "Y" only when no receipt was rejected and SaveReceipt returned null or an
            // empty list.
            return new SyncResult()
            {
                IS_OK = string.IsNullOrEmpty(result) ? "Y" : "N",
                ERROR_MSG = result,
            };
        }
    }
}
