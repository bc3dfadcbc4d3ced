/*
 * Splits receipt detail lines into one line per case, saves EDI equipment lines on a receipt,
 * records a new rejected quantity, blocks receiving when lines lacking an LPN or case hit
 * prompt-type inbound validation rules, and pages receipt queries. SplitCase works inside its own
 * ReadCommitted transaction and reports failures in its returned list rather than throwing.
 * SaveReceiptEquipmentDetail must call Init before the checks, because CheckShippingCompleted
 * reads the _order state that Init loads. The equipment and rejected-quantity methods commit the
 * unit of work themselves.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common;
using SCM.Contract.WMS7;
using SCM.ContractRs.Common;
using SCM.RoleManage.DTO;
using SCM.Service.RoleManage;
using SCM.Service.RoleManage.Common;
using SCM.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dynamic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Operation;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Assistant;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 入库单明细拆分plt
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<SyncResult> SplitCase(string id)
        {
            // Stays empty on success; on failure it holds one entry with IS_OK "N" and the
            // exception message.
            List<SyncResult> list = new List<SyncResult>();
            var infoService = _unity.Resolve<BaseInfoService>();
            var v_head = _repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == id).ToList();
            List<decimal> v_details = v_head.Select(x => x.LINE_ID).ToList();
            // The joined LINE_ID text is split again below into [receiptId, lineId] key pairs, so
            // every existing line of the receipt is deleted before the split lines are saved.
            string receiptDetailText = string.Join(",", v_details);

            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    //删除原先的集合
                    List<object[]> updateList = receiptDetailText.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { id, Convert.ToDecimal(s) }).ToList();
                    infoService.Delete("RECEIPTDETAIL", updateList);
                    List<object> resultList = new List<object>();
                    foreach (var detail in v_head)
                    {
                        decimal packQty = 0;
                        ///获取拆分的ID
                        var pack = _repo.GetByID<pack_detail>(detail.PACK_ID, "3");
                        // A zero pack quantity would make the division below fail, so it is turned
                        // into a business error that names the pack.
                        if (pack.PACK_QTY != decimal.Zero)
                        {
                            packQty = pack.PACK_QTY.Value;
                        }
                        else
                        {
                            throw new BusinessException(detail.PACK_ID + C.R("ReceiptService_Check25"));
                        }
                        // Number of cases rounds up, and the remainder sizes the last case.
                        // Example: expected 25 with pack 10 gives 3 cases and remainder 5, so the
                        // lines are 10, 10 and 5.
                        var value = decimal.Ceiling((detail.EXPECTED_QTY.Value) / packQty);
                        var value1 = (detail.EXPECTED_QTY.Value) % packQty;

                        // Requests exactly one CASE_ID per case; each loop pass below takes and
                        // removes the first remaining number.
                        var genNum = NextNumGenService.GetInstance().GenNextNumStr("CASE_ID", Convert.ToInt32(value), null, _whModel);
                        // An expected quantity of 0 gives zero passes, so that line is deleted and
                        // not written back.
                        for (int sur = 0; sur < value; sur++)
                        {
                            //不足一箱的那一条拆成一条
                            if (sur == value - 1)
                            {
                                // A zero remainder means the quantity divides evenly, so the last
                                // case is full. Example: 30 with pack 10 gives 10, 10, 10.
                                detail.EXPECTED_QTY = value1 == decimal.Zero ? packQty : value1;
                            }
                            else
                            {
                                detail.EXPECTED_QTY = packQty;
                            }

                            //删重量体积的值
                            detail.LENGTH = null;
                            detail.WIDTH = null;
                            detail.HEIGHT = null;
                            detail.VOLUME = null;
                            detail.GROSS_WGT = null;
                            detail.NET_WGT = null;
                            detail.UNIT_PRICE = null;
                            detail.TOTAL_GROSS_WGT = null;
                            detail.TOTAL_NET_WGT = null;
                            detail.TOTAL_VOLUME = null;
                            detail.TOTAL_AMOUNT = null; //金额

                            // Zeroed line ids make each saved row a new line rather than a copy of
                            // the deleted one.
                            detail.LINE_ID = 0;
                            detail.ORIGINAL_LINE_ID = 0;
                            detail.CASE_ID = genNum.First();
                            genNum.RemoveAt(0);
                            var rdEditDto = new ReceiptDetailEditDTO();
                            // The same detail object is reused on every pass, so each pass maps
                            // its current values into a fresh DTO before the next pass changes
                            // them.
                            var rd = Mapper.Map(detail, rdEditDto);
                            resultList.Add(rd);
                        }
                    }
                    // All split lines of every detail are saved in one call after the loop.
                    infoService.Save("RECEIPTDETAIL", resultList);

                    //所有的数据提交
                    _unitofWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back both the delete and the save, so the receipt keeps its original
                    // lines.
                    transaction.Rollback();
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return list;
        }
        /// <summary>
        /// EDI入库设备信息
        /// </summary>
        public void SaveReceiptEquipmentDetail(ReceiptEquipmentDetailEditDTO rqdEditDto)
        {
            Init(rqdEditDto.RECEIPT_ID);

            CheckExist();

            CheckShippingCompleted();

            // Next line id is the current maximum plus one, or 1 when there are no equipment
            // lines. Example: existing 1, 2, 5 gives 6.
            decimal maxSchedueLoadId = decimal.Zero;
            if ((ReceiptEquipmentDetails != null) && (ReceiptEquipmentDetails.Any()))
            {
                maxSchedueLoadId = ReceiptEquipmentDetails.Max(p => p.LINE_ID);
            }
            // The lookup uses the incoming LINE_ID before a zero is replaced, so a zero id
            // normally finds no row and leads to an insert.
            receipt_equipment_detail rqd = ReceiptEquipmentDetails.FirstOrDefault(p => (p.RECEIPT_ID == rqdEditDto.RECEIPT_ID) && (p.LINE_ID == rqdEditDto.LINE_ID));
            string operationMsg = "ReceiptController_000013";
            maxSchedueLoadId = maxSchedueLoadId + 1;
            rqdEditDto.LINE_ID = rqdEditDto.LINE_ID == decimal.Zero ? maxSchedueLoadId : rqdEditDto.LINE_ID;
            if (rqd == null)
            {
                // New equipment lines start at status "10". Edits keep whatever status the DTO
                // carries.
                rqdEditDto.EQIPMENT_STATUS = "10";
                operationMsg = "InboundInfoService_000014";
                //新增
                rqd = new receipt_equipment_detail();

                WmsAutoMapper.Mapper.Map(rqdEditDto, rqd);

                AutoFillModelData(rqd);
                _repo.Insert(rqd);
            }
            else
            {
                WmsAutoMapper.Mapper.Map(rqdEditDto, rqd);

                AutoFillModelData(rqd);
                _repo.Update(rqd);
            }
            var infoService = _unity.Resolve<InboundInfoService>();
            infoService.SaveReceiptEquiomentStatus(rqdEditDto);

            // 更新单头信息
            _incommonmethod.UpdateReceiptProcess(rqdEditDto.RECEIPT_ID, _unity);

            // Commits before writing the operation log entry.
            _unitofWork.Commit();
            infoService.ReceiptOperationNew(rqdEditDto.RECEIPT_ID, "InboundInfoService_000333", "{1}{2}", operationMsg + ",ReceiptController_000016");
        }

        /// <summary>
        /// 检测单头状态（根据实际量）
        /// </summary>
        private void CheckShippingCompleted()
        {
            // Blocks changes once received meets expected. Example: expected 100 and received 100
            // throws, while an expected total of 0 never throws.
            if ((_order.TOTAL_EXPECTED_QTY > 0) && (_order.TOTAL_RECEIVED_QTY >= _order.TOTAL_EXPECTED_QTY))
            {
                throw new BusinessException(C.R("ReceiptController_000008"));
            }
        }
        /// <summary>
        /// 更新实际破损量
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="rejQty"></param>
        public void UpdateRejectedQty(string receiptId, decimal lineId, decimal rejQty)
        {
            var receiptDetail = _repo.Get<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.LINE_ID == lineId);
            // Validation runs before any change, so a rejected value leaves the line untouched.
            CkeckUpdateRejectedQty(receiptDetail, rejQty);
            var old = receiptDetail.REJECTED_QTY;
            receiptDetail.REJECTED_QTY = rejQty;
            _repo.Update(receiptDetail);
            // The log shows the old and new values, e.g. "[2->5]" when the rejected quantity goes
            // from 2 to 5. The commit follows, after the log call that is given the same unit of
            // work.
            _incommonmethod.ReceiptOperationNew(receiptId, String.Empty, "InboundInfoService_000052", "【{1}】{2}[{3}->{4}]", $"{"InboundInfoService_000363"},{"InboundInfoService_000364"},{old},{rejQty}", _unity, _unitofWork);
            _unitofWork.Commit();
        }


        /// <summary>
        /// Starts true. DisabledAutoCommit turns it off for this instance, and nothing here turns
        /// it back on.
        /// </summary>
        private bool isAutoCommit = true;

        public void DisabledAutoCommit()
        {
            this.isAutoCommit = false;
        }


        /// <summary>
        /// 验证无Lpn，Case收货（货品存在验证入库规则，无Lpn、Case过账类型为提醒时，转移库存时存在问题，导致asn_balance+origin_location_id组合存在2条数据）
        /// asn_balance存在2条数据，会导致首次转移库存成功，后续验货该sku会失败
        /// </summary>
        /// <param name="receiptId">入库单ID</param>
        public void NoLpnCaseReceivingCheck(string receiptId, List<decimal> lineIds = null)
        {
            // Each of these values counts as "no LPN" or "no case".
            string[] emptyValues = { "N/A", null, "" };
            // Only lines below PartReceived are checked; lines already partly received are left
            // out.
            var noLpnCaseReceiptDetails = _repo.GetQueryableByQuery<receipt_detail>(x => 
            x.RECEIPT_ID == receiptId && 
            x.RECEIPT_STATUS_SC < ReceiptStatus.PartReceived && 
            (emptyValues.Contains(x.LPN_ID) ||emptyValues.Contains(x.CASE_ID)), 
            false);
            // A null or empty lineIds list checks every matching line of the receipt.
            if(lineIds != null && lineIds.Any())
            {
                noLpnCaseReceiptDetails = noLpnCaseReceiptDetails.Where(x => lineIds.Contains(x.LINE_ID));
            }
            var checkData = (from noLpnCaseReceiptDetail in noLpnCaseReceiptDetails
                             select new { noLpnCaseReceiptDetail.OWNER_ID, noLpnCaseReceiptDetail.SKU_ID, noLpnCaseReceiptDetail.LPN_ID, noLpnCaseReceiptDetail.CASE_ID }).ToList();

            if (!checkData.Any())
            {
                return;
            }
            #region 存在验证入库规则
            string msg = string.Empty;
            var noneLpnReceiptDetails = checkData.Where(x => emptyValues.Contains(x.LPN_ID)).ToList();
            if (noneLpnReceiptDetails.Any())
            {
                // Rule ids are looked up with the owner of the first row for all SKUs of the
                // receipt.
                var inRuleIds = GetValidationInRuleIds(noneLpnReceiptDetails.First().OWNER_ID, noneLpnReceiptDetails.Select(x => x.SKU_ID).ToList());
                if (inRuleIds.Any())
                {
                    // An LPN prompt rule counts only when that rule does not generate an LPN.
                    if (_repo.GetQueryableByQuery<validation_in_rule_detail>(x => inRuleIds.Contains(x.VALIDATION_IN_RULE_ID) && x.NONE_LPN_SC == PromptOptions.Prompt.ToString() && x.IS_GENERATE_LPN != "Y").Any())
                    {
                        msg += C.R("ReceiptService_Check26");
                    }
                }

            }
            var noneCaseReceiptDetails = checkData.Where(x => emptyValues.Contains(x.CASE_ID)).ToList();
            if (noneCaseReceiptDetails.Any())
            {
                var inRuleIds = GetValidationInRuleIds(noneCaseReceiptDetails.First().OWNER_ID, noneCaseReceiptDetails.Select(x => x.SKU_ID).ToList());
                if (inRuleIds.Any())
                {
                    // The case check has no generate-flag condition, unlike the LPN check.
                    if (_repo.GetQueryableByQuery<validation_in_rule_detail>(x => inRuleIds.Contains(x.VALIDATION_IN_RULE_ID) && x.NONE_CASE_SC == PromptOptions.Prompt.ToString()).Any())
                    {
                        msg += C.R("ReceiptService_Check27");
                    }
                }
            }
            // Both messages can be concatenated, so a receipt missing both LPN and case raises one
            // error with both texts.
            if (!string.IsNullOrEmpty(msg))
            {
                throw new BusinessException(C.R(msg));
            }
            #endregion
        }


        public List<ReceiptQueryDTO> GetReceiptQueryDTOList(SearchParameters seachParameters, List<string> skuIds)
        {
            var query = _repo.GetQueryableByQuery<receipt>(seachParameters);
            if (skuIds != null && skuIds.Count > 0)
            {
                // Keeps only receipts having a detail line for one of the given SKUs that is still
                // short of its expected quantity.
                query = query.Where(x => x.receipt_detail.Any(y => skuIds.Contains(y.SKU_ID) && y.EXPECTED_QTY > y.RECEIVED_QTY));
            }
            // Defaults to page 1 when the caller sends no paging info.
            var pageInfo = seachParameters.PageInfo ?? new PageInfo { CurrentPage = 1 };
            // Sorts by status descending, then oldest created first, pages on the query, and maps
            // the page to DTOs.
            return query.OrderByDescending(x => x.RECEIPT_STATUS_SC).ThenBy(y => y.CREATED_DATE).Pagation(pageInfo).ToList().Map<List<receipt>, List<ReceiptQueryDTO>>();
        }
    }

}
