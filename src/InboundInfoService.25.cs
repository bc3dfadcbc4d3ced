/*
 * Merges selected palletizing (LPN) rows from one or more temporary receipts into a formal
 * receipt, under a lock on the formal receipt id. It first checks that the selected temporary rows
 * and the formal receipt share a single LOT_ATTR07 value and the same SKU. Each selected row is
 * then copied onto the formal receipt's first detail line, with blank lot attributes filled from
 * the formal lot row. Linked temporary equipment lines are cloned with new line numbers, fully
 * matched temporary receipts are closed, and the formal receipt's process steps and status move to
 * palletizing. Database writes share one transaction and attachment copies are saved afterwards on
 * a background task; failures inside the transaction come back as the returned message, earlier
 * failures are rethrown, and success returns an empty string.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Filters;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SnowFlakeCore;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core.NetCore;
using Quantum.Framework.EF;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FunctionStatusProxyService;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Message;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit.Inbound;
using SCM.WMS7.DTO.Query.Inbound;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Input.Inbound;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单据操作REST服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// 临时单据转换为正式单
        /// </summary>
        /// <param name="LsReceiptIds"></param>
        /// <param name="LsLpnlineIds">临时单明细ID</param>
        /// <param name="ZcReceiptId">正式单单号</param>
        /// <returns></returns>
        public string OutlierMatchReceipts(List<string> LsReceiptIds, List<string> LsLpnlineIds, string ZcReceiptId, WHConfigQueryDTO wh = null)
        {
            // Serves as the lock name, so two calls for the same formal receipt id contend for the
            // same lock.
            string methodName = "ReceiptOutlierMatch";
            // The logged-in user is captured once and stamped on the cloned equipment lines, the
            // relinked LPN rows and the copied attachments.
            var user = UserContext.GetLoginUser();

            // The lock manager is first created with NoWait and then re-initialised below with
            // RetyThreeTimes once the warehouse is known. It is disposed when this using block
            // ends, which covers every return path including the error message returned from the
            // inner catch.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(methodName, ZcReceiptId, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                try
                {
                    string errMsg = null;
                    // wh is passed by ref and is later dereferenced for WH_GID and handed to the
                    // number generator, so it must be non-null once this call returns, even when
                    // the caller passed null.
                    var unityContainer = UnityTool.GetUnityContainer(ref wh);
                    //通过加锁的过程将仓库GID更新到BaseContext中
                    lockManager.SetWhId(CommonMethod.GetWhGid(unityContainer));
                    // Locking is keyed on the formal receipt id only. Concurrent merges into
                    // different formal receipts can run side by side, while a second merge into
                    // the same one waits or fails.
                    lockManager.Init(ZcReceiptId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                    lockManager.Lock();
                    var receiptRepo = unityContainer.Resolve<CrudRepository<receipt>>();
                    var rdetailRepo = unityContainer.Resolve<CrudRepository<receipt_detail>>();
                    var rdetaillotRepo = unityContainer.Resolve<CrudRepository<receipt_detail_lot>>();
                    var rdLpnRepo = unityContainer.Resolve<CrudRepository<receipt_detail_lpn>>();
                    var processRepo = unityContainer.Resolve<CrudRepository<receipt_process>>();
                    var prListRepo = unityContainer.Resolve<CrudRepository<receipt_process_list>>();
                    var rdUdfRepo = unityContainer.Resolve<CrudRepository<owner_rp_setting_udf>>();
                    var rdEqRepo = unityContainer.Resolve<CrudRepository<receipt_equipment_detail>>();
                    var rdEqStatusReop = unityContainer.Resolve<CrudRepository<receipt_equipment_status>>();
                    var inboundCommonMethod = unityContainer.Resolve<InboundCommonMethod>();
                    var uow = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();

                    //临时单码盘信息列表
                    var rdLpnList_New = new List<receipt_detail_lpn>();
                    //附件信息列表
                    var attachmentList = new List<AttachmentEditDTO>();
                    // Collects the cloned equipment lines for the formal receipt; they are added
                    // to the context in one AddRange after the loops finish.
                    var rdEqList = new List<receipt_equipment_detail>();
                    try
                    {
                        LogEx.LogInfo("查询临时和正常订单的单据和设备信息");
                        // The formal receipt is loaded without a null check, and its RECEIPT_ID
                        // and OWNER_ID are copied onto every new LPN row.
                        var receiptEntity = receiptRepo.GetByID(ZcReceiptId);
                        // Loads every LPN row of the listed temporary receipts, not just the
                        // selected ones. The full set is needed later to decide whether a
                        // temporary receipt has no unmatched rows left.
                        var rdLpnList = rdLpnRepo.GetByQuery(t => LsReceiptIds.Contains(t.RECEIPT_ID));
                        //临时单号下码盘信息
                        var rdLpnInfo_Receipt = rdLpnList.Where(q => LsLpnlineIds.Contains(q.RECEIPT_ID + "|" + q.LINE_ID));
                        // Distinct non-null LOT_ATTR07 values of the selected rows; the check
                        // below requires exactly one.
                        var rdLpnInfo_LotList = rdLpnInfo_Receipt.Select(q => { return q.LOT_ATTR07; }).RemoveNull().Distinct().ToList();
                        // The same distinct LOT_ATTR07 set, taken from the formal receipt's lot
                        // rows.
                        var rdLpnInfo_ZcLotList = rdetaillotRepo.GetQueryableByQuery(s => s.RECEIPT_ID == ZcReceiptId, false).Select(q => q.LOT_ATTR07).RemoveNull().Distinct().ToList();
                        var rValidFalseMsg = WebUI.C.R("InboundInfoService_000144");
                      // The merge is refused unless both sets hold one value and the two values
                      // are equal. For example, temporary {"B1"} and formal {"B1"} pass, while
                      // {"B1","B2"} or {"B1"} against {"B2"} throw. An empty set makes First
                      // throw, and that exception is rethrown by the outer catch.
                      if (rdLpnInfo_ZcLotList == null || rdLpnInfo_LotList == null || rdLpnInfo_LotList.Count > 1 || rdLpnInfo_ZcLotList.Count > 1 || rdLpnInfo_LotList.First() != rdLpnInfo_ZcLotList.First())
                        {
                          throw new BusinessException(rValidFalseMsg);
                        }

                    // Only the first detail line of the formal receipt is used. Every merged LPN
                    // row is attached to it, and its SKU is what each temporary receipt must
                    // match.
                    var rdetailEntity = rdetailRepo.GetByQuery(s => s.RECEIPT_ID == ZcReceiptId).FirstOrDefault();
                        if (rdetailEntity == null)
                        {
                            throw new BusinessException(WebUI.C.R("InboundInfoService_000145"));
                        }

                        // The first lot row of the formal receipt supplies fallback values for lot
                        // attributes that the copied LPN rows leave empty.
                        var rdetaillotEntity = rdetaillotRepo.GetByQuery(s => s.RECEIPT_ID == ZcReceiptId).FirstOrDefault();

                        // Detail and lot rows of all temporary receipts are read once here, before
                        // the loop. The loop then looks them up in memory instead of querying per
                        // LPN line.
                        var rdetailList = rdetailRepo.GetByQuery(s => LsReceiptIds.Contains(s.RECEIPT_ID));
                        var rdetaillotList = rdetaillotRepo.GetByQuery(s => LsReceiptIds.Contains(s.RECEIPT_ID));
                        // Groups the temporary receipts' equipment lines by receipt id. The
                        // equipment pass later uses this to visit each temporary receipt's
                        // equipment exactly once.
                        var rdEqL_Dic = rdEqRepo.GetByQuery(s => LsReceiptIds.Contains(s.RECEIPT_ID)).GroupBy(g => g.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());

                        var whgid = wh.WH_GID;
                        // Builds the list of attachment keys: FILEID and RELATEMANUAL of the
                        // selected LPN rows, then of every equipment line of the temporary
                        // receipts. Each part is de-duplicated on its own, so a key found in two
                        // parts appears twice in the IN list.
                        var rdLpn_FileIdList = rdLpnInfo_Receipt.Select(q => { return q.FILEID; }).ToList().Distinct().ToList();
                        rdLpn_FileIdList.AddRange(rdLpnInfo_Receipt.Select(q => { return q.RELATEMANUAL; }).ToList().Distinct().ToList());
                        rdLpn_FileIdList.AddRange(rdEqL_Dic.SelectMany(n => n.Value).Select(q => { return q.FILEID; }).ToList().Distinct().ToList());
                        rdLpn_FileIdList.AddRange(rdEqL_Dic.SelectMany(n => n.Value).Select(q => { return q.RELATEMANUAL; }).ToList().Distinct().ToList());
                        // Attachments are restricted to the two related types used by palletized
                        // details and receipt equipment.
                        var functionLocations = new string[] { MercyType.PalletizedDetail, MercyType.ReceiptEquipment };
                        LogEx.LogInfo("查询临时订单的附件信息");
                        //条件转换为查询对象
                        SearchParameters search = new SearchParameters();
                        // A page size of 9999 asks for all matching attachments in one page,
                        // sorted by creation date.
                        search.PageInfo.PageSize = 9999;
                        search.PageInfo.SortField = "CREATED_DATE";
                        search.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_KEY", Method = QueryMethod.IN, Value = rdLpn_FileIdList.ToArray() });
                        search.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_TYPE", Method = QueryMethod.IN, Value = functionLocations });
                        // Attachments are fetched from the configuration service before the
                        // transaction opens. The loops below only filter this in-memory result.
                        var attachmentAll = SCMConfigrationClinet.GetInstance().GetAttatchmentByQuery(search);

                        // Process-list rows and headers of the temporary receipts are used to
                        // close a temporary receipt once all its LPN rows are matched.
                        var processList = prListRepo.GetByQuery(s => LsReceiptIds.Contains(s.RECEIPT_ID));
                        var receiptList = receiptRepo.GetByQuery(s => LsReceiptIds.Contains(s.RECEIPT_ID));

                        LogEx.LogInfo("查询正式订单设备最大行号");
                        //1.1查询正式订单是否已经有设备信息，如果存在设备明细行号，则用最大的设备行号进行后续设备登记的进行设置，如果没有则设置为1
                        var equipmentdetailid = 1m;
                        var ZcRecepetEqL = rdEqRepo.GetByQuery(s => s.RECEIPT_ID == ZcReceiptId);
                        if (ZcRecepetEqL.Any())
                        {
                            equipmentdetailid = ZcRecepetEqL.Max(m => m.LINE_ID) + 1;
                        }

                        // All entity changes, from the loop through the status updates, are
                        // committed or rolled back together under ReadCommitted isolation.
                        using (var tran = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                LogEx.LogInfo("循环临时订单号组织正式单的码盘信息");
                                //锁正式单
                                var methodName_LPN = "ReceiptOutlierMatchLPN";
                                var receiptKey = ZcReceiptId;
                                //锁多个临时单
                                using (var lockManagerLpn = QuantumLockManagerProxy.GetQuantumLockManager(methodName_LPN, receiptKey, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                                {
                                    //循环临时单进行组织正式单
                                    for (int index = 0; index < LsReceiptIds.Count; index++)
                                    {
                                        try
                                        {
                                            var lsreceiptId = LsReceiptIds[index];
                                            var lslineId = LsLpnlineIds[index];
                                            // The temporary detail line is used only for the SKU
                                            // comparison; a missing line aborts the whole merge.
                                            var rdetailTempEntity = rdetailList.FirstOrDefault(s => s.RECEIPT_ID == lsreceiptId);
                                            if (rdetailTempEntity == null)
                                            {
                                                throw new BusinessException(WebUI.C.R("InboundInfoService_000146"));
                                            }
                                            if (rdetailEntity.SKU_ID != rdetailTempEntity.SKU_ID)
                                            {
                                                throw new BusinessException(LsReceiptIds[index] + "," + WebUI.C.R("InboundInfoService_000147") + WebUI.C.R("InboundInfoService_000148"));
                                            }

                                            // Matches both the receipt id and the composite key,
                                            // so an entry in LsLpnlineIds that belongs to a
                                            // different temporary receipt than its paired id finds
                                            // no row.
                                            var rdLpnEntity = rdLpnInfo_Receipt.FirstOrDefault(t => t.RECEIPT_ID == lsreceiptId && t.RECEIPT_ID + "|" + t.LINE_ID == lslineId);
                                            lockManagerLpn.SetWhId(CommonMethod.GetWhGid(unityContainer));
                                            lockManagerLpn.Init(rdLpnEntity.LPN_ID, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                            lockManagerLpn.Lock();
                                            //与正式单据详情，以及批次合并起来形成码盘详情
                                            var newrdLpnEntity = CommonMethod.MapData(rdLpnEntity, new receipt_detail_lpn());
                                            newrdLpnEntity.RECEIPT_ID = receiptEntity.RECEIPT_ID;
                                            // A fresh line id comes from the RECEIPT_DETAIL_LPN
                                            // number sequence of this warehouse.
                                            newrdLpnEntity.LINE_ID = _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN", wh);
                                            newrdLpnEntity.RECEIPT_LINE_ID = rdetailEntity.LINE_ID;
                                            newrdLpnEntity.OWNER_ID = receiptEntity.OWNER_ID;
                                            // For every lot attribute the copied value wins, and
                                            // the formal lot row only fills gaps. If the LPN row
                                            // has LOT_ATTR01 "" and the lot row has "A", the
                                            // result is "A"; if the LPN row has "B", it stays "B".
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR01) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR01))
                                            {
                                                newrdLpnEntity.LOT_ATTR01 = rdetaillotEntity.LOT_ATTR01;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR02) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR02))
                                            {
                                                newrdLpnEntity.LOT_ATTR02 = rdetaillotEntity.LOT_ATTR02;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR03) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR03))
                                            {
                                                newrdLpnEntity.LOT_ATTR03 = rdetaillotEntity.LOT_ATTR03;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR04) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR04))
                                            {
                                                newrdLpnEntity.LOT_ATTR04 = rdetaillotEntity.LOT_ATTR04;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR05) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR05))
                                            {
                                                newrdLpnEntity.LOT_ATTR05 = rdetaillotEntity.LOT_ATTR05;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR06) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR06))
                                            {
                                                newrdLpnEntity.LOT_ATTR06 = rdetaillotEntity.LOT_ATTR06;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR07) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR07))
                                            {
                                                newrdLpnEntity.LOT_ATTR07 = rdetaillotEntity.LOT_ATTR07;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR08) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR08))
                                            {
                                                newrdLpnEntity.LOT_ATTR08 = rdetaillotEntity.LOT_ATTR08;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR09) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR09))
                                            {
                                                newrdLpnEntity.LOT_ATTR09 = rdetaillotEntity.LOT_ATTR09;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR10) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR10))
                                            {
                                                newrdLpnEntity.LOT_ATTR10 = rdetaillotEntity.LOT_ATTR10;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR11) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR11))
                                            {
                                                newrdLpnEntity.LOT_ATTR11 = rdetaillotEntity.LOT_ATTR11;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR12) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR12))
                                            {
                                                newrdLpnEntity.LOT_ATTR12 = rdetaillotEntity.LOT_ATTR12;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR13) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR13))
                                            {
                                                newrdLpnEntity.LOT_ATTR13 = rdetaillotEntity.LOT_ATTR13;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR14) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR14))
                                            {
                                                newrdLpnEntity.LOT_ATTR14 = rdetaillotEntity.LOT_ATTR14;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR15) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR15))
                                            {
                                                newrdLpnEntity.LOT_ATTR15 = rdetaillotEntity.LOT_ATTR15;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR16) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR16))
                                            {
                                                newrdLpnEntity.LOT_ATTR16 = rdetaillotEntity.LOT_ATTR16;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR17) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR17))
                                            {
                                                newrdLpnEntity.LOT_ATTR17 = rdetaillotEntity.LOT_ATTR17;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR18) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR18))
                                            {
                                                newrdLpnEntity.LOT_ATTR18 = rdetaillotEntity.LOT_ATTR18;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR19) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR19))
                                            {
                                                newrdLpnEntity.LOT_ATTR19 = rdetaillotEntity.LOT_ATTR19;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR20) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR20))
                                            {
                                                newrdLpnEntity.LOT_ATTR20 = rdetaillotEntity.LOT_ATTR20;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR21) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR21))
                                            {
                                                newrdLpnEntity.LOT_ATTR21 = rdetaillotEntity.LOT_ATTR21;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR22) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR22))
                                            {
                                                newrdLpnEntity.LOT_ATTR22 = rdetaillotEntity.LOT_ATTR22;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR23) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR23))
                                            {
                                                newrdLpnEntity.LOT_ATTR23 = rdetaillotEntity.LOT_ATTR23;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR24) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR24))
                                            {
                                                newrdLpnEntity.LOT_ATTR24 = rdetaillotEntity.LOT_ATTR24;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.LOT_ATTR25) && !string.IsNullOrEmpty(rdetaillotEntity.LOT_ATTR25))
                                            {
                                                newrdLpnEntity.LOT_ATTR25 = rdetaillotEntity.LOT_ATTR25;
                                            }
                                            // Attributes 26 to 30 are nullable value types, so
                                            // emptiness is tested with HasValue instead of
                                            // IsNullOrEmpty.
                                            if (!newrdLpnEntity.LOT_ATTR26.HasValue && rdetaillotEntity.LOT_ATTR26.HasValue)
                                            {
                                                newrdLpnEntity.LOT_ATTR26 = rdetaillotEntity.LOT_ATTR26;
                                            }
                                            if (!newrdLpnEntity.LOT_ATTR27.HasValue && rdetaillotEntity.LOT_ATTR27.HasValue)
                                            {
                                                newrdLpnEntity.LOT_ATTR27 = rdetaillotEntity.LOT_ATTR27;
                                            }
                                            if (!newrdLpnEntity.LOT_ATTR28.HasValue && rdetaillotEntity.LOT_ATTR28.HasValue)
                                            {
                                                newrdLpnEntity.LOT_ATTR28 = rdetaillotEntity.LOT_ATTR28;
                                            }
                                            if (!newrdLpnEntity.LOT_ATTR29.HasValue && rdetaillotEntity.LOT_ATTR29.HasValue)
                                            {
                                                newrdLpnEntity.LOT_ATTR29 = rdetaillotEntity.LOT_ATTR29;
                                            }
                                            if (!newrdLpnEntity.LOT_ATTR30.HasValue && rdetaillotEntity.LOT_ATTR30.HasValue)
                                            {
                                                newrdLpnEntity.LOT_ATTR30 = rdetaillotEntity.LOT_ATTR30;
                                            }
                                            // The same fill-only-when-empty rule applies to
                                            // factory, storage location, external lot, SKU
                                            // property and vendor.
                                            if (string.IsNullOrEmpty(newrdLpnEntity.FACTORY_CODE) && !string.IsNullOrEmpty(rdetaillotEntity.FACTORY_CODE))
                                            {
                                                newrdLpnEntity.FACTORY_CODE = rdetaillotEntity.FACTORY_CODE;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.STORAGE_LOCATION) && !string.IsNullOrEmpty(rdetaillotEntity.STORAGE_LOCATION))
                                            {
                                                newrdLpnEntity.STORAGE_LOCATION = rdetaillotEntity.STORAGE_LOCATION;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.EXTERNAL_LOT) && !string.IsNullOrEmpty(rdetaillotEntity.EXTERNAL_LOT))
                                            {
                                                newrdLpnEntity.EXTERNAL_LOT = rdetaillotEntity.EXTERNAL_LOT;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.SKU_PROPERTY) && !string.IsNullOrEmpty(rdetaillotEntity.SKU_PROPERTY))
                                            {
                                                newrdLpnEntity.SKU_PROPERTY = rdetaillotEntity.SKU_PROPERTY;
                                            }
                                            if (string.IsNullOrEmpty(newrdLpnEntity.VENDOR_ID) && !string.IsNullOrEmpty(rdetaillotEntity.VENDOR_ID))
                                            {
                                                newrdLpnEntity.VENDOR_ID = rdetaillotEntity.VENDOR_ID;
                                            }
                                            // Dates count as missing when GetDateTimeValue returns
                                            // DateTime.MinValue for them, and are filled only from
                                            // a lot date that is not MinValue.
                                            if (CommonMethod.GetDateTimeValue(newrdLpnEntity.PRODUCE_DATE) == DateTime.MinValue && CommonMethod.GetDateTimeValue(rdetaillotEntity.PRODUCE_DATE) != DateTime.MinValue)
                                            {
                                                newrdLpnEntity.PRODUCE_DATE = rdetaillotEntity.PRODUCE_DATE;
                                            }
                                            if (CommonMethod.GetDateTimeValue(newrdLpnEntity.EXPIRE_DATE) == DateTime.MinValue && CommonMethod.GetDateTimeValue(rdetaillotEntity.EXPIRE_DATE) != DateTime.MinValue)
                                            {
                                                newrdLpnEntity.EXPIRE_DATE = rdetaillotEntity.EXPIRE_DATE;
                                            }
                                            // Audit fields are taken from the temporary row rather
                                            // than the current user, so the new row keeps the
                                            // original palletizing author and time.
                                            newrdLpnEntity.CREATED_BY = rdLpnEntity.CREATED_BY;
                                            newrdLpnEntity.CREATED_DATE = rdLpnEntity.CREATED_DATE;
                                            newrdLpnEntity.UPDATED_BY = rdLpnEntity.UPDATED_BY;
                                            newrdLpnEntity.UPDATED_DATE = rdLpnEntity.UPDATED_DATE;
                                            rdLpnList_New.Add(newrdLpnEntity);

                                            // Status 20 marks the temporary row as matched, and
                                            // RDL_UDF7 records the new row's key. For formal
                                            // receipt ZC1 and new line L9, RDL_UDF7 becomes
                                            // "ZC1|L9".
                                            rdLpnEntity.MATCH_STATUS = 20;
                                            rdLpnEntity.RDL_UDF7 = newrdLpnEntity.RECEIPT_ID + "|" + newrdLpnEntity.LINE_ID;

                                            rdLpnRepo.Update(rdLpnEntity);
                                            // Each merged pallet adds its quantity to the formal
                                            // detail line; for example, 10 already palletized plus
                                            // a 4-unit pallet gives 14.
                                            rdetailEntity.PALLETIZED_QTY = rdetailEntity.PALLETIZED_QTY + rdLpnEntity.PALLETIZED_QTY;
                                            rdetailRepo.Update(rdetailEntity);

                                            LogEx.LogInfo("组织码盘信息完成");

                                            // Attachments of the temporary row (by FILEID or
                                            // RELATEMANUAL) are copied with a new GUID and
                                            // re-keyed to the new row. With warehouse W1, receipt
                                            // ZC1 and line L9, RELATED_KEY becomes "W1.ZC1_L9" and
                                            // RELATED_ID becomes "ZC1_L9".
                                            foreach (var attachment in attachmentAll.Where(q => q.RELATED_KEY == rdLpnEntity.FILEID || q.RELATED_KEY == rdLpnEntity.RELATEMANUAL).ToList())
                                            {
                                                var newAttachment = CommonMethod.MapData(attachment, new AttachmentEditDTO());
                                                newAttachment.GUID = Guid.NewGuid().ToString("N");
                                                newAttachment.RELATED_KEY = string.Format("{0}.{1}_{2}", whgid, newrdLpnEntity.RECEIPT_ID, newrdLpnEntity.LINE_ID);
                                                newAttachment.RELATED_ID = string.Format("{0}_{1}", newrdLpnEntity.RECEIPT_ID, newrdLpnEntity.LINE_ID);
                                                newAttachment.CREATED_DATE = DateTime.Now;
                                                newAttachment.TT_ID = user.TTID;
                                                newAttachment.CREATED_BY = user.UserID;
                                                newAttachment.CREATED_DATE = DateTime.Now;
                                                newAttachment.DOMAIN_NAME = "PUBLIC";
                                                attachmentList.Add(newAttachment);
                                            }

                                            LogEx.LogInfo("附件处理完成");

                                            // rdLpnEntity is one of the rdLpnList entities, so the
                                            // status set above counts here. A temporary receipt is
                                            // closed only after the iteration that matches its
                                            // last unmatched row.
                                            if (rdLpnList.Any() && rdLpnList.All(t => t.RECEIPT_ID != lsreceiptId || t.MATCH_STATUS == 20))
                                            {
                                                //更新临时订单状态
                                                var receiptEntity_up = receiptList.FirstOrDefault(t => t.RECEIPT_ID == lsreceiptId);

                                                // Already cancelled or closed temporary receipts
                                                // keep their status. Otherwise the header and all
                                                // its detail lines are closed.
                                                if (receiptEntity_up.RECEIPT_STATUS_SC != CommonStatus.Cancelled && receiptEntity_up.RECEIPT_STATUS_SC != CommonStatus.Closed)
                                                {
                                                    receiptEntity_up.RECEIPT_STATUS_SC = CommonStatus.Closed;
                                                    receiptEntity_up.CLOSED_DATE = DateTime.Now;
                                                    this.AutoFillModelData(receiptEntity_up);
                                                    foreach (receipt_detail rd_up in rdetailList.Where(q => q.RECEIPT_ID == lsreceiptId))
                                                    {
                                                        rd_up.RECEIPT_STATUS_SC = CommonStatus.Closed;
                                                        this.AutoFillModelData(rd_up);
                                                        rdetailRepo.Update(rd_up);
                                                    }
                                                }

                                                // The temporary receipt's process row, when present,
                                                // is marked complete with begin and end set to now.
                                                var rpmodel_up = processList.FirstOrDefault(q => q.RECEIPT_ID == lsreceiptId);
                                                if (rpmodel_up != null)
                                                {
                                                    rpmodel_up.PROCESS_STATUS = ProcessStatus.Complete;
                                                    rpmodel_up.EXECUTE_B_DATE = DateTime.Now;
                                                    rpmodel_up.EXECUTE_E_DATE = DateTime.Now;
                                                }
                                                LogEx.LogInfo("处理临时单据状态完成");
                                            }
                                        }
                                        catch (Exception exLpn)
                                        {
                                            LogEx.LogError(exLpn);
                                            // Any per-line failure is rethrown with the first
                                            // temporary receipt id and the inner message. The
                                            // catch around the transaction then turns it into the
                                            // returned message.
                                            throw new BusinessException(LsReceiptIds[0] + "," + WebUI.C.R("InboundInfoService_000147") + ":" + exLpn.Message);
                                        }
                                    }
                                }

                                LogEx.LogInfo("循环处理设备更新到正式单");
                                // Distinct is needed because a temporary receipt id repeats once
                                // per selected line; without it, equipment would be cloned several
                                // times.
                                foreach (var receiptId in LsReceiptIds.Distinct())
                                {
                                    // Temporary receipts with no equipment lines are skipped.
                                    if (!rdEqL_Dic.TryGetValue(receiptId, out var receiptEqList))
                                    {
                                        continue;
                                    }
                                    foreach (var item in receiptEqList)
                                    {
                                        //获取组装的pln
                                        var rdLpnList_temp = rdLpnList_New.Where(t => t.RDL_UDF01 == item.RECEIPT_ID && t.RDL_UDF02 == item.LINE_ID.ToString()).ToList();
                                        if (rdLpnList_temp.Count == 0)
                                        {
                                            continue;
                                        }
                                        // The clone moves to the formal receipt with the next free
                                        // equipment line number. Its status is set to the fixed
                                        // code "40".
                                        var receiptEq_Add = CommonMethod.MapData(item, new receipt_equipment_detail());
                                        receiptEq_Add.RECEIPT_ID = receiptEntity.RECEIPT_ID;
                                        receiptEq_Add.LINE_ID = equipmentdetailid;
                                        receiptEq_Add.EQIPMENT_STATUS = "40";
                                        receiptEq_Add.UPDATED_BY = user.UserID;
                                        receiptEq_Add.CREATED_BY = user.UserID;
                                        receiptEq_Add.UPDATED_DATE = DateTime.Now;
                                        receiptEq_Add.CREATED_DATE = DateTime.Now;
                                        rdEqList.Add(receiptEq_Add);
                                        // The copied LPN rows are re-pointed at the clone through
                                        // RDL_UDF03 to RDL_UDF06 (receipt, line, equipment id,
                                        // sequence number). RDL_UDF01 and RDL_UDF02 keep the
                                        // temporary link.
                                        rdLpnList_temp.ForEach(q =>
                                        {
                                            q.RDL_UDF03 = receiptEq_Add.RECEIPT_ID;
                                            q.RDL_UDF04 = receiptEq_Add.LINE_ID.ToString();
                                            q.RDL_UDF05 = receiptEq_Add.EQUIPMENT_ID;
                                            q.RDL_UDF06 = receiptEq_Add.SEQ_NO.ToString();
                                            q.UPDATED_BY = user.UserID;
                                            q.UPDATED_DATE = DateTime.Now;
                                        });

                                        // Incremented only after a clone is created, so formal
                                        // equipment line numbers stay contiguous.
                                        equipmentdetailid++;

                                        // EQUIPMENT_UDF10 "Y" is set on the temporary equipment
                                        // line that has just been cloned.
                                        item.EQUIPMENT_UDF10 = "Y";
                                        item.UPDATED_BY = user.UserID;
                                        item.UPDATED_DATE = DateTime.Now;

                                        LogEx.LogInfo("组织保存临时订单的附件信息到正式单");
                                        // Equipment attachments are copied the same way as LPN
                                        // attachments, keyed by warehouse, formal receipt and the
                                        // clone's line number.
                                        foreach (var attachment in attachmentAll.Where(q => q.RELATED_KEY == item.FILEID || q.RELATED_KEY == item.RELATEMANUAL).ToList())
                                        {
                                            var newAttachment = CommonMethod.MapData(attachment, new AttachmentEditDTO());
                                            newAttachment.GUID = Guid.NewGuid().ToString("N");
                                            newAttachment.RELATED_KEY = string.Format("{0}.{1}_{2}", whgid, receiptEq_Add.RECEIPT_ID, receiptEq_Add.LINE_ID);
                                            newAttachment.RELATED_ID = string.Format("{0}_{1}", receiptEq_Add.RECEIPT_ID, receiptEq_Add.LINE_ID);
                                            newAttachment.CREATED_DATE = DateTime.Now;
                                            newAttachment.TT_ID = user.TTID;
                                            newAttachment.CREATED_BY = user.UserID;
                                            newAttachment.CREATED_DATE = DateTime.Now;
                                            newAttachment.DOMAIN_NAME = "PUBLIC";
                                            attachmentList.Add(newAttachment);
                                        }
                                    }
                                }

                                LogEx.LogInfo("组织数据完成开始保存码盘设备信息");
                                // New LPN rows are added only now, after the equipment pass has
                                // finished writing their RDL_UDF03 to RDL_UDF06 links.
                                if (rdLpnList_New.Count > 0)
                                {
                                    uow.DataContext.receipt_detail_lpn.AddRange(rdLpnList_New);
                                }
                                if (rdEqList.Count > 0)
                                {
                                    // The equipment status handling receives the clones before
                                    // they are added to the context, within the same unit of work
                                    // and transaction.
                                    SaveReceiptEquiomentStatus(rdEqList, unityContainer, uow);
                                    uow.DataContext.receipt_equipment_detail.AddRange(rdEqList);
                                }

                                // The formal receipt's process row is passed to the detail-status
                                // calculation below.
                                var rpmodel_Zc = processRepo.GetByID(ZcReceiptId);

                                var processListAll = prListRepo.GetByQuery(s => s.RECEIPT_ID == ZcReceiptId).OrderBy(o => o.SEQ_NO).ToList();
                                // Steps are ordered by SEQ_NO so the palletizing step can act as
                                // the boundary between completed and open steps.
                                var rpmodel = processListAll.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                                if (rpmodel != null)
                                {
                                    // The palletizing step reopens as processing. Its end date is
                                    // cleared and its begin date is kept when already set.
                                    rpmodel.PROCESS_STATUS = ProcessStatus.Processing;
                                    rpmodel.EXECUTE_E_DATE = null;
                                    rpmodel.EXECUTE_B_DATE = rpmodel.EXECUTE_B_DATE == null ? DateTime.Now : rpmodel.EXECUTE_B_DATE;
                                    this.AutoFillModelData(rpmodel);
                                }
                                // Every step before palletizing is marked complete. The rpmodel
                                // null test makes this loop empty when no palletizing step exists.
                                // EXECUTE_E_DATE was cleared above, so the end date always becomes
                                // now.
                                foreach (var item in processListAll.Where(o => rpmodel != null && o.SEQ_NO < rpmodel.SEQ_NO))
                                {
                                    item.PROCESS_STATUS = ProcessStatus.Complete;
                                    item.EXECUTE_B_DATE = rpmodel.EXECUTE_B_DATE == null ? DateTime.Now : rpmodel.EXECUTE_B_DATE;
                                    item.EXECUTE_E_DATE = rpmodel.EXECUTE_E_DATE == null ? DateTime.Now : rpmodel.EXECUTE_E_DATE;
                                    this.AutoFillModelData(item);
                                }

                                //重算单据详情状态
                                rdetailEntity.RECEIPT_STATUS_SC = inboundCommonMethod.GetReceiptDetailStatus(ZcReceiptId, rdetailEntity.LINE_ID, unityContainer, rdetailEntity, rpmodel_Zc);

                                //更新正式单的流程状态
                                receiptEntity.receipt_process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(ZcReceiptId, receiptEntity.receipt_process.RECEIPT_OPERATION_FLOW, processListAll, "IN");

                                // The formal receipt is marked partly palletized whatever its
                                // earlier status was.
                                receiptEntity.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                // The unit of work saves the pending changes first, and then the
                                // database transaction is committed.
                                uow.Commit(true);
                                tran.Commit();

                                LogEx.LogInfo("更新正式单据流程状态完成");
                                // Attachments are saved on a background task only after the
                                // commit, so their outcome does not change the returned value. The
                                // user session id is captured here and restored inside the task,
                                // so the service call runs under the same user.
                                if (attachmentList.Count > 0)
                                {
                                    //保存附件信息
                                    var userssid = UserContext.GetUserSessionID();
                                    new ScopedTask(() =>
                                    {
                                        UserContext.SetContext(userssid);
                                        SCMConfigrationClinet.GetInstance().SaveAttachmentSet(attachmentList);
                                    }).Start();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Pending changes in the unit of work are discarded before
                                // rollback. The exception message is returned rather than thrown.
                                uow.Reset();
                                tran.Rollback();
                                LogEx.LogError(ex);
                                errMsg = ex.Message;
                                return errMsg;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures before the transaction opens, such as failed validations or
                        // lookups, are logged and rethrown unchanged.
                        LogEx.LogError(ex);
                        throw;
                    }
                }
                finally
                {

                }
            }
            // An empty string signals success to the caller.
            return string.Empty;
        }
    }
}
