/*
 * Handles putaway suggestions and pallet receiving for a warehouse API. GeneratePutawayLocID finds
 * the receipt detail for a SKU and its earliest receipt-history row. It builds one putaway_detail
 * through GeneratePutawayDetail and passes it to InboundFunction.GeneratePutawayTask, then reports
 * the returned location together with its capacity from SetLocMaxQty. GeneratePutawayLocMaxQty
 * reports that capacity directly for a given location. UpdateReceingLpnDetails refreshes LPN
 * details once a receipt has reached Received. ReceivingPalletDetail reads the pallet SKU from
 * warehouse configuration and, under a lock, checks the receipt before batch-receiving its pallet
 * lines.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.Contract.WMS7.Assistance;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inbound;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query.Assistance;
using Quantum.FrameWorkCore.UserSession;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, SCM.WMS7.Service.IService.IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 生成旧WebApi上架单
        /// </summary>
        /// <returns></returns>
        public PutawayQueryResult GeneratePutawayLocID(PutawayInfo PtInfo, WHConfigQueryDTO wh)
        {
            // The warehouse config is passed by ref, so this call can reassign wh, and later uses
            // of wh see whatever it leaves. The services below come from this container rather
            // than from the class's own unity container.
            var worlContext = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            IReceiptService _receiptService = worlContext.Resolve<IReceiptService>();
            SCM.WMS7.Service.Inbound.InboundFunction _inboundFunctionService = worlContext.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
            var crud = worlContext.Resolve<CrudRepositoryBase>();

            SearchParameters search = new SearchParameters();
            // A page size of 9999 lets one page hold every matching receipt detail; rows beyond
            // that count would not be returned.
            search.PageInfo.PageSize = 9999;
            search.QueryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, PtInfo.SKU_Id));
            search.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.Equal, PtInfo.Receipt_Id));
            // This receives the same search object before the query runs, so any change it makes
            // to the conditions applies to the lookup.
            GetSkuIdBySkuBarcode(search);
            var rdlist = _receiptService.SearchReceiptDetail(search);
            // With no matching receipt detail there is nothing to put away, so the call stops with
            // the external receipt ID and SKU in the message.
            if (rdlist == null || rdlist.Count < 1)
            {
                throw new BusinessException(string.Format(C.R("WebApi2ndService_000009"), PtInfo.External_Id, PtInfo.SKU_Id));
            }

            // All history rows for the receipt are loaded untracked, and the SKU filter is then
            // applied in memory.
            var rdHistory = _unitofWork.DataContext.receipt_detail_history.Where(d => d.RECEIPT_ID == PtInfo.Receipt_Id).AsNoTracking().ToList();

            receipt_detail_history rdhDto = null;
            // Only when history rows exist is the earliest row for this SKU (by CREATED_DATE)
            // chosen. Otherwise rdhDto stays null and the detail keeps the values from the receipt
            // detail.
            if (!StringHelper.IsEmpty(rdHistory))
            {
                rdhDto = rdHistory.Where(s => s.SKU_ID == PtInfo.SKU_Id).OrderBy(b => b.CREATED_DATE).FirstOrDefault();
            }

            // Only the first receipt detail is used. The flags disable partial putaway, task
            // generation and inventory checks, and the caller's suggested location and next
            // suggestions are passed through.
            var PutawayTask = new PutawayTaskInfo()
            {
                UnityContainer = worlContext,
                WH = wh,
                Receipt_Id = PtInfo.Receipt_Id,
                PutawayDetailList = new List<putaway_detail>() { GeneratePutawayDetail(PtInfo, rdlist.FirstOrDefault(), rdhDto) },
                PutawayTaskList = new List<putaway_task_detail>(),
                GenerateType = "",
                AllowPartPutaway = false,
                IsGenerateTask = false,
                IsCheckInv = false,
                nextLocId = PtInfo.suggestLoc,
                nextSuggestLocs = PtInfo.nextSuggestLocs
            };
            var result = new PutawayQueryResult();
            var _ListsyncResults = _inboundFunctionService.GeneratePutawayTask(PutawayTask, false);
            // Success requires that no result is marked IS_OK "N". For example, results [Y, N] go
            // to the failure branch and report the message of the N item.
            if (_ListsyncResults.FirstOrDefault(f => f.IS_OK == "N") == null)
            {
                var syncResults = _ListsyncResults.FirstOrDefault();

                // Inside this branch no item is "N", so a null here means the result list was
                // empty, and the fallback resource text is the message actually used.
                if (syncResults != null)
                {
                    result.EXEC_RESULT = "Y";
                    // OTHER_INFO carries the location produced by putaway generation, and the same
                    // value is fed to SetLocMaxQty.
                    result.LOC = syncResults.OTHER_INFO;
                    result.putawaydetail = new List<PutawayDetailQueryDTO>();
                    PutawayDetailQueryDTO putaway = SetLocMaxQty(crud, syncResults.OTHER_INFO);
                    result.putawaydetail.Add(putaway);
                }
                else
                {
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = _ListsyncResults.FirstOrDefault(f => f.IS_OK == "N")?.ERROR_MSG ?? C.R("WebApi2ndService_000010");
                }
            }
            else
            {
                result.EXEC_RESULT = "N";
                // This branch runs only when an "N" item exists, so this lookup finds one.
                result.ERROR_MSG = _ListsyncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
            }
            return result;
        }

        /// <summary>
        /// 新webapi上架查询库位最大可放数量
        /// </summary>
        /// <param name="PtInfo"></param>
        /// <returns></returns>
        public PutawayQueryResult GeneratePutawayLocMaxQty(PutawayInfo PtInfo)
        {
            // This uses the class's own container, not a warehouse-specific one. The suggested
            // location is checked only by SetLocMaxQty, which throws if it does not exist.
            var crud = unity.Resolve<CrudRepositoryBase>();
            var result = new PutawayQueryResult();
            result.EXEC_RESULT = "Y";
            result.LOC = PtInfo.suggestLoc;
            result.putawaydetail = new List<PutawayDetailQueryDTO>();
            PutawayDetailQueryDTO putaway = SetLocMaxQty(crud, result.LOC);
            result.putawaydetail.Add(putaway);

            return result;
        }

        /// <summary>
        /// 计算最大可放数量
        /// </summary>
        /// <param name="_crud"></param>
        /// <param name="locId"></param>
        /// <returns></returns>
        public PutawayDetailQueryDTO SetLocMaxQty(CrudRepositoryBase _crud, string locId)
        {
            var putaway = new PutawayDetailQueryDTO();
            // The location is read through the _locationCrud field, while inventory and packs are
            // read through the repository passed in.
            var loc = _locationCrud.GetByID(locId);
            if (loc == null)
            {
                throw new BusinessException(string.Format(C.R("WebApi2ndService_000011"), locId));
            }
            // LOC_PUTAWAY_QTY holds the location's MAX_LPN_QTY. PUTAWAY_QTY holds the occupied
            // package count and stays unset when the location has no stock.
            putaway.LOC_PUTAWAY_QTY = loc.MAX_LPN_QTY;
            putaway.RECOMMEND_LOC = locId;
            //获取库存和包装数量。
            var invList = _crud.GetByQuery<inv_sku_loc>(s => s.LOC == locId && s.INV_QTY > 0);
            if (!StringHelper.IsEmpty(invList))
            {
                var ownerIds = invList.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuids = invList.Select(s => s.SKU_ID).Distinct().ToList();
                var skuList = _crud.GetByQuery<sku>(s => ownerIds.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)).ToList();
                var packIds = skuList.Select(s => s.PACK_ID).Distinct().ToList();
                var packDetailList = _crud.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID));
                // Stock is summed per owner and SKU and converted to whole packs, rounding up. For
                // example, 25 units with a level-4 pack of 10 gives ceil(2.5) = 3. Without a
                // usable level-4 pack, the level-1 pack quantity is used instead, so 25 units with
                // a level-1 quantity of 1 gives 25.
                var groups = invList.GroupBy(s => new { s.OWNER_ID, s.SKU_ID });
                decimal putawayQty = 0m;
                foreach (var group in groups)
                {
                    var invSkuList = group.ToList();
                    var ownerId = group.Key.OWNER_ID;
                    var skuId = group.Key.SKU_ID;
                    var qty = invSkuList.Sum(s => s.INV_QTY);
                    // The SKU is matched on both owner and SKU ID, because the same SKU ID can
                    // belong to different owners with different packs.
                    var skuModel = skuList.Where(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId).FirstOrDefault();
                    var packId = skuModel.PACK_ID;
                    var packGroup = packDetailList.Where(s => s.PACK_ID == packId);
                    var l4Pack = packGroup.Where(s => s.PACK_LEVEL == "4").FirstOrDefault();
                    var l1Pack = packGroup.Where(s => s.PACK_LEVEL == "1").FirstOrDefault();
                    if (l4Pack != null && l4Pack.PACK_QTY > 0)
                    {
                        putawayQty += Math.Ceiling((qty / l4Pack.PACK_QTY).GetDecValue());
                    }
                    else
                    {
                        putawayQty += Math.Ceiling((qty / l1Pack.PACK_QTY).GetDecValue());
                    }
                }
                putaway.PUTAWAY_QTY = putawayQty;
            }
            return putaway;
        }

        /// <summary>
        /// Fields with matching names are copied from the receipt detail first, and the assignments
        /// below then override them. When a history row is given, its lot, location, LPN, case and
        /// line values take precedence.
        /// </summary>
        private putaway_detail GeneratePutawayDetail(PutawayInfo PtInfo, ReceiptDetailQueryDTO rdDto, SCM.WMS7.Model.Models.receipt_detail_history rdhDto)
        {
            var pt_detial = new putaway_detail();
            Common.CommonMethod.MapData(rdDto, pt_detial, null);
            pt_detial.RECEIPT_ID = PtInfo.Receipt_Id;
            pt_detial.SKU_ID = PtInfo.SKU_Id;
            pt_detial.OWNER_ID = rdDto.OWNER_ID;
            pt_detial.SKU_OWNER_ID = rdDto.OWNER_ID;
            pt_detial.LOC = rdDto.LOC;
            // decimal.Parse throws when PtQty is null or not numeric, which stops the whole
            // putaway generation.
            pt_detial.RECEIVED_QTY = decimal.Parse(PtInfo.PtQty); //收货数量设置成要上架数量
            pt_detial.FROM_TABLE = "RECEIPT_DETAIL_HISTORY";
            pt_detial.PT_STATUS_SC = PutawayStatus.New;
            if (rdhDto != null)
            {
                pt_detial.LOT = rdhDto.LOT;
                pt_detial.KEY_LOT = rdhDto.KEY_LOT;
                pt_detial.LOC = rdhDto.LOC;
                pt_detial.LPN_ID = rdhDto.LPN_ID;
                pt_detial.CASE_ID = rdhDto.CASE_ID;
                pt_detial.LINE_ID = rdhDto.RECEIPT_LINE_ID;
            }
            return pt_detial;
        }

        /// <summary>
        /// 更新收货托盘明细
        /// </summary>
        /// <param name="ReceiptId"></param>
        /// <param name="ExterReceiptId"></param>
        public void UpdateReceingLpnDetails(string ReceiptId, string ExterReceiptId)
        {
            IReceiptService _receiptService = unity.Resolve<IReceiptService>();
            IInvLpnDetailService _invLpnDetailService = unity.Resolve<IInvLpnDetailService>();
            var receiptModel = _receiptService.Get(ReceiptId);
            if (receiptModel == null)
            {
                throw new BusinessException(string.Format(C.R("WebApi2ndService_000012"), ExterReceiptId));
            }
            // This relies on the order of the status values: every status at or beyond Received
            // triggers the update, and earlier statuses return silently. Note that the update is
            // keyed by the external receipt ID.
            if (receiptModel.RECEIPT_STATUS_SC >= ReceiptStatus.Received)
            {
                _invLpnDetailService.UpdateLpnDetail(ExterReceiptId);
            }
        }

        /// <summary>
        /// 上架托盘码明细
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="externalReceiptId"></param>
        public void ReceivingPalletDetail(string receiptId, string externalReceiptId)
        {
            // The current warehouse config and the login user's TTID narrow the configuration
            // search below to active rows for this tenant.
            var wh = CommonMethod.GetCurrentWhConfig(unity);
            var loginUserInfo = UserContext.GetLoginUser();
            SearchParameters searchParameters = new SearchParameters()
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo() { CurrentPage = 1, PageSize = 9999 }
            };
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "IS_ACTIVE",
                Method = QueryMethod.Equal,
                Value = "Y"
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TTID",
                Method = QueryMethod.Equal,
                Value = loginUserInfo.TTID
            });
            // The chosen entry is the one for this warehouse GID with an empty WH_ID, and its
            // WHCONFIGUDF3 value is treated as the pallet SKU.
            var whConfigData = SCMRoleManageClinet
                .GetInstance()
                .GetWHConfigData(searchParameters, "")
                .FirstOrDefault(asaa => StringHelper.IsEquals(asaa.WH_GID, wh.WH_GID) && string.IsNullOrEmpty(asaa.WH_ID));
            string palletSkuId = whConfigData?.WHCONFIGUDF3;
            if (string.IsNullOrEmpty(palletSkuId))
            {
                throw new BusinessException($"仓库{wh?.WH_NAME},无托盘货品");
            }
            // The lock is keyed on "Receiving", the receipt ID and the pallet SKU, and it retries
            // once. The using block scopes it to the checks and receiving below.
            using (FunctionStatusProxyService.QuantumLockManagerProxy _LockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, palletSkuId))
            {
                _LockManager.SetWhId(wh.WH_GID);
                _LockManager.Lock();
                var crud = unity.Resolve<CrudRepositoryBase>();
                if (crud.GetByID<receipt>(receiptId) == null)
                {
                    throw new BusinessException($"工单{externalReceiptId}不存在");
                }
                // Pallets are received only after every non-pallet line is complete. For example,
                // a line expecting 10 with 8 received blocks the whole call.
                if (crud.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID != palletSkuId && n.RECEIVED_QTY < n.EXPECTED_QTY, true).Any())
                {
                    throw new BusinessException($"订单{receiptId},非托盘货品未收货完成");
                }
                // Only pallet-SKU lines still in New status are received, so lines that were
                // already received are not processed again.
                var receiptDetails = crud.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == palletSkuId && n.RECEIPT_STATUS_SC == ReceiptStatus.New, false).ToList();
                if (receiptDetails == null || !receiptDetails.Any())
                {
                    throw new BusinessException($"订单{receiptId},无托盘货品");
                }

                foreach (var item in receiptDetails)
                {
                    // Each line is received separately, identified by receipt ID and line number
                    // as text, within the lock held above.
                    _inboundInfoService.BatchReceiving(item.RECEIPT_ID, item.LINE_ID.ToString(), wh);
                }
            }
        }
    }
}
