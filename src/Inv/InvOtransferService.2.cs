/*
 * Builds and validates the detail lines of an otransfer order, and reverses its confirmed and
 * cost-checked stages. CreateDetails checks each incoming detail DTO against the header's owner
 * and SKU-owner fields. It fills SKU names, packs and units from the owner cache and the pack
 * table, defaults quantities and status, then maps and inserts every line in one commit. SetData
 * binds the order that SetBilling, CancelConfirm and CancelCostCheck read through _order, and
 * resets the process state, so it has to run before them. CancelConfirm posts negated inventory
 * movements for confirmed picks and returns their lines to allocated states; CancelCostCheck
 * undoes the cost check and, for some receivables, sends a freeze request through the message
 * client first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using


 SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using


 Quantum.FrameWorkCore;
using


 Quantum.FrameWorkCore.Log;
using



 SCM.WMS7.DTO;

using SCM.WMS7.DTO.Edit;
using System.Data.SqlClient;
using System.Data;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Gss;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Print.InvOtransfer;
using Panda.DynamicWepApi;
using System.ServiceModel;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.HttpHelper;

using Quantum.FrameWorkCore.Configuration.ConfigurationManagers;
using SCM.Message.Worker.Service;
using SCM.Message.DTO.MessageAPI;
using Quantum.FrameWorkCore.Rabbit;
using Quantum.FrameWorkCore.DomainDatas;
using Quantum.Applications.Enum;
using SCM.WMS7.DTO.Map;
using SCM.WMS7.Service.OperationLog;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.UDF.Map;
using SCM.Contract.Message.QueueNames;
using SCM.WMS7.Service.UDF;
using SCM.WMS7.Proxy.ThirdParty;

using SCM.WMS7.DTO.Print.Otransfer;
using SCM.Contract.Message;
using Quantum.FrameWorkCore.NPOI;
using System.Net.Mail;
using SCM.Contract.Log.DTO;
using SCM.WMS7.Service.Print.DTO;
namespace SCM.WMS7.Service.Inv
{
   public partial class InvOtransferService : SCM.WMS7.Service.IService.IIInvOtransferService
    {
        /// <summary>
        /// Any invalid line throws BusinessException before anything is added to the context, so
        /// either all lines are inserted or none; the DTO items are changed in place (LINE_ID,
        /// names, packs, units, status, target quantity) before mapping.
        /// </summary>
        private void CreateDetails(SCM.WMS7.DTO.Edit.InvOtransferEditDTO otransferDto, List<SCM.WMS7.DTO.Edit.InvOtransferDetailEditDTO> details)
        {
            // Line numbers follow position: a LINE_ID of 0 takes the current position and a
            // nonzero LINE_ID is kept, so items sent as 0, 5, 0 become 1, 5, 3.
            decimal lineId = 1;
            var ownerId = otransferDto.OWNER_ID;
            var toOwnerId = otransferDto.TO_OWNER_ID;
            var packIds = details.Select(s => s.PACK_ID).Distinct().RemoveNull().ToList();
            // Packs are preloaded for the source PACK_IDs supplied by the caller. A pack not in
            // this list, such as one filled in later from the SKU or a TO_PACK_ID, is loaded on
            // lookup.
            var packs = _repo.GetByQuery<SCM.WMS7.Model.Models.pack>(q => packIds.Contains(q.PACK_ID), true, false).ToList();
			
			List<SCM.WMS7.Model.Models.inv_otransfer_detail> detailss = new List<SCM.WMS7.Model.Models.inv_otransfer_detail>();
            foreach (var item in details)
            {
                item.LINE_ID = item.LINE_ID == 0 ? lineId : item.LINE_ID;
                lineId++;

                // The owner check applies only when both the header and the line give an owner; if
                // either is empty the line passes. The TO_OWNER_ID check below works the same way.
                if (!string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(item.OWNER_ID) && !item.OWNER_ID.Equals(ownerId))
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000179"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.OWNER_ID, ownerId));

                if (!string.IsNullOrEmpty(toOwnerId) && !string.IsNullOrEmpty(item.TO_OWNER_ID) && !item.TO_OWNER_ID.Equals(toOwnerId))
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000180"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.TO_OWNER_ID, toOwnerId));

                // A line must change owner or SKU. Two nulls also compare equal, so a line with no
                // owners and no SKUs on either side is rejected here.
                if (item.OWNER_ID == item.TO_OWNER_ID && item.SKU_ID == item.TO_SKU_ID)
                {
                    throw new BusinessException(string.Format(C.R("Inv_000181"), item.OWNER_ID, item.TO_OWNER_ID, item.SKU_ID, item.TO_SKU_ID));
                }
                // Unlike the owner checks, a nonempty line SKU owner must equal the header's even
                // when the header's is empty; an empty line value is taken from the header
                // instead.
                if (!string.IsNullOrEmpty(item.SKU_OWNER_ID))
                {
                    if (!item.SKU_OWNER_ID.Equals(otransferDto.SKU_OWNER_ID))
                    {
                        throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000182"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_OWNER_ID, otransferDto.SKU_OWNER_ID));
                    }
                }
                else
                {
                    item.SKU_OWNER_ID = otransferDto.SKU_OWNER_ID;
                }
                if (!string.IsNullOrEmpty(item.TO_SKU_OWNER_ID))
                {
                    if (!item.TO_SKU_OWNER_ID.Equals(otransferDto.TO_SKU_OWNER_ID))
                    {
                        throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000183"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.TO_SKU_OWNER_ID, otransferDto.TO_SKU_OWNER_ID));
                    }
                }
                else
                {
                    item.TO_SKU_OWNER_ID = otransferDto.TO_SKU_OWNER_ID;
                }
                // A zero or negative transfer quantity is rejected. PACK_FACTOR may be zero, which
                // later means no conversion, but not negative.
                if (CommonMethod.GetDecValue(item.OTRANSFER_QTY) <= 0)
                {
                    throw new BusinessException(string.Format("{0},{1},{2}", item.OTRANSFER_ID, item.LINE_ID.ToString(), C.R("Inv_000162")));
                }
                if (CommonMethod.GetDecValue(item.PACK_FACTOR) < 0)
                {
                    throw new BusinessException(string.Format("{0},{1},{2}", item.OTRANSFER_ID, item.LINE_ID.ToString(), C.R("Inv_000184")));
                }
                // 商品基本资料
                if (!string.IsNullOrEmpty(item.SKU_ID))
                {
                    // SKU_OWNER_ID was filled from the header above, so OWNER_ID is used only when
                    // both the line and the header leave the SKU owner empty.
                    var skuOwnerId = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
                    var sku = _cacheOwner.GetSku(skuOwnerId, item.SKU_ID);
                    if (sku != null)
                    {
                        item.SKU_NAME = sku.SKU_NAME;
                        // A pack sent by the caller wins over the SKU's default pack.
                        if (string.IsNullOrEmpty(item.PACK_ID))
                        {
                            item.PACK_ID = sku.PACK_ID;
                        }
                    }
                    else
                    {
                        throw new BusinessException(string.Format("{0},{1},{2},{3},{4}", item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID, C.R("Inv_000165"), C.R("Inv_000166")));
                    }
                }

                // The target SKU is handled like the source SKU, with the TO_ owner fields and its
                // own error message.
                if (!string.IsNullOrEmpty(item.TO_SKU_ID))
                {
                    var skuOwnerId = string.IsNullOrEmpty(item.TO_SKU_OWNER_ID) ? item.TO_OWNER_ID : item.TO_SKU_OWNER_ID;
                    var sku = _cacheOwner.GetSku(skuOwnerId, item.TO_SKU_ID);
                    if (sku != null)
                    {
                        item.TO_SKU_NAME = sku.SKU_NAME;
                        if (string.IsNullOrEmpty(item.TO_PACK_ID))
                        {
                            item.TO_PACK_ID = sku.PACK_ID;
                        }
                    }
                    else
                    {
                        throw new BusinessException(string.Format("{0},{1},{2},{3},{4}", item.OTRANSFER_ID, item.LINE_ID.ToString(), item.TO_SKU_ID, C.R("Inv_000185"), C.R("Inv_000166")));
                    }
                }
                if (!string.IsNullOrEmpty(item.PACK_ID))
                {
                    // An id that is in neither the preloaded list nor the database fails the line
                    // with the missing-pack message.
                    SCM.WMS7.Model.Models.pack pack = packs.FirstOrDefault(f => f.PACK_ID == item.PACK_ID) ?? _repo.GetByQuery<SCM.WMS7.Model.Models.pack>(q => q.PACK_ID == item.PACK_ID, true, false).FirstOrDefault();
                    if (pack != null)
                    {
                        List<SCM.WMS7.Model.Models.pack_detail> packDetail = pack.pack_detail.ToList();
                        if (packDetail != null)
                        {
                            // With no unit given, the first pack detail row supplies UOM_ID,
                            // EA_UOM_ID and PACK_QTY. With a unit given, only a matching row fills
                            // them, and a unit with no matching row is left as sent without an
                            // error.
                            if (string.IsNullOrEmpty(item.UOM_ID))
                            {
                                SCM.WMS7.Model.Models.pack_detail p = packDetail.FirstOrDefault();
                                if (p != null)
                                {
                                    item.UOM_ID = p.UOM_ID;
                                    item.EA_UOM_ID = p.UOM_ID;
                                    item.PACK_QTY = p.PACK_QTY;
                                }
                            }
                            else
                            {
                                SCM.WMS7.Model.Models.pack_detail p = packDetail.FirstOrDefault(f => f.UOM_ID == item.UOM_ID);
                                if (p != null)
                                {
                                    item.UOM_ID = p.UOM_ID;
                                    item.EA_UOM_ID = p.UOM_ID;
                                    item.PACK_QTY = p.PACK_QTY;
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new BusinessException(string.Format("{0},{1},{2},{3},{4}", item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID, C.R("Inv_000186"), C.R("Inv_000166")));
                    }
                }
                // The target pack is only checked for existence; unlike the source pack, none of
                // its units are copied onto the line. The error text carries SKU_ID, not
                // TO_SKU_ID.
                if (!string.IsNullOrEmpty(item.TO_PACK_ID))
                {
                    SCM.WMS7.Model.Models.pack pack = packs.FirstOrDefault(f => f.PACK_ID == item.TO_PACK_ID) ?? _repo.GetByQuery<SCM.WMS7.Model.Models.pack>(q => q.PACK_ID == item.TO_PACK_ID, true, false).FirstOrDefault();
                    if (pack == null)
                    {
                        throw new BusinessException(string.Format("{0},{1},{2},{3},{4}", item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID, C.R("Inv_000187"), C.R("Inv_000166")));
                    }

                }
                if (item.OTRANSFER_STATUS_SC == 0)
                {
                    item.OTRANSFER_STATUS_SC = DTO.Enum.InvOtransferStatus.New;
                }
                //验证数据
                var result = item.ToValidate(true);
                // Validation runs after the defaults above are filled in, so filled fields such as
                // SKU_NAME, PACK_ID and UOM_ID are what gets checked. All failing fields are
                // joined into one message.
                if (!result.IsValid)
                {
                    throw new BusinessException(string.Join(",", result.Validators.Select(s => C.R(s.Field) + s.ErrorMessage).ToArray()));
                }

                // A nonzero target quantity from the caller is kept. Otherwise it is the source
                // quantity times PACK_FACTOR rounded to 6 places, e.g. 3 × 2.5 = 7.5, or the
                // source quantity itself when the factor is 0.
                if (CommonMethod.GetDecValue(item.TO_OTRANSFER_QTY) == 0)
                {
                    if (CommonMethod.GetDecValue(item.PACK_FACTOR) > 0)
                    {
                        item.TO_OTRANSFER_QTY = Math.Round(CommonMethod.GetDecValue(item.OTRANSFER_QTY) * CommonMethod.GetDecValue(item.PACK_FACTOR), 6);
                    }
                    else
                    {
                        item.TO_OTRANSFER_QTY = CommonMethod.GetDecValue(item.OTRANSFER_QTY);
                    }
                }

                var detail = new inv_otransfer_detail();
                detail = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<SCM.WMS7.DTO.Edit.InvOtransferDetailEditDTO, inv_otransfer_detail>(item);
                detail.AutoFillModelData(_unity, true, true);
                // The warehouse comes from the service's current warehouse model, not from the
                // DTO.
                detail.WH_ID = _whModel.WH_GID;
                // ORIGINAL_QTY records the quantity the line was created with.
                detail.ORIGINAL_QTY = detail.OTRANSFER_QTY;
                detail.ConvertNULL(true);
                detailss.Add(detail);
            }
            // An empty detail list leaves the context untouched and commits nothing.
            if (detailss.Any())
            {
                _unitofWork.DataContext.inv_otransfer_detail.AddRange(detailss);
                _unitofWork.Commit();
            }
        }
        /// <summary>
        /// A nonzero specstatus replaces the order's own status as the starting status.
        /// _hasGenBilling is reset so that SetBilling reloads billing rows for the new order.
        /// Setting SYS-10054 for the order's owner with value N turns _ischeckdiff off; any other
        /// value leaves the field as it was.
        /// </summary>
        public void SetData(SCM.WMS7.Model.Models.inv_otransfer order, int specstatus = 0)
        {
            this._order = order;
          
            this._hasGenBilling = false;
            ResetProcess(specstatus == 0 ? (this._order != null ? this._order.OTRANSFER_STATUS_SC : 0) : specstatus);
            SCM.WMS7.Model.Models.owner_work_setting setting1 = CacheMethod.GetSetting("SYS-10054", order.OWNER_ID, _unity);
            if (setting1 != null)
            {
                if (setting1.VALUE == "N") { _ischeckdiff = false; }
            }
        }
        /// <summary>
        /// Called from SetData for each new order, so process objects from a previous order are not
        /// carried over.
        /// </summary>
        private void ResetProcess(int orgStatus)
        {
            this._orgStatus = orgStatus;
            this._process = null;
            this._prevProcess = null;
        }
        /// <summary>
        /// Payables and receivables are loaded only for a billed order (IS_BILLING "Y"), matched on
        /// business type "Otransfer" and this order's id. Otherwise both are empty lists.
        /// _hasGenBilling marks them as loaded until SetData clears it.
        /// </summary>
        private void SetBilling()
        {
            if (this._order.IS_BILLING == "Y")
            {
                this._payables = _repo.GetByQuery<SCM.WMS7.Model.Models.billing_payable>(n => n.BILLING_BUSINESS_TYPE_SC == "Otransfer" && n.BILLING_ORDER_ID == this._order.OTRANSFER_ID, true, false);
                this._receivables = _repo.GetByQuery<SCM.WMS7.Model.Models.billing_receivable>(n => n.BILLING_BUSINESS_TYPE_SC == "Otransfer" && n.BILLING_ORDER_ID == this._order.OTRANSFER_ID, true, false);
            }
            else
            {
                this._payables = new List<SCM.WMS7.Model.Models.billing_payable>();
                this._receivables = new List<SCM.WMS7.Model.Models.billing_receivable>();
            }
            this._hasGenBilling = true;
        }
        
        /// <summary>
        /// 取消确认
        /// </summary>
        public void CancelConfirm()
        {
            // Every quantity sent to the inventory call is multiplied by this value, so a pick of
            // 10 is posted as -10, reversing the movement.
            int surplusChange = -1;

            int confirmStatus = DTO.Enum.InvOtransferStatus.Confirmed;
            CheckExist();
            // Only PartConfirmed and Confirmed orders can be cancelled.
            CheckOrderStatus(new int[] { DTO.Enum.InvOtransferStatus.PartConfirmed, confirmStatus });
            CheckInventoryNoChange();
            CheckBilling();
            // Only picks in Confirmed status are reversed; other picks of a part-confirmed order
            // stay as they are. Grouping by LINE_ID lets each detail line be updated once per
            // group.
            var pickDetails = PickDetails.Where(n => n.OTRANSFER_STATUS_SC == confirmStatus);
            var pickDetailGroup = pickDetails.GroupBy(n => n.LINE_ID);
            #region 取消确认
            // Source and target lots are both collected, so a single query loads every lot
            // attribute needed below.
            var lots = new List<string>();
            foreach (var pick in pickDetails)
            {
                lots.Add(pick.LOT);
                lots.Add(pick.TO_LOT);
            }
            var lotAttrs = _repo.GetByQuery<SCM.WMS7.Model.Models.lot_attribute>(n => lots.Contains(n.LOT), true, false);
            SCM.WMS7.Service.Common.InvTransRecord invTransProcessor = _unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
            foreach (var item in pickDetailGroup)
            {
                var detail = Details.First(n => n.LINE_ID == item.Key);
                foreach (var pick in item)
                {
                    // First throws when a pick's LOT or TO_LOT has no attribute row, which stops
                    // the cancellation at that pick.
                    var lot = lotAttrs.First(n => n.LOT == pick.LOT);
                    var toLot = lotAttrs.First(n => n.LOT == pick.TO_LOT);
                    // The mapped pickDetail, not pick, carries the negated quantities into the
                    // inventory call; pick's own quantities feed the cancel record and the detail
                    // totals below.
                    var pickDetail = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<SCM.WMS7.Model.Models.inv_otransfer_opick_detail, SCM.WMS7.Model.Models.inv_otransfer_opick_detail>(pick);
                    pickDetail.OTRANSFER_QTY = pick.OTRANSFER_QTY * surplusChange;
                    pickDetail.TO_OTRANSFER_QTY = pick.TO_OTRANSFER_QTY * surplusChange;
                    invTransProcessor.ExecuteSpInventory(_unitofWork, pickDetail, "inv_otransfer_opick_detail",
                        "N", DTO.Enum.InvOperationType.TransferConfirm, pickDetail.OTRANSFER_QTY.GetValueOrDefault());

                    invTransProcessor.SaveCancelOtransferInvTrans(_unity, _unitofWork, pick, lot, toLot);
                    // Confirmed quantity moves back to allocated. For a line with 0 allocated and
                    // 4 confirmed, cancelling a pick of 4 leaves 4 allocated and 0 confirmed.
                    detail.OTRANSFER_ALLOCATED_QTY = detail.OTRANSFER_ALLOCATED_QTY + pick.OTRANSFER_QTY;
                    detail.OTRANSFER_CONFIRM_QTY = detail.OTRANSFER_CONFIRM_QTY - pick.OTRANSFER_QTY;
                    // The pick goes back to New and its target lot fields are cleared.
                    pick.OTRANSFER_STATUS_SC = DTO.Enum.InvOtransferStatus.New;
                    pick.TO_KEY_LOT = null;
                    pick.TO_LOT = null;
                }
                var details = PickDetails.Where(x => x.LINE_ID == item.Key).ToList();
                // The line becomes Allocated when all its picks sum to the line quantity (picks 6
                // and 4 on a line of 10) and PartAllocated otherwise. The sum covers every pick of
                // the line, not only the ones reversed here.
                detail.OTRANSFER_STATUS_SC = details.Sum(n => n.OTRANSFER_QTY) == detail.OTRANSFER_QTY ? DTO.Enum.InvOtransferStatus.Allocated : DTO.Enum.InvOtransferStatus.PartAllocated;
                // Each line group is committed on its own, so a failure on a later group leaves
                // earlier groups already reversed.
                _unitofWork.Commit();
            }
            _unitofWork.Commit();
            #endregion
            // The confirmer and confirmation date are cleared before the order status is updated.
            _order.OTRANSFER_CONFIRM_BY = null;
            _order.OTRANSFER_CONFIRM_DATE = null;
            UpdateOrderStatus(confirmStatus);

            // The status name for the log comes from the OTransferStatus code list; the numeric
            // status is used when the code is missing.
            var statusDic = SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity, null);


            this._operationLogProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo()
            {
                BussnessId = _order.OTRANSFER_ID,
                OperationModule = OperationLog.OperationModule.OTRANSFER,
                OperationLog = "#取消##" + (statusDic.ContainsKey(confirmStatus.ToString()) ? statusDic[confirmStatus.ToString()] : confirmStatus.ToString()) + "#"
            });
            this._unitofWork.Commit();
            // The cancel message is sent only after the commit, and a failed send is only logged,
            // so the cancellation stands even if the message fails.
            try
            {
                SendCancelMessage();
            }
            catch(Exception ex)
            {
                LogEx.LogInfo(C.R("Inv_000188") + ex.Message);
            }
            
        }
        /// <summary>
        /// Returns IS_OK "Y" only when every step succeeds; any exception is rethrown to the
        /// caller.
        /// </summary>
        public SyncResult CancelCostCheck()
        {
            try
            {
                int costCheckStatus = DTO.Enum.InvOtransferStatus.CostCheck;
                Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginInfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                CheckExist();
                // Cancelling is allowed from CostCheck or Allocated.
                CheckOrderStatus(new int[] { costCheckStatus, DTO.Enum.InvOtransferStatus.Allocated });
                CheckFlow(costCheckStatus);

                SCM.WMS7.Model.Models.billing_receivable receivable = null;
                SCM.WMS7.Model.Models.billing_payable payable = null;
                // CostCheckBilling fills receivable and payable through ref. When it returns
                // false, the order is marked as not billed instead of sending a freeze request.
                if (CostCheckBilling(ref receivable, ref payable))
                {
                    #region 申请冻结费用
                    // Only a receivable with STATUS 30 sends the request. The payload is a JSON
                    // string array, and the warehouse entry is the part of WH_ID after its last
                    // '.', so "A.B.C" gives "C".
                    if (receivable != null && receivable.STATUS == 30)
                    {
                        var msg = SCMMessageClinet.GetInstance().ExcuteEvent(string.Empty,
                            C.R("Processor_BillingVoucher_000018"),
                            loginInfo.TTID,
                            JsonConvert.JsonSerializer(new string[] {
                                _order.OMS_TRANSFER_ID,
                                C.R("Processor_BillingVoucher_000025"),
                                _order.OTRANSFER_ID,
                                receivable.TOTAL_CONTRACT_CHARGE.ToString(),
                                _order.WH_ID.Split('.').LastOrDefault(),
                                receivable.CHARGE_OBJECT_ID,receivable.CHARGE_OBJECT_NAME,
                                C.R("Processor_BillingVoucher_000019"),
                                loginInfo.UserID
                            }, false));
                        // A null reply skips both the failure path and the OTR_UDF8 change. A
                        // reply with Flag false logs a failed CancelDeduction and throws before
                        // any status change.
                        if (msg != null)
                        {
                            if (!msg.Flag)
                            {
                                _operationLogProcessor.Log(new OperationInfo()
                                {
                                    BussnessId = this._order.OTRANSFER_ID,
                                    Status = OperationLog.OperationStatus.Failure,
                                    OperationModule = OperationLog.OperationModule.OTRANSFER,
                                    Operation = OperationLog.Operation.CancelDeduction,
                                });
                                throw new BusinessException(C.R("Processor_BillingVoucher_000020") + msg.Msg.ToString());
                            }

                            // OTR_UDF8 is set to "N" only after the message service accepted the
                            // request.
                            this._order.OTR_UDF8 = "N";
                            this._operationLogProcessor.Log(new OperationInfo()
                            {
                                BussnessId = this._order.OTRANSFER_ID,
                                OperationModule = OperationModule.OTRANSFER,
                                Operation = OperationLog.Operation.CancelDeduction
                            });
                        }
                    }
                    #endregion
                }
                else
                {
                    this._order.IS_BILLING = "N";
                }
                // The status update, invoice deletion and log entry are saved together by the
                // single commit below.
                UpdateOrderStatus(costCheckStatus);

                DeleteInvoice();

                var statusDic = SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity, null);
                this._operationLogProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo()
                {
                    BussnessId = this._order.OTRANSFER_ID,
                    OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.OTRANSFER,
                    OperationLog = "#取消##" + (statusDic.ContainsKey(costCheckStatus.ToString()) ? statusDic[costCheckStatus.ToString()] : costCheckStatus.ToString()) + "#"
                });
                _unitofWork.Commit();
              
            }
            catch (Exception ex)
            {
               
                throw ex;
            }
            // The success result is built only after the commit; on any exception control leaves
            // through the catch.
            return new SyncResult()
            {
                IS_OK = "Y",
                ERROR_MSG = C.R("Inbound_000208")
            };
        }
    }
}
