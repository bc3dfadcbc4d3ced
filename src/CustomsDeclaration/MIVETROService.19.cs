/*
 * Handles manual palletizing of inbound receipt lines and the deletion of those pallet rows, plus
 * setup helpers for picking by carton. SaveManualPalletized collects validation messages and stops
 * if there are any. Otherwise it resolves a palletized rule, builds a receipt_detail_lpn row from
 * lot, detail and DTO data, raises the detail's palletized total and status, inserts or updates
 * the pallet record, and commits once. DeletePalletizedDetail reverses this line by line and
 * recomputes the receipt total. The picking members share cached fields (_ssid,
 * _allPickTaskDetails, _canPickTaskData, _cartonNo), and SetCatonNo must run before
 * AllPickTaskDetails, which reads _canPickTaskData.
 */
using Quantum.FrameWorkCore.HTMLCEx;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Model.Class;
using SCM.WMS7.Service.Class;
using SCM.WMS7.DTO.Qualify;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using Quantum.Framework.Log.File;
using Quantum.Framework.WebApp.Upload;
using Quantum.FrameWorkCore.UserSession.Session;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WMS7;
using SCM.WMS7.Service.Common.Event;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.Framework.Log;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, SCM.WMS7.Service.IService.IMLILYService
    {
        #region 码盘
        /// <summary>
        /// 保存手工码盘信息
        /// </summary>
        /// <returns></returns>
        public string SaveManualPalletized(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO, string id, string isCheckFlow = "Y", string api = "N")
        {
            // The line id becomes a decimal so it can be compared with the decimal LINE_ID of
            // receipt_detail in the query below.
            var queryobj = new { id = id, lineid = Convert.ToDecimal(receiptdetailLpnEditDTO.RECEIPT_LINE_ID) };
            // Gathers validation messages, each ending in ";". A non-empty value returns before
            // any write, so a successful save returns an empty string.
            string checkInfo = String.Empty;

            var skurepository = _unity.Resolve<CrudRepository<sku>>();
            var packrepository = _unity.Resolve<CrudRepository<pack>>();
            var pack_detailrepository = _unity.Resolve<CrudRepository<pack_detail>>();
            var receiptrepository = _unity.Resolve<CrudRepository<receipt>>();
            var receiptdetailrepository = _unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptdetaillotrepository = _unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var receiptdetaillpnrepository = _unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptprocessrepository = _unity.Resolve<CrudRepository<receipt_process>>();
            var palletized_rulerepository = _unity.Resolve<CrudRepository<palletized_rule>>();
            var ownerrepository = _unity.Resolve<CrudRepository<owner>>();
            var common = _unity.Resolve<InboundCommonMethod>();
            var func = _unity.Resolve<InboundFunction>();
            var lpnrepository = _unity.Resolve<CrudRepository<lpn>>();

            var config = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();

            receipt receiptEntity = new receipt();
            receiptEntity = receiptrepository.GetByID(queryobj.id);

            receipt_process receiptprocessEntity = new receipt_process();
            receiptprocessEntity = receiptprocessrepository.GetByID(queryobj.id);

            // The receipt's process settings must require palletizing. Otherwise the message is
            // added and the remaining checks still run.
            if (!receiptprocessEntity.IS_RECEIPT_PALLETIZED.Equals("Y"))
            {
                checkInfo = checkInfo + C.R("订单不需要码盘") + ";";
            }

            //判断订单状态
            if (isCheckFlow.Equals("Y"))
            {
                // Status-check failures are caught and added as text, so the caller gets every
                // validation problem in one message. The check runs only when isCheckFlow is "Y".
                try
                {
                    func.CheckReceiptStatus(_unity, receiptEntity.RECEIPT_ID, ReceiptStep.Palletized);
                }
                catch (Exception ex)
                {
                    checkInfo += ex.Message;
                }
            }
            // A receipt still in New status is rejected when its process includes an arrival step.
            if (receiptEntity.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New) && receiptprocessEntity.IS_RECEIPT_ARRIVAL.Equals("Y"))
            {
                checkInfo = checkInfo + C.R("订单还未到货") + ";";
            }

            palletized_rule palletized_ruleEntity = null;

            // Loaded with AsNoTracking, so the quantity and status changes made to this object
            // below are written by the PalletizedUpdateReceiptDetail call, not by change tracking.
            var receiptdetailEntity = _unitofWork.DataContext.receipt_detail.AsNoTracking().Where(w => w.RECEIPT_ID == queryobj.id && w.LINE_ID == queryobj.lineid).FirstOrDefault();
            if (receiptdetailEntity == null)
            {
                // Returns only this message, dropping any collected earlier.
                return C.R("未查询到码盘的订单明细信息") + ";";
            }

            // Owner, related owner and SKU in the DTO are checked only when supplied. Empty values
            // skip the comparison.
            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.OWNER_ID) && receiptdetailEntity.OWNER_ID != receiptdetailLpnEditDTO.OWNER_ID)
            {
                checkInfo = checkInfo + C.R("货主与当前单据货主不匹配") + ";";
            }

            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.SKU_OWNER_ID) && receiptdetailEntity.SKU_OWNER_ID != receiptdetailLpnEditDTO.SKU_OWNER_ID)
            {
                checkInfo = checkInfo + C.R("关联货主与当前单据货主不匹配") + ";";
            }

            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.SKU_ID) && receiptdetailEntity.SKU_ID != receiptdetailLpnEditDTO.SKU_ID)
            {
                checkInfo = checkInfo + C.R("货品与当前明细货品不匹配") + ";";
            }

            if (!string.IsNullOrEmpty(checkInfo))
            {
                return checkInfo;
            }

            //规则
            var skuEntity = CommonMethod.GetSku(_unity,receiptdetailEntity.SKU_OWNER_ID, receiptdetailEntity.SKU_ID);

            // The SKU's own palletized rule wins. The owner's rule is used only when the SKU has
            // none or it cannot be loaded.
            var rule = CacheMethod.GetSkuRule(receiptdetailEntity.SKU_OWNER_ID, receiptdetailEntity.SKU_ID, _unity);
            if (rule != null && !string.IsNullOrEmpty(rule.PALLETIZED_RULE_ID))
            {
                palletized_ruleEntity = palletized_rulerepository.GetByID(rule.PALLETIZED_RULE_ID);
            }
            
            if (palletized_ruleEntity == null)
            {
                var owner = ownerrepository.GetByID(receiptEntity.OWNER_ID);
                if (owner != null && !string.IsNullOrEmpty(owner.PALLETIZED_RULE_ID))
                {
                    palletized_ruleEntity = palletized_rulerepository.GetByID(owner.PALLETIZED_RULE_ID);
                }
            }

            try
            {
                // A number is generated only when a rule exists and its field is not "N/A", using
                // the field name as the sequence key. Otherwise it is "".
                var resultNumber = palletized_ruleEntity != null && !palletized_ruleEntity.PALLETIZED_FIELD_SC.Equals("N/A") ? WorkContextExtensions.CR(_unity, _nextNumberGenService).GenNextNumStr(palletized_ruleEntity.PALLETIZED_FIELD_SC, config) : "";

                var packEntity = pack_detailrepository.GetByID(receiptdetailEntity.PACK_ID, "1");

                receipt_detail_lpn receiptdetaillpnEntity = null;
                // The pallet row is built by mapping onto one object in order: the lot row (if
                // found), then the receipt detail, then the DTO.
                receipt_detail_lot receiptdetaillotEntity = receiptdetaillotrepository.GetByID(queryobj.id, Convert.ToDecimal(receiptdetailLpnEditDTO.RECEIPT_LINE_ID));

                if (receiptdetaillotEntity != null)
                {
                    receiptdetaillpnEntity = receiptdetaillotEntity.MapData<receipt_detail_lot, receipt_detail_lpn>(new receipt_detail_lpn());
                }

                receiptdetaillpnEntity = receiptdetailEntity.MapData<receipt_detail, receipt_detail_lpn>(receiptdetaillpnEntity == null ? new receipt_detail_lpn() : receiptdetaillpnEntity);
                receiptdetaillpnEntity = receiptdetailLpnEditDTO.MapData<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(receiptdetaillpnEntity);

                // Inbound ("IN") lot attribute defaults are applied after all three mappings.
                CommonMethod.SetLotAttrDefault(_unity, receiptdetaillpnEntity, "IN", receiptdetaillpnEntity.SKU_OWNER_ID, receiptdetaillpnEntity.OWNER_ID, receiptdetaillpnEntity.SKU_ID);

                // Quantity and line id are set from the DTO explicitly, whatever the mappings
                // left.
                receiptdetaillpnEntity.PALLETIZED_QTY = receiptdetailLpnEditDTO.PALLETIZED_QTY;

                receiptdetaillpnEntity.LINE_ID = receiptdetailLpnEditDTO.LINE_ID;

                #region LINE_ID为0
                decimal dec;
                // An empty line id, or one that parses to zero, gets a new number from the
                // "RECEIPT_DETAIL_LPN" sequence. For example, "0" or "0.00" is replaced, while
                // "12" and non-numeric text are kept.
                receiptdetaillpnEntity.LINE_ID = string.IsNullOrEmpty(receiptdetaillpnEntity.LINE_ID) || ((decimal.TryParse(receiptdetaillpnEntity.LINE_ID, out dec)) && dec == 0) ? WorkContextExtensions.CR(_unity, _nextNumberGenService).GenNextNumStr("RECEIPT_DETAIL_LPN", config) : receiptdetaillpnEntity.LINE_ID;
                // Writes the assigned line id back to the DTO so the caller can see it.
                receiptdetailLpnEditDTO.LINE_ID = receiptdetaillpnEntity.LINE_ID;
                #endregion

                // An identifier the caller already filled is kept. A blank one gets the generated
                // number only if the rule names that field. For example, with rule field "CASE_ID"
                // and all three blank, CASE_ID gets the number and LPN_ID and OTHER_ID become "".
                receiptdetaillpnEntity.LPN_ID = receiptdetaillpnEntity.LPN_ID.CheckIsNull() ? (palletized_ruleEntity != null && palletized_ruleEntity.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? resultNumber : "") : receiptdetaillpnEntity.LPN_ID;

                receiptdetaillpnEntity.CASE_ID = receiptdetaillpnEntity.CASE_ID.CheckIsNull() ? (palletized_ruleEntity != null && palletized_ruleEntity.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? resultNumber : "") : receiptdetaillpnEntity.CASE_ID;
                // OTHER_ID takes the number for any rule field other than CASE_ID and LPN_ID. With
                // "N/A" the number is "", so OTHER_ID stays empty.
                receiptdetaillpnEntity.OTHER_ID = receiptdetaillpnEntity.OTHER_ID.CheckIsNull() ? (palletized_ruleEntity != null && !palletized_ruleEntity.PALLETIZED_FIELD_SC.Equals("CASE_ID") && !palletized_ruleEntity.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? resultNumber : "") : receiptdetaillpnEntity.OTHER_ID;

                // New pallet rows start as not received. DeletePalletizedDetail refuses rows
                // marked "Y".
                receiptdetaillpnEntity.IS_RECEIVED = "N";
                // Pack, pack quantity (when null or zero) and unit of measure fall back to the
                // receipt detail's values.
                receiptdetaillpnEntity.PACK_ID = string.IsNullOrEmpty(receiptdetaillpnEntity.PACK_ID) ? receiptdetailEntity.PACK_ID : receiptdetaillpnEntity.PACK_ID;

                receiptdetaillpnEntity.PACK_QTY = receiptdetaillpnEntity.PACK_QTY == null || receiptdetaillpnEntity.PACK_QTY == 0 ? receiptdetailEntity.PACK_QTY : receiptdetaillpnEntity.PACK_QTY;

                receiptdetaillpnEntity.UOM_ID = string.IsNullOrEmpty(receiptdetaillpnEntity.UOM_ID) ? receiptdetailEntity.UOM_ID : receiptdetaillpnEntity.UOM_ID;

                decimal temp;
                // When LOT_ATTR03 is numeric, the difference to the palletized quantity is stored.
                // For example, "105.5" with quantity 100 gives 5.5.
                if (!string.IsNullOrEmpty(receiptdetaillpnEntity.LOT_ATTR03) && Decimal.TryParse(receiptdetaillpnEntity.LOT_ATTR03, out temp))
                {
                    receiptdetaillpnEntity.WEIGHT_DIFFERENCE = temp - receiptdetaillpnEntity.PALLETIZED_QTY;
                }

                // Adds this pallet's quantity to the line's running palletized total.
                receiptdetailEntity.PALLETIZED_QTY = CommonMethod.GetDecPlus(new decimal?[] { receiptdetailEntity.PALLETIZED_QTY, receiptdetaillpnEntity.PALLETIZED_QTY });
                
                // When owner setting SYS-10020 is "Y", the new total may not exceed EXPECTED_QTY.
                // This return happens before any insert or commit, so nothing is saved.
                var _rule = CacheMethod.GetSetting("SYS-10020", receiptdetailEntity.OWNER_ID, _unity);
                if (_rule != null && !string.IsNullOrEmpty(_rule.VALUE) && _rule.VALUE.Equals("Y"))
                {
                    if (receiptdetailEntity.PALLETIZED_QTY > receiptdetailEntity.EXPECTED_QTY)
                    {
                        return C.R("码盘数量不能大于预期数量");
                    }
                }

                // For API calls that check flow, any positive total sets PartPalletized, never
                // Palletized. Otherwise the status depends on expected versus palletized quantity.
                if (isCheckFlow.Equals("Y") && api.Equals("Y"))
                {
                    if (Convert.ToDecimal(receiptdetailEntity.PALLETIZED_QTY) > 0)
                    {
                        receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                    }
                    else if (receiptprocessEntity.IS_RECEIPT_ARRIVAL.Equals("Y"))
                    {
                        receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                    }
                    else
                    {
                        receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.New;
                    }
                }
                else
                {
                    if (Convert.ToDecimal(receiptdetailEntity.PALLETIZED_QTY) > 0)
                    {
                        // A line already PartReceived keeps its status. Otherwise, with expected
                        // 100, a total of 60 gives PartPalletized and a total of 100 or more gives
                        // Palletized.
                        if (receiptdetailEntity.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived)
                        {
                            if (Convert.ToDecimal(receiptdetailEntity.EXPECTED_QTY) > Convert.ToDecimal(receiptdetailEntity.PALLETIZED_QTY))
                            {
                                receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                            }
                            else
                            {
                                receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                            }
                        }
                    }
                    else if (receiptprocessEntity.IS_RECEIPT_ARRIVAL.Equals("Y"))
                    {
                        receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                    }
                    else
                    {
                        receiptdetailEntity.RECEIPT_STATUS_SC = ReceiptStatus.New;
                    }
                }

                #region 码托
                // The pallet record is maintained only when the DTO carries both an LPN_ID and
                // pallet details.
                if(!string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_ID) && receiptdetailLpnEditDTO.LPN_DTO!=null) 
                {
                    var lpnEntity = lpnrepository.GetByID(receiptdetailLpnEditDTO.LPN_ID);

                    //码托信息在当前表不存在则新增码托信息，存在则进行修改操作
                    if(lpnEntity==null)
                    {
                        lpnEntity = new lpn();
                        AutoMapperTool.Map<LpnEditDTO,lpn>(receiptdetailLpnEditDTO.LPN_DTO, lpnEntity);
                        lpnEntity.ConvertNULL( true);
                        // New pallet records start with status "OK" and active "Y".
                        lpnEntity.STATUS = "OK";
                        lpnEntity.IS_ACTIVE = "Y";
                        AutoFillModelData(lpnEntity);
                        lpnrepository.Insert(lpnEntity);
                    }
                    else
                    {
                        // The stored print record is copied into the DTO before mapping, so the
                        // mapping does not replace it with the caller's value.
                        receiptdetailLpnEditDTO.LPN_DTO.PRINT_RECORD = lpnEntity.PRINT_RECORD;
                        lpnEntity = receiptdetailLpnEditDTO.LPN_DTO.MapData<LpnEditDTO, lpn>(lpnEntity);
                        AutoFillModelData(lpnEntity);
                        lpnrepository.Update(lpnEntity);
                    }

                    // The pallet's UDF1 and UDF2 go to RDL_UDF9 and RDL_UDF10 only when both are
                    // non-empty.
                    if(!string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1) && !string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2))
                    {
                        receiptdetaillpnEntity.RDL_UDF9 = receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1;
                        receiptdetaillpnEntity.RDL_UDF10 = receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2;
                    }
                }
                #endregion

                AutoFillModelData(receiptdetaillpnEntity);
                receiptdetaillpnEntity.ConvertNULL( true);
                // The tally rule and group are cleared after ConvertNULL has run on the row.
                receiptdetaillpnEntity.TALLY_RULES_ID = null;
                receiptdetaillpnEntity.TALLY_GROUP_ID = null;
                receiptdetaillpnrepository.Insert(receiptdetaillpnEntity);



                // The SQL implementation is chosen by the warehouse database type in upper case.
                // Exactly one detail row must be updated, otherwise the exception stops execution
                // before the commit.
                var rows = _unity.Resolve<IOutboundSql>(config.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(receiptdetailEntity, receiptdetaillpnEntity.PALLETIZED_QTY.Value);
                if (rows != 1)
                {
                    throw new BusinessException(C.R("码盘更新数量错误,请重新操作"));
                }

                 
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                // Every failure in the save, including BusinessExceptions thrown above, is
                // rethrown with this prefix added to its message.
                throw new BusinessException(C.R("手工码盘异常,异常信息：") + ex.Message);
            }
            return checkInfo;

        }
        /// <summary>
        /// 删除码盘信息
        /// </summary>
        /// <param name="id">订单id</param>
        /// <param name="listKey">码盘任务id</param>
        /// <returns></returns>
        public List<SyncResult> DeletePalletizedDetail(string id, List<string> listKey)
        {
            // Only failures are added. Rows that are deleted add nothing, so an empty list means
            // every matched row was removed.
            List<SyncResult> res = new List<SyncResult>();

            var receiptlpnrepository = _unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptdetailrepository = _unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptrepository = _unity.Resolve<CrudRepository<receipt>>();
            var lpnrepository = _unity.Resolve<CrudRepository<lpn>>();
            // This local unit of work is used for the operation log and the commit in this method.
            var _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Keys in listKey that match no pallet row of this receipt are ignored without a
            // result entry.
            List<receipt_detail_lpn> datalist = receiptlpnrepository.GetByQuery(d => (d.RECEIPT_ID == id) && (listKey.Contains(d.LINE_ID)), true);
            if (datalist != null && datalist.Count > 0)
            {
                // Pallet records for all distinct pallet ids are loaded in one query before the
                // loop.
                var lpnids = datalist.Select(s => s.LPN_ID).Distinct().ToList();
                var lpnlist = lpnrepository.GetByQuery(d => lpnids.Contains(d.LPN_ID), true);


                // All detail lines of the receipt are loaded once and changed in memory. Several
                // deleted pallets on one line therefore accumulate, and the total at the end sees
                // every change.
                var detaillist = receiptdetailrepository.GetByQuery(d => (d.RECEIPT_ID == id), true);

                var receipt = receiptrepository.GetByID(id);

                foreach (var item in datalist)
                {
                    // Received pallet rows are reported and skipped, and the loop continues with
                    // the next row.
                    if (!string.IsNullOrEmpty(item.IS_RECEIVED) && item.IS_RECEIVED.Equals("Y"))
                    {
                        res.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("{0},已收货,不能删除"), item.LPN_ID) });
                        continue;
                    }

                    if (item.PALLETIZED_QTY > 0)
                    {
                        var receiptdetail = detaillist.FirstOrDefault(f => f.LINE_ID == item.RECEIPT_LINE_ID);
                        if (receiptdetail != null)
                        {
                            // Subtracts the pallet quantity. Expected becomes the larger of the
                            // new total and the original quantity: with original 100 and total
                            // 120, removing 30 gives 90, so expected goes back to 100.
                            receiptdetail.PALLETIZED_QTY = CommonMethod.GetDecReduce(new decimal?[] { receiptdetail.PALLETIZED_QTY, item.PALLETIZED_QTY });
                            receiptdetail.EXPECTED_QTY = receiptdetail.PALLETIZED_QTY > receiptdetail.ORIGINAL_QTY ? receiptdetail.PALLETIZED_QTY : receiptdetail.ORIGINAL_QTY;
                            // The status is recomputed from the modified in-memory detail passed
                            // in.
                            receiptdetail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(receiptdetail.RECEIPT_ID, receiptdetail.LINE_ID, _unity, receiptDetail: receiptdetail);
                            AutoFillModelData(receiptdetail);
                            receiptdetailrepository.Update(receiptdetail);
                        }
                    }
                    receiptlpnrepository.Delete(item);

                    var lpn = lpnlist.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                    if (lpn != null)
                    {
                        // The pallet record is deleted only when it holds no inventory. Removing
                        // it from lpnlist stops a second row on the same pallet from deleting it
                        // again.
                        if (lpn.INV_QTY == 0)
                        {
                            lpnlist.Remove(lpn);
                            lpnrepository.Delete(lpn);
                        }
                    }

                }

                if (receipt != null)
                {
                    // The receipt's expected total is recomputed from the in-memory lines, then
                    // the deletion is logged.
                    receipt.TOTAL_EXPECTED_QTY = detaillist.Sum(s => s.EXPECTED_QTY);
                    AutoFillModelData(receipt);
                    receiptrepository.Update(receipt);
                    _unity.Resolve<InboundCommonMethod>().ReceiptOperation(id, C.R("成功"), C.R("码盘"), C.R("入库订单删除码盘"), _unity, _unitofWork);
                }

                // All deletions and updates are committed together.
                _unitofWork.Commit(true);
            }
            else
            {
                res.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("该信息不存在或已删除") });
            }

            return res;
        }

        #endregion


        #region 拣货

        /// <summary>
        /// Reads the user session id once and caches it in _ssid.
        /// </summary>
        private string UserSSID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }
                return _ssid;
            }
        }

        /// <summary>
        /// Requires _canPickTaskData to be set, for example by SetCatonNo. Loads every detail of
        /// that task once, ordered by picked quantity, and caches it.
        /// </summary>
        private List<wave_pick_task_detail> AllPickTaskDetails
        {
            get
            {
                if (_allPickTaskDetails == null)
                {
                    var taskid = this._canPickTaskData.TASK_ID;
                    _allPickTaskDetails = this._repo.GetQueryableByQuery<wave_pick_task_detail>(q => q.TASK_ID == taskid, false).OrderBy(o => o.PICKED_QTY).ToList();
                }
                return _allPickTaskDetails;
            }
        }
        /// <summary>
        /// Stores the BOM flag in _isBom.
        /// </summary>
        public void SetIsBom(bool IsBom = false)
        {
            _isBom = IsBom;
        }

        /// <summary>
        /// Stores the carton number, and does the lookup only when no task data is set yet. Order
        /// matters: validate the number, load the carton's open lines, ensure some exist, then take
        /// the task of the first line.
        /// </summary>
        public void SetCatonNo(string cartonNo)
        {
            this._cartonNo = cartonNo;
            if (this._canPickTaskData == null)
            {
                CheckCatonNo();
                this.SetTaskDetailsByCartonNo();
                CheckTaskDetailsExist();
                this.SetTaskData(this.CanPickTaskDetails.First().TASK_ID, false);
            }
        }

        /// <summary>
        /// The open (not yet picked) task lines of the carton, taking the carton number as the lines' CASE_ID.
        /// </summary>
        private void SetTaskDetailsByCartonNo()
        {
            // Replaces _canPickTaskDetails with lines below Picked status, ordered by picked
            // quantity like AllPickTaskDetails.
            _canPickTaskDetails = _repo.GetQueryableByQuery<wave_pick_task_detail>(q => q.CASE_ID == _cartonNo && q.PICK_STATUS < (decimal)OrderStatus.Picked, false).OrderBy(o => o.PICKED_QTY).ToList();
        }

        /// <summary>
        /// Guard used by SetCatonNo: an empty or null carton number throws before any query runs.
        /// </summary>
        private void CheckCatonNo()
        {
            if (string.IsNullOrEmpty(this._cartonNo))
            {
                throw new BusinessException("箱号不能为空");
            }
        }
        #endregion
    }
}
