/*
 * Receives goods against receipt detail lines. The requested quantity is first checked against the
 * remaining expected quantity, or against the overage allowance of a matching inbound validation
 * rule. It is then split across the lines, and each line's share goes through the shared receiving
 * processor. DetailReceiving calls DetailReceivingRenHistoryDatas, which runs CheckReceivingQty
 * once and then GenerateRecevingByDetails for each line, using up skuItem.RECEIVED_QTY as it goes.
 * BatchUpdateLotAttribute copies lot attributes onto existing history rows matched by GUID, inside
 * one database transaction, calling Init for each receipt before updating its rows.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Data;
using Quantum.Framework.ServiceFramework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.CommonMethod;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 收货服务
    /// </summary>
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 检验数据
        /// </summary>
        /// <param name="receivingData">收货传入的数据</param>
        private void CheckRecevingData(ReceiptDetailHistoryEditDTO receivingData)
        {
            // The checks run in this order, so a request missing both the receipt ID and the line
            // ID reports only the receipt ID message.
            if (string.IsNullOrEmpty(receivingData.RECEIPT_ID))
            {
                throw new BusinessException(C.R("ReceiptService_Check12"));
            }
            if (CommonMethod.CheckIsNull(receivingData.RECEIPT_LINE_ID.ToString()))
            {
                throw new BusinessException(C.R("ReceiptService_Check13"));
            }
            // Zero and negative quantities are both rejected.
            if (receivingData.RECEIVED_QTY <= 0)
            {
                throw new BusinessException(C.R("ReceiptService_Check14"));
            }
        }

        /// <summary>
        /// 收货
        /// </summary>
        public void DetailReceiving(List<receipt_detail> details, ReceiptDetailHistoryEditDTO skuItem)
        {
            // The history list built for this call is not returned from here; it stays reachable
            // through receivingInfo.
            DetailReceivingRenHistoryDatas(details, skuItem);
        }

        /// <summary>
        /// 收货检测单据
        /// </summary>
        /// <param name="details">待处理数据</param>
        /// <param name="skuItem">收货的库存数据，如果不传入，则整托收货</param>
        private List<receipt_detail_history> DetailReceivingRenHistoryDatas(List<receipt_detail> details, ReceiptDetailHistoryEditDTO skuItem)
        {
            // Reset on each call so it holds only the history rows produced by this call.
            receivingInfo = new List<receipt_detail_history>();
            // First() throws on an empty list, and the lot rows are loaded only for the first
            // line's receipt.
            var receiptId = details.First().RECEIPT_ID;
            var lineIds = details.Select(s => s.LINE_ID).ToList();
            // Lot rows for the whole receipt are loaded once; the loop below picks each line's row
            // by LINE_ID and throws if a line has none.
            var lotDate = _repo.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == receiptId);

            decimal percentOverageAsn = 0;
            var IsProcessRejectQty = false;
            // Validation covers all lines together, before any line is processed, and returns the
            // overage fraction and the reject flag through ref for the per-line split.
            CheckReceivingQty(details, skuItem, ref percentOverageAsn, ref IsProcessRejectQty);

            foreach (var detailitem in details)
            {
                receivingProc.SetProcessData(detailitem);
                // 只要作处理库存逻辑，不处理其他，依赖于processdata进行
                receivingProc.Exceute(GenerateRecevingByDetails(detailitem, lotDate.First(f => f.LINE_ID == detailitem.LINE_ID), skuItem, percentOverageAsn, IsProcessRejectQty));
                // GenerateRecevingByDetails lowers skuItem.RECEIVED_QTY by each line's share, so
                // the loop ends once the whole request has been placed.
                receivingInfo.AddRange(receivingProc.Data);
                // 如果当前skuitem的收货总数为0，则停止循环
                if (skuItem.RECEIVED_QTY == 0) { break; }
            }
            return receivingInfo;
        }

        /// <summary>
        /// 收货检测单据
        /// </summary>
        /// <param name="details">待处理数据</param>
        /// <param name="skuItem">收货的库存数据，如果不传入，则整托收货</param>
        /// <param name="percentOverageAsn">收货超收0%</param>
        private void CheckReceivingQty(List<receipt_detail> details, ReceiptDetailHistoryEditDTO skuItem, ref decimal percentOverageAsn, ref bool IsProcessRejectQty)
        {
            // Used only to turn PERCENT_OVERAGE_ASN into a fraction for the error message.
            int percentage = 100;
            // 收货总共应收的产品数量 = SUM（产品应收数量 - 产品已收货数量）
            decimal? totalExpQty = details.Sum(n => (n.EXPECTED_QTY - n.RECEIVED_QTY) - n.REJECTED_QTY);

            // The SKU, owner and receipt come from the first line only, so rule lookup follows
            // that line.
            var firstDetail = details.First();
            var skuOwnerId = firstDetail.SKU_OWNER_ID;
            var ownerId = firstDetail.OWNER_ID;
            var skuId = firstDetail.SKU_ID;
            var receiptId = firstDetail.RECEIPT_ID;

            // An empty SKU owner falls back to the receipt owner for every keyed SKU lookup below.
            if (string.IsNullOrEmpty(skuOwnerId))
            {
                skuOwnerId = ownerId;
            }

            // 产品规则信息
            var skuRule = _repo.GetByID<sku_rule>(skuOwnerId, skuId);

            string validationInReleId = string.Empty;
            // The SKU-level rule wins; the owner's rule is read only when the SKU has none.
            if (null != skuRule && !string.IsNullOrEmpty(skuRule.VALIDATION_IN_RULE_ID))
            {
                validationInReleId = skuRule.VALIDATION_IN_RULE_ID;
            }

            // 没取到产品级验收规则的时候，取整单关联货主的验收规则
            if (string.IsNullOrEmpty(validationInReleId))
            {
                var ownerEntity = _repo.GetByID<owner>(ownerId);
                if (null != ownerEntity && !string.IsNullOrEmpty(ownerEntity.VALIDATION_IN_RULE_ID))
                {
                    validationInReleId = ownerEntity.VALIDATION_IN_RULE_ID;
                }
            }

            // A null requested quantity counts as 0.
            decimal realCheckInQty = skuItem.RECEIVED_QTY ?? 0;

            // 查询单据上关联的验收规则，如果没有改规则，直接返回单据头计算结果
            if (string.IsNullOrEmpty(validationInReleId))
            {
                // Example: expected 10, received 4 and rejected 1 leave 5, so a request of 6
                // throws.
                if (totalExpQty < realCheckInQty)
                {
                    throw new BusinessException(C.R("Inbound_000036")); //实际验收数量不能大于应验收数量
                }
            }
            else
            {
                //根据验收规则获取后续
                var validationInRule = _repo.GetQueryableByQuery<validation_in_rule>(r => r.VALIDATION_IN_RULE_ID == validationInReleId)
                    .AsNoTracking()
                    .Select(r => new ValidationInRuleEditDTO() { VALIDATION_IN_RULE_ID = r.VALIDATION_IN_RULE_ID, IS_MANDATORY_MATCHING_RULE = r.IS_MANDATORY_MATCHING_RULE })
                    .FirstOrDefault();
                // The rule detail rows come through CacheMethod, not from the repository.
                var validationRuleDetailList = CacheMethod.GetValidationInRuleDetail(validationInReleId, _unity);

                // 算取skuedit
                var skuEntity = _repo.GetByID<sku>(skuOwnerId, skuId);
                var skuLocEntity = _repo.GetByID<sku_loc>(skuOwnerId, skuId);
                var skuUdfEntity = _repo.GetByID<sku_udf>(skuOwnerId, skuId);
                var skuBarcode = _repo.GetByID<sku_barcode>(skuOwnerId, skuId);
                var skuAlias = _repo.GetByID<sku_alias>(skuOwnerId, skuId);

                // Successive maps merge the SKU, its rule, UDF, barcode and alias into one DTO;
                // later maps overwrite properties an earlier map already set.
                SkuEditDTO skuEdit = new SkuEditDTO();
                WmsAutoMapper.Mapper.Map(skuEntity, skuEdit);
                WmsAutoMapper.Mapper.Map(skuRule, skuEdit);
                WmsAutoMapper.Mapper.Map(skuUdfEntity, skuEdit);
                WmsAutoMapper.Mapper.Map(skuBarcode, skuEdit);
                WmsAutoMapper.Mapper.Map(skuAlias, skuEdit);

                // 计算receiptedit
                receipt receiptEntity = _repo.GetByID<receipt>(receiptId);
                // The receipt DTO is built the same way from the header, transport, trade partner
                // and UDF rows, so the rule filter can match on order fields.
                ReceiptEditDTO receiptEdit = new ReceiptEditDTO();
                WmsAutoMapper.Mapper.Map(receiptEntity, receiptEdit);
                var transport = receiptEntity.receipt_transport;
                var tradePartnerReceipt = receiptEntity.receipt_trade_partner;
                WmsAutoMapper.Mapper.Map(transport, receiptEdit);
                WmsAutoMapper.Mapper.Map(tradePartnerReceipt, receiptEdit);
                var udfReceipt = _repo.GetByID<receipt_udf>(receiptId);
                WmsAutoMapper.Mapper.Map(udfReceipt, receiptEdit);

                // 必须匹配，检验ASN是什么规则
                if ("Y".Equals(validationInRule.IS_MANDATORY_MATCHING_RULE))
                {
                    // A mandatory rule with no detail rows cannot be matched, so receiving stops.
                    if (null == validationRuleDetailList || validationRuleDetailList.Count == 0)
                    {
                        throw new BusinessException(C.R("Inbound_000018"));
                    }
                }

                if (null != validationRuleDetailList && validationRuleDetailList.Count > 0)
                {
                    // Chooses the rule detail that fits this order and SKU; null means none
                    // matched.
                    var validationRuleDetail = _inboundFunctiion.ValidationInOrderAndSkuFilter(_unity, validationRuleDetailList, receiptEdit, skuEdit, details);
                    // When the rule is not mandatory and nothing matched, or the matched detail
                    // has no overage flag, no quantity check is made at all.
                    if ("Y".Equals(validationInRule.IS_MANDATORY_MATCHING_RULE) && null == validationRuleDetail)
                    {
                        throw new BusinessException(C.R("Inbound_000018"));
                    }

                    // 规则中的超收设定大于零的时候，则放开可以收货的数量多出来
                    if (null != validationRuleDetail && !string.IsNullOrEmpty(validationRuleDetail.IS_OVERAGE_VALIDATION_ASN) && "Y".Equals(validationRuleDetail.IS_OVERAGE_VALIDATION_ASN))
                    {
                        // 获取应收总量和实际验收总量
                        decimal sumExpectedQty = 0;
                        decimal sumReceivedQty = 0;

                        decimal sumREJECTEDQty = 0;

                        var detailDatas = details.Select(n => new
                        {
                            EXPECTED_QTY = n.EXPECTED_QTY,
                            RECEIVED_QTY = n.RECEIVED_QTY,
                            REJECTED_QTY = n.REJECTED_QTY
                        }).ToList();

                        sumExpectedQty = detailDatas.Sum(n => n.EXPECTED_QTY.GetValueOrDefault());
                        sumReceivedQty = detailDatas.Sum(n => n.RECEIVED_QTY.GetValueOrDefault());

                        // Rejected quantities count against the limit only when the rule says so;
                        // the same flag makes the per-line split subtract rejections.
                        if (validationRuleDetail.IS_OVERAGE_VALIDATION_REJECTED == "Y")
                        {
                            IsProcessRejectQty = true;
                            sumREJECTEDQty = detailDatas.Sum(n => n.REJECTED_QTY.GetValueOrDefault());
                        }


                        // 主入库单 超收设定绝对值 = 超收设置 * 应收总量
                        percentOverageAsn = (validationRuleDetail.PERCENT_OVERAGE_ASN ?? 0) / 100;
                        // Example: expected 100 with PERCENT_OVERAGE_ASN 10 gives a fraction of
                        // 0.1 and a limit of 10.
                        decimal overageLimitAsn = sumExpectedQty * percentOverageAsn;
                        // Continuing that example, with 95 received and 3 rejected counted, at
                        // most 100 + 10 - 95 - 3 = 12 may be received now, so 13 throws.
                        if (realCheckInQty > sumExpectedQty + overageLimitAsn - sumReceivedQty - sumREJECTEDQty)
                        {
                            // The message shows the configured overage as a percent string.
                            throw new BusinessException(string.Format(C.R("Inbound_000037"), CommonMethod.GetDecValue(validationRuleDetail.PERCENT_OVERAGE_ASN / percentage).ToString("P")));
                        }
                    }
                }
                else
                {
                    // Rules exist but there are no detail rows and matching is not mandatory, so
                    // the plain remaining-quantity check applies.
                    if (totalExpQty < realCheckInQty)
                    {
                        throw new BusinessException(C.R("Inbound_000036")); //实际验收数量不能大于应验收数量
                    }
                }
            }
        }

        /// <summary>
        /// 1: 生成收货数据
        /// 2: 判断是否需要收货头的托盘
        /// 3: 判断是否需要收货托盘上的箱，判断规则：如果在详细数据中包含上架类型，则收货对接生成箱号，反之则不生成箱号
        /// </summary>
        /// <param name="detail">单据数据</param>
        /// <param name="lotData">LOT数据</param>
        /// <param name="skuItem">传入的收货数据</param>
        /// <param name="percentOverageAsn">收货超收0%</param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> GenerateRecevingByDetails(receipt_detail detail, receipt_detail_lot lotData, ReceiptDetailHistoryEditDTO skuItem, decimal percentOverageAsn, bool isProcessRejectQty)
        {
            // The history row starts from the detail line and its lot row.
            var datas = _inboundFunctiion.GenerateReceiptDetailHistory(detail, lotData);
            decimal? value = 0;
            if (isProcessRejectQty)
            {
                value = detail.REJECTED_QTY == null ? 0 : detail.REJECTED_QTY;
            }
            // Line capacity is expected times (1 + overage), less received, less rejected when
            // flagged; for example 20 * 1.1 - 5 - 2 = 15.
            datas.RECEIVED_QTY = ((detail.EXPECTED_QTY * (1 + percentOverageAsn)) - detail.RECEIVED_QTY) - value; ;
            // If the remaining request is smaller than the capacity, the line takes all of it and
            // the request drops to 0, which ends the caller's loop.
            if (datas.RECEIVED_QTY > skuItem.RECEIVED_QTY)
            {
                datas.RECEIVED_QTY = skuItem.RECEIVED_QTY;
                skuItem.RECEIVED_QTY = 0;
            }
            else
            {
                // Otherwise the line takes its full capacity, and GetDecReduce lowers the request
                // by that share so the next line gets the remainder.
                skuItem.RECEIVED_QTY = CommonMethod.GetDecReduce(skuItem.RECEIVED_QTY, datas.RECEIVED_QTY);
            }
            var copyFileds = lotAttrFileds;
            copyFileds.AddRange(recevingUdfFileds);
            copyFileds.AddRange(recevingToFileds);
            // Copies the listed lot, UDF and destination fields from the request onto the new row.
            SCM.WMS7.DTO.AutoMapper.Extend(datas, skuItem, includeFields: copyFileds.ToArray());

            return new List<ReceiptDetailHistoryEditDTO> { datas };
        }


        /// <summary>
        /// 检测是否有多余的数据传入
        /// </summary>
        /// <param name="datas">检测的数据</param>
        private void CheckReceiptHistoryDatas(List<ReceiptDetailHistoryEditDTO> datas)
        {
            // Every row needs a GUID, since update rows are matched by GUID.
            if (datas.Any(a => string.IsNullOrEmpty(a.GUID)))
            {
                throw new BusinessException(C.R("ReceiptService_Check15"));//有传入验收批次GUID为空，情确认，本次操作已取消
            }
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        /// <param name="datas">收货形成的数据</param>
        /// <param name="IsBuildPutaway">是否构建上架内容，由这个参数决定</param>
        public void BatchUpdateLotAttribute(List<ReceiptDetailHistoryEditDTO> datas,bool IsBuildPutaway=false)
        {
            // Runs before the transaction opens, so bad input never starts one.
            CheckReceiptHistoryDatas(datas);
            var guids = datas.Select(s => s.GUID).ToList();
            var user = UserContext.GetLoginUser();
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Loads the stored history rows for the given GUIDs and groups them by
                    // receipt, so Init runs once per receipt.
                    var groupeDatas = _repo.GetByQuery<receipt_detail_history>(q => guids.Contains(q.GUID), true).GroupBy(g => g.RECEIPT_ID);
                    foreach (var groupItem in groupeDatas)
                    {
                        // Must run before the group's updates so per-receipt work uses this
                        // receipt.
                        Init(groupItem.Key);
                        groupItem.ToList().ForEach(f =>
                        {

                            // Takes lot attributes from the incoming row with the same GUID; with
                            // duplicate GUIDs the first one wins.
                            SCM.WMS7.DTO.AutoMapper.Extend(f, datas.First(f1 => f1.GUID == f.GUID), includeFields: lotAttrFileds.ToArray());

                            f.UPDATED_BY = user.UserID;
                            f.UPDATED_DATE = DateTime.Now;
                            _repo.Update(f);
                        });
                        // Lot attributes are recalculated after every row in the group is updated;
                        // putaway data is built only when IsBuildPutaway is true.
                        UpdateLotAttribute(groupItem.ToList());
                        if(IsBuildPutaway)
                        {
                            // 生成上架内容
                            BuildPutwayDatas(groupItem.ToList());
                        }
                    }
                    // The unit of work saves first so its changes fall inside the open transaction
                    // before it commits.
                    _unitofWork.Commit();
                    transaction.Commit();
                }
                catch (Exception er)
                {
                    try
                    {
                        // A failed rollback is only logged, so the original exception is still the
                        // one raised.
                        transaction.Rollback();
                    }
                    catch (Exception erx)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(erx.Message);
                    }
                    // Rethrows the caught exception so the caller sees the failure.
                    throw er;
                }
            }
        }
    }
}
