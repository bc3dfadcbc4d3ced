/*
 * Part of the receipt service covering complete-set (kit) receiving against a bill of materials,
 * flagging receipt lines, label updates and batch receiving. CompleteReceivingCheck checks the
 * submitted component quantities through IsComplete, tops them up with the LPN's available
 * inventory if needed, and then calls CompleteReceiving. SignReceiptDetailRadicalMaterial loads
 * the lines through GetReceiptDetails and hands each request to
 * DoSignReceiptDetailRadicalMaterial. BatchReceivingByLpn fills the shared _nowReceivingOrderIds
 * field before receiving each item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.LoggerEx;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.WebService;
using SCM.WMS7.Service.IService;
using System.Net.Http;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.Contract.WMS7;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using Newtonsoft.Json;
using Dapper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto;
using Quantum.FrameWorkCore.ExceptionEx;
using AutoMapper;
using System.Data;
using MySqlConnector;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {

        /// <summary>
        /// Collects the distinct validation-in rule ids from the owner's rules for the given SKUs,
        /// then appends the owner's own rule id at the end. The owner's id is added only when it is
        /// non-empty and not already in the list.
        /// </summary>
        private List<string> GetValidationInRuleIds(string ownerId, List<string> skuIds)
        {
            var inRuleIds = _repo.GetQueryableByQuery<sku_rule>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID), false).Select(x => x.VALIDATION_IN_RULE_ID).Distinct().ToList();

            var validOwnerInRuleId = _repo.GetByID<owner>(ownerId)?.VALIDATION_IN_RULE_ID;
            if (!string.IsNullOrEmpty(validOwnerInRuleId) && !inRuleIds.Contains(validOwnerInRuleId))
            {
                inRuleIds.Add(validOwnerInRuleId);
            }
            return inRuleIds;
        }

        /// <summary>
        /// Maps the distinct COMPLETE_SET_STATUS values of the LPN's BOM rows to a code. No rows
        /// gives 100, and mixed statuses give 1. For example, {PartialSet, Uniform} has a count of
        /// 2, so the result is 1. A single PartialSet gives 1, a single Uniform gives 2, and any
        /// other single status gives 3.
        /// </summary>
        private int GetCompeteStatus(string lpnId, IQueryable<lpn_bom> lpnBoms)
        {
            var competeStatus = lpnBoms.Where(x => x.LPN_ID == lpnId).Select(x => x.COMPLETE_SET_STATUS).Distinct().ToList();

            //无配套工序
            if (competeStatus.Count == 0)
            {
                return 100;
            }

            //多个配套工序
            if (competeStatus.Count > 1)
            {
                return 1;
            }

            if (competeStatus.FirstOrDefault() == CompleteSetStatus.PartialSet)
            {
                return 1;
            }

            if (competeStatus.FirstOrDefault() == CompleteSetStatus.Uniform)
            {
                return 2;
            }

            return 3;
        }

        public string CompleteReceivingCheck(CompleteReceivingInfo receivingInfo)
        {
            var returnValue = "Y";

            CompleteSetReceivingType type = CompleteSetReceivingType.None;

            // The BOM component rows serve as the reference for the SKU check below and for both
            // IsComplete calls.
            var bomDetailComponents = _repo.GetByQuery<bom_detail>(x => x.BOM_ID == receivingInfo.BOM_ID, true, true).ToList();
            var bomDetailComponentsSkuIds = bomDetailComponents.Select(x => x.COMPONENT_SKU_ID).ToList();

            // Any submitted SKU that is not a component of this BOM aborts the whole check with a
            // business error.
            var diffCompete = receivingInfo.CompleteReceivingDTOS.Select(x => x.SKU_ID).ToList().Except(bomDetailComponentsSkuIds).ToList();
            if (diffCompete.Count() > 0)
            {
                throw new BusinessException(C.R("ReceiptService_Check28"));
            }

            decimal completeQty = 0;
            // completeQty is set only when a check succeeds. If the submitted lines form whole
            // sets on their own, type stays None.
            if (!IsComplete(bomDetailComponents, receivingInfo.CompleteReceivingDTOS, ref completeQty))
            {
                // The LPN's available stock of the component SKUs is merged with the submitted
                // lines, so inventory already on the LPN can finish the set.
                var inventorys = GetInventorys(receivingInfo.LPN_ID, bomDetailComponentsSkuIds)
                                .Select(x => new CompleteReceivingDTO { SKU_ID = x.SKU_ID, RECEIVE_QTY = x.AVAILABLE_QTY.Value}).ToList();
                inventorys.AddRange(receivingInfo.CompleteReceivingDTOS);

                if (!IsComplete(bomDetailComponents, inventorys, ref completeQty))
                {
                    // "N" means no set can be formed even with the LPN stock, and nothing is
                    // received.
                    return "N";
                }
                type = CompleteSetReceivingType.CompleteSet;
            }

            CompleteReceiving(receivingInfo, new CompleteInfo(receivingInfo.BOM_ID, receivingInfo.LPN_ID, type, completeQty));

            return returnValue;
        }

        /// <summary>
        /// 可组成配套的数量
        /// </summary>
        private bool IsComplete(List<bom_detail> bomDetails, List<CompleteReceivingDTO> inventorys, ref decimal completeQty)
        {
            var skusGroup = inventorys.GroupBy(x => x.SKU_ID);

            var complteSkuIds = bomDetails.Select(x => x.COMPONENT_SKU_ID).ToList();
            var lpnSkuIds = skusGroup.Select(x => x.Key).ToList();
            if (complteSkuIds.Except(lpnSkuIds).Count() > 0)
            {
                return false;
            }

            //1.所有SKU能够完整配套的，返回true
            inventorys = skusGroup.Select(x => new CompleteReceivingDTO() { SKU_ID = x.Key, RECEIVE_QTY = x.Sum(y => y.RECEIVE_QTY) }).ToList();

            // The join drops SKUs that are not in the BOM. Distinct collapses equal ratios, so a
            // count of 1 means every component agrees.
            var completeQtyList = inventorys.Join(bomDetails, x => x.SKU_ID, y => y.COMPONENT_SKU_ID, (x, y) => x.RECEIVE_QTY / y.BOM_QTY).Distinct().ToList();
            if (completeQtyList.Count == 1 && completeQtyList.Min() % 1 == 0)
            {
                completeQty = completeQtyList.Min();
                return true;
            }
            return false;
        }

        public List<receipt_detail> GetReceiptDetails(List<string> receiptIds)
        {
            return _repo.GetByQuery<receipt_detail>(a => receiptIds.Contains(a.RECEIPT_ID), true, false);
        }
        public List<ResponseIsRadicalMaterialDTO> SignReceiptDetailRadicalMaterial(List<ReceiptInfo> Receipts)
        {
            // A single query loads the lines of all requested receipts, and each request then
            // filters them by receipt id and its own line ids.
            var details = GetReceiptDetails(Receipts.Select(a => a.ReceiptId).Distinct().ToList());
            List<ResponseIsRadicalMaterialDTO> responses = new List<ResponseIsRadicalMaterialDTO>();
            foreach (var item in Receipts)
            {
                var detail = details.Where(a => a.RECEIPT_ID == item.ReceiptId && item.LineIds.Contains(a.LINE_ID)).ToList();
                var datas = DoSignReceiptDetailRadicalMaterial(detail, item.IsRadicalMaterial);
                responses.AddRange(datas);
            }

            return responses;
        }
        /// <summary>
        /// Each line is updated and committed on its own. A failure on one line is reported as "N"
        /// with the exception message, and the remaining lines are still processed. The result
        /// holds one response per line, in input order.
        /// </summary>
        public List<ResponseIsRadicalMaterialDTO> DoSignReceiptDetailRadicalMaterial(List<receipt_detail> details, string IsRadicalMaterial)
        {
            List<ResponseIsRadicalMaterialDTO> responses = new List<ResponseIsRadicalMaterialDTO>();
            foreach (var detail in details)
            {
                try
                {
                    detail.IS_RADICAL_MATERIAL = IsRadicalMaterial;
                    _repo.Update(detail);
                    _unitofWork.Commit();
                    responses.Add(new ResponseIsRadicalMaterialDTO()
                    {
                        ReceiptId = detail.RECEIPT_ID,
                        LineId = detail.LINE_ID,
                        InboundId = detail.INBOUND_ID,
                        InboundLineId = detail.INBOUND_LINE_ID,
                        IsOk = "Y"
                    });
                }
                catch (Exception ex)
                {
                    responses.Add(new ResponseIsRadicalMaterialDTO()
                    {
                        ReceiptId = detail.RECEIPT_ID,
                        LineId = detail.LINE_ID,
                        InboundId = detail.INBOUND_ID,
                        InboundLineId = detail.INBOUND_LINE_ID,
                        IsOk = "N",
                        Msg = ex.Message
                    });
                }
            }
            return responses;
        }
        public void UpdateReceiptLabel(List<string> orderIds, SetValueOption saveType, string labelIds)
        {
            // SetString combines each receipt's comma-separated LABEL with labelIds according to
            // saveType. All receipts are saved in one commit.
            _repo.GetByIDs<receipt>(r => r.RECEIPT_ID, orderIds, false)
                .ForEach(c => c.LABEL = CommonMethod.SetString(saveType, c.LABEL, labelIds, ","));
            _unitofWork.Commit();
        }

        public void BatchReceivingByLpn(List<BtachReceivingDataParamDTO> receivingDatas, bool isStrSplitMatching)
        {
            // Each searchData must be a ReceiptDetailHistoryEditDTO, or the cast throws. The
            // distinct receipt ids of the whole batch are stored before any line is received.
            _nowReceivingOrderIds = receivingDatas.Select(d => ((ReceiptDetailHistoryEditDTO)d.searchData).RECEIPT_ID).Distinct().ToList();
            receivingDatas.ForEach(d =>
            {
                // Items are received one at a time in list order, all with the same split-matching
                // flag.
                this.DetailReceivingNew(d.searchData, d.saveData, isStrSplitMatching);
            });
        }
    }
}
