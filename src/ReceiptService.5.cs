/*
 * Works on the receipt held in the shared _order field and its Details list. It recomputes header
 * totals, picks the owner receipt setting whose filters match an edit DTO, and rejects duplicate
 * receipts according to the owner's SYS-10001 work setting. It also closes a receipt with its
 * details and process step, and checks status, owner settings and overage allowances. Most private
 * helpers read _order, so a receipt must already be loaded; Close shows the order of steps: load,
 * check existence and status, change data, then commit through the unit of work. Failures are
 * thrown as BusinessException with resource-text messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Contract;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extensions;
using SCM.WMS7.DTO.MV.Util;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.ViewModel.BasicData;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Newtonsoft.Json;
using AutoMapper;
using SCM.WMS7.Model.Models;
using Dapper;
using SCM.Contract.Log;
using SCM.Contract.WMSBA.IService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.Contract.ConvertValue;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 计算进倉单明细合计
        /// </summary>
        private void CalcOrderTotalQty(bool isSumDimension)
        {
            // Every total is reset before summing, so calling this again after the details change
            // recomputes the totals instead of adding to the old ones.
            _order.TOTAL_EXPECTED_QTY = 0;
            _order.TOTAL_RECEIVED_QTY = 0;
            _order.TOTAL_REJECTED_QTY = 0;
            _order.TOTAL_AMOUNT = 0;
            _order.TOTAL_GROSS_WGT = 0;
            _order.TOTAL_NET_WGT = 0;
            _order.TOTAL_VOLUME = 0;

            foreach (var detail in Details)
            {
                _order.TOTAL_EXPECTED_QTY += detail.EXPECTED_QTY;
                _order.TOTAL_RECEIVED_QTY += detail.RECEIVED_QTY;
                _order.TOTAL_REJECTED_QTY += detail.REJECTED_QTY;
                _order.TOTAL_AMOUNT += detail.TOTAL_AMOUNT;
                // Weights and volume are summed only when asked; otherwise they stay at the zero
                // set above.
                if (isSumDimension)
                {
                    _order.TOTAL_GROSS_WGT += detail.TOTAL_GROSS_WGT;
                    _order.TOTAL_NET_WGT += detail.TOTAL_NET_WGT;
                    _order.TOTAL_VOLUME += detail.TOTAL_VOLUME;
                }
            }
            // Counts distinct SKUs, not lines: details with SKUs A, A and B give 2.
            _order.SKU_COUNT = Details.Select(n => n.SKU_ID).Distinct().Count();
        }

        /// <summary>
        /// 取货主
        /// </summary>
        private owner GetOwner()
        {
            // Looks the owner up by OWNER_ID, while GetOwnerRpSetting keys on SKU_OWNER_ID
            // instead.
            return _repo.GetByID<owner>(_order.OWNER_ID);
        }

        private owner_rp_setting GetOwnerRpSetting(ReceiptEditDTO dto)
        {
            // Only active settings for the receipt's SKU owner and receipt type are candidates;
            // with none this returns null, which CheckOwnerRpSetting rejects with an error naming
            // the owner and type.
            List<owner_rp_setting> ownerSettings = _repo.GetByQuery<owner_rp_setting>(d => d.OWNER_ID == this._order.SKU_OWNER_ID && d.RECEIPT_TYPE_SC == this._order.RECEIPT_TYPE_SC && d.IS_ACTIVE.Equals("Y"));
            if (ownerSettings.Count > 0)
            {
                return this.ReturnSettngFilter(ownerSettings, dto);
            }
            return null;
        }

        /// <summary>
        /// Tests each candidate setting's filter rows against the DTO and ranks the settings that
        /// match; when none match it falls back to the lowest EXECUTE_SEQ_NO among all candidates.
        /// </summary>
        private owner_rp_setting ReturnSettngFilter(List<owner_rp_setting> ownerSettings, ReceiptEditDTO receiptEditDTO)
        {
            // Among matching settings, a missing EXECUTE_SEQ_NO ranks as 1.
            int maxInt = 1;
            if (ownerSettings == null || ownerSettings.Count == 0)
            {
                return null;
            }
            List<string> guids = (from s in ownerSettings select s.ORPS_GUID).ToList();
            List<owner_rp_setting_filter> ownerSettingFilters = new List<owner_rp_setting_filter>();
            // Filter rows for all candidate settings are loaded in one query and split per setting
            // in the loop.
            ownerSettingFilters.AddRange(_repo.GetByQuery<owner_rp_setting_filter>(n => guids.Contains(n.ORPS_GUID)));
            List<TempSettingFilter<owner_rp_setting>> tempSettingFilters = new List<TempSettingFilter<owner_rp_setting>>();
            // v is the setting's position in ownerSettings; it advances for every setting, matched
            // or not, and is stored as MaxInt for tie-breaking.
            int v = 0;
            foreach (var item in ownerSettings)
            {
                TempSettingFilter<owner_rp_setting> tempSettingFilter = new TempSettingFilter<owner_rp_setting>
                {
                    ExecSeqNO = item.EXECUTE_SEQ_NO ?? maxInt,
                    SettingModel = item,
                    MaxInt = v
                };
                List<owner_rp_setting_filter> curSettingFilters = ownerSettingFilters.Where(w => w.ORPS_GUID == item.ORPS_GUID).ToList();
                // Besides the stored filter rows, the setting's own RECEIPT_TYPE_SC becomes an
                // equality filter, tested against the DTO's value rather than _order's.
                if (!string.IsNullOrEmpty(item.RECEIPT_TYPE_SC))
                {
                    curSettingFilters.Add(new owner_rp_setting_filter { ORPS_GUID = item.ORPS_GUID, FILTER_TABLE = "RECEIPT", FILTER_FIELD = "RECEIPT_TYPE_SC", OPERATOR = "==", FILTER_VALUE = item.RECEIPT_TYPE_SC });
                }
                if (!string.IsNullOrEmpty(item.VENDOR_ID))
                {
                    // The value is taken from the setting, so a setting's VENDOR_ID restricts it
                    // to receipts from that vendor.
                    curSettingFilters.Add(new owner_rp_setting_filter { ORPS_GUID = item.ORPS_GUID, FILTER_TABLE = "RECEIPT", FILTER_FIELD = "VENDOR_ID", OPERATOR = "==", FILTER_VALUE = item.VENDOR_ID });
                }

                // A setting with no filter rows, no type and no vendor never becomes a candidate
                // here, though the fallback at the end can still return it.
                if (curSettingFilters.Any())
                {
                    List<ReceiptEditDTO> receip = new List<ReceiptEditDTO>();
                    receip.Add(receiptEditDTO);
                    // The filter rows become one search query, and wrapping the single DTO in a
                    // list lets the queryable Where test it. Any is true only when this DTO meets
                    // all of the setting's filters.
                    var queryRuleSet = curSettingFilters.ToRuleSetValue().SelectMany(n => n.AdjustSpecailOp()).ToSearchQuery();
                    if (receip.AsQueryable().Where(queryRuleSet, "").Any())
                    {
                        tempSettingFilter.SettingModel = item;
                        tempSettingFilters.Add(tempSettingFilter);
                    }
                }

                v++;
            }
            if (tempSettingFilters.Count > 0)
            {
                // Candidates are ordered by EXECUTE_SEQ_NO ascending, so the matching setting with
                // the lowest sequence number wins; MaxInt, the setting's position in the owner
                // list, only breaks ties, and then the last one in list order wins.
                TempSettingFilter<owner_rp_setting> filter = tempSettingFilters.AsEnumerable().OrderBy(t => t.ExecSeqNO).ThenByDescending(o => o.MaxInt).FirstOrDefault();
                if (filter != null)
                {
                    return filter.SettingModel;
                }
            }

            // Reached when no setting matched. Here a null EXECUTE_SEQ_NO sorts before every
            // number, because LINQ orders null first for nullable ints, whereas the ranking above
            // treats null as 1.
            return ownerSettings.OrderBy(o => o.EXECUTE_SEQ_NO).First();
        }

        /// <summary>
        /// 更新进倉单系统字段20
        /// </summary>
        /// <param name="receiptIds">进倉单编号集合</param>
        /// <param name="types">需要加入队列的类型代码</param>
        public List<SyncResult> UpdateReceiptUDF20(List<string> receiptIds, List<string> types)
        {

            // Each receipt_udf row is handled and committed on its own, so a failing receipt does
            // not undo the others. Only failures are added to the returned list, so an empty list
            // means every found udf row was set.
            List<SyncResult> syncResults = new List<SyncResult>();

            //-进倉单查询
            List<receipt> receiptModels = _repo.GetByQuery<receipt>(rd => receiptIds.Contains(rd.RECEIPT_ID));
            List<receipt_udf> receiptUdfs = _repo.GetByQuery<receipt_udf>(rd => receiptIds.Contains(rd.RECEIPT_ID));
            foreach (var item in receiptUdfs)
            {
                try
                {
                    receipt curReceipt = receiptModels?.FirstOrDefault(r => r.RECEIPT_ID == item.RECEIPT_ID);
                    // A receipt whose PT_STATUS_SC is anything other than 10 is refused with
                    // message Inbound_000194.
                    if (curReceipt != null && curReceipt.PT_STATUS_SC != 10)
                    {
                        throw new BusinessException(string.Format(C.R("Inbound_000194"), item.RECEIPT_ID));
                    }

                    // Only receipt types listed in types get R_UDF20 set to "N"; any other type
                    // fails with Inbound_000195.
                    if (types.Contains(curReceipt.RECEIPT_TYPE_SC))
                    {
                        item.R_UDF20 = "N";
                        _repo.Update(item);
                        _unitofWork.Commit();
                    }
                    else
                    {
                        throw new BusinessException(string.Format(C.R("Inbound_000195"), item.RECEIPT_ID));
                    }
                }
                catch (Exception ex)
                {
                    // The exception text becomes the result's ERROR_MSG, and the loop goes on to
                    // the next row.
                    syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }

            return syncResults;
        }

        /// <summary>
        /// 检查重复订单
        /// </summary>
        private void CheckDuplicate(CloneOptions options)
        {
            // Clone-time wrapper: it is skipped when duplicates are allowed, and runs only when
            // the clone copies an external receipt id and the order has one.
            if (options.IsAllowDupliate)
                return;
            if (options.CloneExtendOrderId && !string.IsNullOrEmpty(_order.EXTERNAL_RECEIPT_ID))
            {
                CheckDuplicate();
            }
        }

        public void CheckDuplicate()
        {
            // The SYS-10001 owner work setting decides the check. A missing, blank or "Y" value
            // turns it off, "N" compares EXTERNAL_RECEIPT_ID only, and any other value is a comma
            // list of extra receipt field names.
            _sysSetting = new Common.Cache.CacheSysSetting(_unity);
            _sysSetting.Register(_order.OWNER_ID, new[] { "SYS-10001" });
            owner_work_setting wsRepeat = _sysSetting.Get("SYS-10001");
            if (string.IsNullOrEmpty(_order.EXTERNAL_RECEIPT_ID) || wsRepeat == null || string.IsNullOrWhiteSpace(wsRepeat.VALUE) || wsRepeat.VALUE == "Y")
                return;

            List<string> settingFieldsList = new List<string>() { "EXTERNAL_RECEIPT_ID" };
            // Example: VALUE "A,B" makes the key EXTERNAL_RECEIPT_ID, A and B.
            if ("N" != wsRepeat.VALUE)
                settingFieldsList.AddRange(wsRepeat.VALUE.Split(',').RemoveNull().Distinct().ToList());

            var receiptFields = typeof(receipt).GetProperties().ToList();
            var receiptFieldss = receiptFields.Select(p => p.Name).ToList();
            // A field name that is not a property of receipt fails with Inbound_000196 before any
            // query runs.
            var notExistProp = settingFieldsList.FirstOrDefault(p => !receiptFieldss.Contains(p));
            if (!string.IsNullOrEmpty(notExistProp))
                throw new BusinessException(string.Format(C.R("Inbound_000196"), notExistProp));

            var propValues = receiptFields.Where(p => settingFieldsList.Contains(p.Name)).ToList();
            // Only receipts that are not cancelled count as duplicates. Each key field with a
            // non-blank value on _order adds an equality condition, and blank fields are left out
            // instead of matching blanks; dict keeps the same pairs for the message.
            DefaultLambdaExpression<receipt> expression = new DefaultLambdaExpression<receipt>(p => p.RECEIPT_STATUS_SC != CommonStatus.Cancelled);
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (var p in propValues)
            {
                var value = p.GetValue(_order, null);
                if (value != null && !CommonMethod.CheckIsNull(value.ToString()))
                {
                    expression.Append(p.Name, value);
                    dict.Add(p.Name, value.ToString());
                }
            }

            string selfReceiptId = _order.RECEIPT_ID;
            // FirstOrDefault reports just one existing receipt even when several share the key.
            receipt receipt = _repo.GetQueryableByQuery<receipt>(expression.GetExpression(), false).Where(r => r.RECEIPT_ID != selfReceiptId).FirstOrDefault();
            if (receipt != null)
            {
                // Finding the order itself is not a duplicate. The check compares both RECEIPT_ID
                // and the external id; the query above already leaves the order itself out.
                if (_order != null && _order.RECEIPT_ID == receipt.RECEIPT_ID && _order.EXTERNAL_RECEIPT_ID == receipt.EXTERNAL_RECEIPT_ID)
                    return;
                // _order is replaced by the existing receipt before throwing, so after the
                // exception the service holds the duplicate rather than the new order.
                _order = receipt;
                string messageInfo = string.Empty;
                foreach (var item in dict)
                {
                    // Each key field adds its localized name and value, e.g. "label：X1,", followed
                    // by Inbound_000197 with the existing receipt id; the exception carries code
                    // IN000006.
                    messageInfo += $"{C.R(item.Key)}：{item.Value},";
                }
                messageInfo += string.Format(C.R("Inbound_000197"), receipt.RECEIPT_ID);
                throw new BusinessException(messageInfo, "IN000006");
            }
        }

        /// <summary>
        /// 头档关闭
        /// </summary>
        public void Close(string receiptId)
        {
            // Existence and status are checked before any field changes, so a missing, cancelled
            // or closed receipt is refused untouched.
            Init(receiptId);
            CheckExist();
            CheckOrderStatus();

            _order.RECEIPT_STATUS_SC = CommonStatus.Closed;
            _order.CLOSED_DATE = DateTime.Now;
            _baseDataEx.AutoFillModelData(_order);
            // Details are closed together with the header, and AutoFillModelData runs on each
            // changed entity.
            foreach (var detail in this.Details)
            {
                detail.RECEIPT_STATUS_SC = CommonStatus.Closed;
                _baseDataEx.AutoFillModelData(detail);
            }
            // The process row for the Closed step, if there is one, is marked complete with begin
            // and end times set to now.
            receipt_process_list process = GetProcess(CommonStatus.Closed);
            if (process != null)
            {
                process.PROCESS_STATUS = ProcessStatus.Complete;
                process.EXECUTE_B_DATE = DateTime.Now;
                process.EXECUTE_E_DATE = DateTime.Now;
            }
            // One commit saves the header, details and process step together; the operation log is
            // written only after the commit succeeds.
            this._unitofWork.Commit();
            SaveOperation("Processor_BillingPayStatement_000003", true, "{1}");
        }

        private receipt_process GetProcess()
        {
            return _repo.Get<receipt_process>(n => n.RECEIPT_ID == _order.RECEIPT_ID);
        }

        private List<receipt_process_list> GetAllProcess(string rECEIPT_ID)
        {
            List<receipt_process_list> receiptProcessList = _repo.GetByQuery<receipt_process_list>(n => n.RECEIPT_ID == _order.RECEIPT_ID);
            return receiptProcessList;
        }

        private receipt_process_list GetProcess(int processStatus)
        {
            // Finds the current receipt's step row whose EXECUTE_RPSTEP_SC equals the given code;
            // Close passes CommonStatus.Closed.
            return _repo.Get<receipt_process_list>(n => n.RECEIPT_ID == _order.RECEIPT_ID && n.EXECUTE_RPSTEP_SC == processStatus);
        }

        /// <summary>
        /// 进倉单是否存在
        /// </summary>
        public void CheckExist()
        {
            // Callers run this after loading, so later steps can use _order without a null check.
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 检查进倉单状态
        /// </summary>
        /// <param name="status">状态集合</param>
        private void CheckOrderStatus(params int[] status)
        {
            // Cancelled or closed receipts are always refused, even when the caller lists their
            // status as allowed.
            if (_order.RECEIPT_STATUS_SC == CommonStatus.Cancelled || _order.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(C.R("Inbound_000198"));
            }

            if (status.Length == 0)
            {
                return;
            }
            // Example: allowed statuses A and B with the order in C throw a message naming A and B
            // from the RECEIPT_STATUS code table.
            if (!status.Contains(_order.RECEIPT_STATUS_SC))
            {
                SysCodeSetting codeSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, this._unity);
                throw new BusinessException(C.R("Inbound_000199") + codeSetting.GetValidDetailNames(status) + C.R("Inbound_000200"));
            }
        }

        /// <summary>
        /// 检查货主接收设置
        /// </summary>
        private void CheckOwnerRpSetting(owner_rp_setting ownerRpSetting, List<owner_rp_setting_list> ownerRpSettingList)
        {
            // The checks run in this order and stop at the first failure: no setting, then a
            // receipt source blocked by an IS_ flag set to "N", then an empty setting list.
            if (ownerRpSetting == null)
            {
                throw new BusinessException(C.R("Inbound_000201") + " " + _order.SKU_OWNER_ID + ",[" + _order.RECEIPT_TYPE_SC + "]" + C.R("Inbound_000202"));
            }

            // Each IS_ flag set to "N" blocks only its matching RECEIPT_FROM_SC value; "Y" or any
            // other value lets that source through.
            if (ownerRpSetting.IS_MANUL.Equals("N") && _order.RECEIPT_FROM_SC.Equals("FromManual"))
            {
                throw new BusinessException(C.R("Processor_000053") + _order.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + _order.RECEIPT_TYPE_SC + " " + C.R("Inbound_000203"));
            }

            if (ownerRpSetting.IS_PO.Equals("N") && _order.RECEIPT_FROM_SC.Equals("FromPo"))
            {
                throw new BusinessException(C.R("Processor_000053") + _order.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + _order.RECEIPT_TYPE_SC + " " + C.R("Inbound_000204") + "PO");
            }

            if (ownerRpSetting.IS_OMS.Equals("N") && _order.RECEIPT_FROM_SC.Equals("FromOms"))
            {
                throw new BusinessException(C.R("Processor_000053") + _order.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + _order.RECEIPT_TYPE_SC + " " + C.R("Inbound_000204") + "OMS");
            }

            if (ownerRpSetting.IS_EDI.Equals("N") && _order.RECEIPT_FROM_SC.Equals("FromEdi"))
            {
                throw new BusinessException(C.R("Processor_000053") + _order.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + _order.RECEIPT_TYPE_SC + " " + C.R("Inbound_000204") + C.R("Inbound_000205"));
            }

            if (ownerRpSetting.IS_IMPORT.Equals("N") && _order.RECEIPT_FROM_SC.Equals("FromImport"))
            {
                throw new BusinessException(C.R("Processor_000053") + _order.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + _order.RECEIPT_TYPE_SC + " " + C.R("Inbound_000204") + C.R("Inbound_000206"));
            }

            // Even an allowed source fails when the setting has no list rows.
            if (ownerRpSettingList.Count == 0)
            {
                throw new BusinessException(C.R("Processor_000053") + _order.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + _order.RECEIPT_TYPE_SC + " " + C.R("Processor_000054"));
            }
        }

        /// <summary>
        /// 返回订单明细允许的多收数量
        /// </summary>
        public decimal GetExcessQty(receipt_detail detail, validation_in_rule_detail inRuleDetail)
        {
            // Overage is allowed only when both ASN flags are "Y". Example: EXPECTED_QTY 200 and
            // PERCENT_OVERAGE_ASN 5 give 200 × 0.05 = 10, and a null quantity or percent gives 0.
            if ("Y".Equals(inRuleDetail.IS_ENABLE_ASN) && "Y".Equals(inRuleDetail.IS_OVERAGE_VALIDATION_ASN))
            {
                return (detail.EXPECTED_QTY ?? 0) * ((inRuleDetail.PERCENT_OVERAGE_ASN ?? 0) / 100);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 返回订单允许的多收数量
        /// </summary>
        public decimal GetReceiptExcessQty(decimal qty, validation_in_rule_detail inRuleDetail)
        {
            if ("Y".Equals(inRuleDetail.IS_ENABLE_ASN) && "Y".Equals(inRuleDetail.IS_OVERAGE_VALIDATION_ASN))
            {
                // Same rule as GetExcessQty, applied to a quantity the caller supplies instead of
                // one detail's expected quantity.
                return qty * ((inRuleDetail.PERCENT_OVERAGE_ASN ?? 0) / 100);
            }
            else
            {
                return 0;
            }
        }

    }
}
