/*
 * Handles return-goods sorting and a wave-status check, using a configuration service and the
 * warehouse repository. GetReturnReceiptInfo and SaveReturnReceipt both expand case IDs starting
 * with "MB" into their inner box IDs through SCMConfigrationClinet before matching rows by
 * CASE_ID. Saving first moves the matched inventory onto the vendor LPN chosen for each box, with
 * one confirmed move per owner. It then rewrites LPN_ID on the receipt history rows, committing
 * and logging once per receipt. SearchWaves derives each paged wave's status from its shipping
 * orders, via GetWaveStatus and the descending codes from GetOrderStatus, and returns the waves
 * whose stored status differs.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.TBrarito;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 退貨理貨
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// 獲得退貨收貨信息
        /// </summary>
        /// <param name="lpnId">托盤號</param>
        /// <param name="caseId">箱號</param>
        /// <returns></returns>
        public ReturnReceiptInfo GetReturnReceiptInfo(string lpnId, string caseId)
        {
            //調用SCM配置系統，解析託盤號與箱號獲得內包箱號
            SCMConfigrationClinet.GetInstance().ValidateReturnReceipt(lpnId, caseId);

            // By default the scanned case is looked up directly; an "MB" mixed box is replaced by
            // its inner box numbers, so the MB ID itself is not queried.
            var caseIds = new List<string>() { caseId };
            if (caseId.StartsWith("MB"))
            {
                var caseIdDet = SCMConfigrationClinet.GetInstance().GetReturnReceiptByMixBoxId(new List<string> { caseId });
                caseIds = caseIdDet.Select(x => x.BOX_PACK_NO).ToList();
            }

            var rtn = new ReturnReceiptInfo();
            // Totals come from receipt history rows, matched by case ID against the expanded list.
            var details = _repo.GetByQuery<receipt_detail_history>(x => caseIds.Contains(x.CASE_ID));

            if (details.Any())
            {
                // The vendor is taken from the first matching row only; a blank vendor ID leaves
                // the vendor fields unset.
                var vendorId = details.First().VENDOR_ID;
                if (!string.IsNullOrWhiteSpace(vendorId))
                {
                    var vendor = _repo.GetByID<vendor>(vendorId);

                    rtn.VendorId = vendorId;
                    rtn.VendorDesc = vendor.VENDOR_NAME;
                    rtn.Position = vendor.VENDOR_UDF10;
                }
                // Counts distinct SKUs, e.g. rows for SKUs A, A and B give 2.
                rtn.SkuClassCount = details.GroupBy(x => x.SKU_ID).Count();
                rtn.Qty = details.Sum(x => x.RECEIVED_QTY).GetValueOrDefault();
            }

            // When no rows match, a ReturnReceiptInfo with default values is returned.
            return rtn;
        }

        /// <summary>
        /// 勾選明細保存
        /// </summary>
        /// <param name="returnReceipts">勾選的明細</param>
        public void SaveReturnReceipt(List<ReturnReceiptDTO> returnReceipts)
        {
            var invMoveService = _unity.Resolve<InvMoveServiceNew>();

            #region 退貨理貨移庫

            // Each case ID is handled once even if several selected lines share it.
            var caseIds = returnReceipts.Select(x => x.CaseId).Distinct().ToList();
            var mixBoxIds = caseIds.Where(x => x.StartsWith("MB")).ToList();

            var mixBoxDetail = new Dictionary<string, string>();
            if (mixBoxIds.Any())
            {
                // Maps each inner box number to its mixed box ID, skipping entries with no inner
                // box number and keeping the first mixed box when one inner box appears more than
                // once.
                mixBoxDetail = SCMConfigrationClinet.GetInstance().GetReturnReceiptByMixBoxId(mixBoxIds).Where(x => !string.IsNullOrEmpty(x.BOX_PACK_NO))
                                                                                                        .GroupBy(x => x.BOX_PACK_NO)
                                                                                                        .ToDictionary(x => x.Key, x => x.First().MIX_BOX_PACK_NO);
                // Mixed box IDs are swapped for their inner box IDs, so both phases below work on
                // real case IDs.
                caseIds = caseIds.Where(x => !x.StartsWith("MB")).Union(mixBoxDetail.Keys).ToList();
            }

            var invs = _repo.GetByIDs<vinventory>(x => x.CASE_ID, caseIds, false);
            var ownerGrp = invs.GroupBy(x => x.OWNER_ID);

            // Builds one "RFMove" move per owner, so rows for two owners become two separate
            // moves.
            foreach (var grp in ownerGrp)
            {
                var invMove = new InvMoveEditDTO
                {
                    OWNER_ID = grp.First().OWNER_ID,
                    MOVE_MODE_SC = "RFMove"
                };

                var invMoveD = new List<InvMoveDetailEditDTO>();
                foreach (var itemInfo in grp)
                {
                    // The target LPN comes from the selected line with the same case ID; an inner
                    // box falls back to the line selected for its mixed box. If neither matches,
                    // the target LPN stays null.
                    var vendorLpn = returnReceipts.Find(x => x.CaseId == itemInfo.CASE_ID)?.VendorLpnId;
                    //不存在則為其他明細
                    if (vendorLpn == null)
                    {
                        string mixBoxId = mixBoxDetail.ContainsKey(itemInfo.CASE_ID) ? mixBoxDetail[itemInfo.CASE_ID] : string.Empty;

                        vendorLpn = returnReceipts.Find(x => x.CaseId == mixBoxId)?.VendorLpnId;
                    }
                    // Location, case and full quantity stay unchanged, so only the pallet (LPN) of
                    // the inventory changes.
                    invMoveD.Add(new InvMoveDetailEditDTO
                    {
                        MOVE_ID = invMove.MOVE_ID,
                        OWNER_ID = itemInfo.OWNER_ID,
                        SKU_ID = itemInfo.SKU_ID,
                        LOC = itemInfo.LOC,
                        LPN_ID = itemInfo.LPN_ID,
                        CASE_ID = itemInfo.CASE_ID,
                        TO_LOC = itemInfo.LOC,
                        TO_LPN_ID = vendorLpn,
                        TO_CASE_ID = itemInfo.CASE_ID,
                        MOVE_QTY = itemInfo.INV_QTY
                    });
                }

                // The whole inventory list, not only this owner's rows, is handed to the move
                // service before each create-and-confirm call.
                invMoveService.SetInvMoveInvs(invs.ToList());
                invMoveService.CreateAndOneClickConfirm(invMove, invMoveD);
            }

            #endregion

            #region  收貨明細變更LPN

            var inboundService = _unity.Resolve<InboundInfoService>();
            // The receipt history rows of the same case IDs are updated next, grouped so that each
            // receipt is committed and logged on its own.
            var detailGrp = _repo.GetByIDs<receipt_detail_history>(x => x.CASE_ID, caseIds, false).GroupBy(x => x.RECEIPT_ID);

            foreach (var grp in detailGrp)
            {
                var sb = new StringBuilder();
                sb.Append("收貨明細變更託盤號：");
                foreach (var itemInfo in grp)
                {
                    var vendorLpn = returnReceipts.Find(x => x.CaseId == itemInfo.CASE_ID)?.VendorLpnId;
                    //不存在則為其他明細
                    if (vendorLpn == null)
                    {
                        string mixBoxId = mixBoxDetail.ContainsKey(itemInfo.CASE_ID) ? mixBoxDetail[itemInfo.CASE_ID] : string.Empty;

                        vendorLpn = returnReceipts.Find(x => x.CaseId == mixBoxId)?.VendorLpnId;
                    }

                    // The old LPN is kept before it is overwritten so the log text can show "old
                    // -> new" per receipt line.
                    var lpn = itemInfo.LPN_ID;
                    itemInfo.LPN_ID = vendorLpn;
                    _repo.Update(itemInfo);

                    sb.Append($"[行號{itemInfo.RECEIPT_LINE_ID}:{lpn} -> {itemInfo.LPN_ID}] ");
                }
                // Changes for this receipt are saved before its operation record is written, so a
                // failure on a later receipt leaves earlier receipts already saved.
                _unitOfWork.Commit();

                inboundService.ReceiptOperation(grp.Key, "退貨理貨", sb.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Runs the wrapped unit of work's pending changes and the unit-of-work commit inside one
        /// ReadCommitted database transaction, so both are rolled back together on error.
        /// </summary>
        private void Commit()
        {
            using (IDbContextTransaction tran = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit();
                    tran.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        // A failure while rolling back is only logged at debug level; the bare
                        // throw below rethrows the original error with its stack trace.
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

        // 判斷出貨單狀態，返回波次狀態需更新的波次
        public List<string> SearchWaves(SearchParameters search)
        {
            var listAll = new List<string>();

            // If the page holds no waves, an empty list is returned without querying orders.
            var list = _repo.GetByPage<wave>(search).ToList();
            if (!list.Any())
            {
                return listAll;
            }

            var ids = list.Select(a => a.WAVE_ID).Distinct().ToList();
            // Orders are grouped per wave, newest first; waves without any order get no group and
            // so are never reported.
            var orderGrp = _repo.GetByQuery<shipping_order>(a => ids.Contains(a.WAVE_ID)).OrderByDescending(a => a.CREATED_DATE).GroupBy(p => p.WAVE_ID).ToDictionary(k => k.Key, v => v.ToList());
            var orderStatus = GetOrderStatus();

            foreach (var itemGrp in orderGrp)
            {
                if (itemGrp.Value.Any())
                {
                    var wave = list.First(a => a.WAVE_ID == itemGrp.Key);

                    int newWaveStatus = GetWaveStatus(itemGrp.Value, orderStatus);
                    // The stored wave status is parsed as an integer and compared with the status
                    // derived from the orders.
                    if (Convert.ToInt32(wave.WAVE_STATUS_SC) != newWaveStatus)
                    {
                        listAll.Add(wave.WAVE_ID);
                    }
                }
            }
            return listAll;
        }

        public int GetWaveStatus(List<shipping_order> orderList, List<sys_code_detail> orderStatus)
        {
            // Stays New when no order matches any active status code.
            int reList = WaveStatus.New;

            // Relies on orderStatus being sorted highest code first, as GetOrderStatus returns it,
            // so the highest status found among the orders decides.
            foreach (var item in orderStatus)
            {
                var status = Convert.ToInt32(item.SYS_CODE);
                var ret = orderList.Where(f => f.ORDER_STATUS_SC == status).ToList();

                if (ret.Any())
                {
                    // If every order shares this status, the wave takes it; e.g. three orders all
                    // at one status give that status.
                    if (orderList.Count() == ret.Count)
                    {
                        reList = status;
                        break;
                    }
                    else
                    {
                        // 出貨
                        if (new List<int> { OrderStatus.Shipped, OrderStatus.Hands, OrderStatus.Reviewed, OrderStatus.Picked, OrderStatus.Allocated }.Contains(status))
                        {
                            // When only some orders reached a full stage such as Shipped, the wave
                            // takes the next code in the list, which is the next lower active
                            // code.
                            reList = Convert.ToInt32(orderStatus.GetRange(orderStatus.IndexOf(item) + 1, 1).First().SYS_CODE);
                            break;
                        }

                        // 部分出貨
                        if (new List<int> { OrderStatus.PartShipped, OrderStatus.PartHands, OrderStatus.PartReviewed, OrderStatus.PartPicked, OrderStatus.PartAllocated }.Contains(status))
                        {
                            // A partial-stage status found on some orders is used as it is;
                            // statuses in neither list are passed over and lower codes are
                            // checked.
                            reList = status;
                            break;
                        }
                    }
                }
            }
            return reList;
        }

        public List<sys_code_detail> GetOrderStatus()
        {
            // Only active codes of type "OrderStatus" are used, sorted by their numeric value from
            // high to low.
            return _repo.GetByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "OrderStatus" && n.IS_ACTIVE == "Y").OrderByDescending(a => Convert.ToInt32(a.SYS_CODE)).ToList();
        }

        /// <summary>
        /// Pick data for a stock-up LPN; the quantities are nullable, so a missing value stays null
        /// rather than zero.
        /// </summary>
        private class ShippingStockupLpnPickInfo : IsDataCompleted
        {
            public string CUSTOMER_ID { get; set; }

            public string LOC { get; set; }

            public string OWNER_ID { get; set; }

            public string SKU_ID { get; set; }

            public string SKU_NAME { get; set; }

            public string TO_LPN_ID { get; set; }

            public string PACK_ID { get; set; }

            public string PACK_LEVEL { get; set; }

            public string UOM_ID { get; set; }

            public int STOCKUP_STATUS_SC { get; set; }

            public decimal? PACK_QTY { get; set; }

            public decimal? PICKED_QTY { get; set; }

            public decimal? STOCKUP_QTY { get; set; }

            /// <summary>
            /// Left out of Newtonsoft JSON output, so the completion flag is not serialized.
            /// </summary>
            [JsonIgnore]
            public bool IsCompleted { get; set; }

            public string SKU_UDF10 { get; set; }

            public object Container { get; set; }

            public List<packDetailInfo> PackDetailList { get; set; }

            public string IS_WEIGHTED { get; set; }
        }
    }
}
