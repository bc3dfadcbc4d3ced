/*
 * Records quality-inspection data for received goods: a destroy sample that moves the sampled
 * quantity off a pallet, plus per-item and per-sample inspection results. SaveDestroyData gets
 * receipt ids from GetReceiptIds and rejects inspection lines whose QCD_UDF10 already holds a
 * sample quantity. It then updates the qc_detail row and creates and confirms an inventory move
 * inside one transaction. SaveQcItemSimpleDetailById replaces an item's stored sample values and
 * lets initItemResult grade them against the item's limits, while GetQcItemSimpleDetail reads them
 * back comma-joined. All methods share the class's repo and unitOfWork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.Enums;
using SCM.WMS7.Model.Extensions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Interfaces;
using SCM.WMS7.Service.StoredProcedures;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Interfaces.LocationAssign;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 销毁数据保存
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="simpleCount"></param>
        /// <param name="extLot"></param>
        /// <param name="skuId"></param>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        /// <param name="caseId"></param>
        /// <exception cref="BusinessException"></exception>
        public void SaveDestroyData(string receiptId, string simpleCount, string extLot, string skuId, string lpnId, string loc, string caseId)
        {
            // Holds the message of any failure inside the transaction so it can be raised again as
            // a BusinessException after the transaction is disposed.
            string _exceptionMessage = string.Empty;

            var using_key = "SaveDestroyData";
            var using_value = lpnId;

            // The lock key combines a fixed method name with the pallet id, and the lock is scoped
            // to the using block, so every step below runs under it.
            using (var lockObj = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(using_key, using_value))
            {

                lockObj.SetWhId(unity.GetWhGid());

                lockObj.Lock();

                // These receipt ids come from the pallet's inventory and may differ from the
                // receiptId argument, which is used only for the received total and the inventory
                // lookup. When skuId or extLot is empty the list is empty, so no qc rows match and
                // no qc_detail is checked or updated.
                List<string> _receiptIds = GetReceiptIds(lpnId, extLot, skuId, caseId);

                var _qcs = repo.GetByQuery<qc>(c => _receiptIds.Contains(c.RECEIPT_ID));

                //根据送检单获取质检单号
                var _qcIds = _qcs.Select(c => c.QC_ID).Distinct().ToList();

                //根据质检单获取对应的质检明细
                var _qcdetails = repo.GetByQuery<qc_detail>(c => _qcIds.Contains(c.QC_ID) && c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot);

                //校验之前有没有取样
                if (_qcdetails.Any(c => !string.IsNullOrEmpty(c.QCD_UDF10)))
                {
                    // A non-empty QCD_UDF10 is the marker set further down in this method, so a
                    // given SKU and external lot can be sampled only once.
                    throw new BusinessException($"物料编码{skuId}外部批号{extLot}已取样,数量{_qcdetails.First().QCD_UDF10}");
                }

                //抽样数量转换
                decimal _putawayQty = default(decimal);
                if (!decimal.TryParse(simpleCount, out _putawayQty))
                {
                    throw new BusinessException("抽样数量数据格式错误");
                }

                //收货数量-总量
                var total = repo.GetByQuery<receipt_detail_history>(c => c.RECEIPT_ID == receiptId && c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot).Sum(c => c.RECEIVED_QTY);

                // The received total is summed over all history rows for this receipt, SKU and
                // lot. For example, rows of 40 and 60 give 100, so a sample of 120 is rejected.
                if (total < _putawayQty)
                {
                    throw new BusinessException("抽样数量大于收货量");
                }

                //根据查到的数据生成一条移库任务
                var invs = repo.GetByQuery<vinventory>(c => c.RECEIPT_ID == receiptId
                && c.LPN_ID == lpnId
                && c.SKU_ID == skuId
                && c.EXTERNAL_LOT == extLot
                && c.AVAILABLE_QTY >= (decimal?)_putawayQty, true);

                //根据箱子做过滤
                if (!string.IsNullOrEmpty(caseId))
                {
                    // The case filter runs in memory on the already loaded list, after the
                    // quantity filter in the query.
                    invs = invs.Where(c => c.CASE_ID == caseId).ToList();
                }

                if (invs.Count == 0)
                {
                    throw new BusinessException($"未匹配到入库单{receiptId}托盘{lpnId}货品{skuId}外部批号{extLot}可用数量大于{_putawayQty}的库存");
                }
                // Only the first matching inventory row is used, so the whole sample quantity must
                // be available in a single row, as the AVAILABLE_QTY condition requires.
                var firstInv = invs.First();

                InvMoveEditDTO _editDTO = new InvMoveEditDTO()
                {
                    OWNER_ID = firstInv.OWNER_ID,
                    MOVE_TYPE_SC = SCM.Contract.Common.Enums.MoveType.Normal.ToString(),
                    MOVE_MODE_SC = SCM.Contract.Common.Enums.MoveMode.STMove.ToString(),
                    DETAILS = new List<InvMoveDetailEditDTO>()
                };

                // The move has one detail: it takes the sampled quantity from the source row's
                // location, lot and case to the target location loc, with the target pallet set to
                // the text "无".
                _editDTO.DETAILS.Add(new InvMoveDetailEditDTO()
                {
                    OWNER_ID = firstInv.OWNER_ID,
                    SKU_ID = firstInv.SKU_ID,
                    MOVE_QTY = _putawayQty,
                    TO_LOC = loc,
                    LPN_ID = firstInv.LPN_ID,
                    CASE_ID = firstInv.CASE_ID,
                    LOC = firstInv.LOC,
                    LOT = firstInv.LOT,
                    KEY_LOT = firstInv.KEY_LOT,
                    TO_LPN_ID = "无"
                });


                var _invMoveService = unity.Resolve<InvMoveServiceNew>();
                // The qc_detail change and the move confirmation share this ReadCommitted
                // transaction, so a failure in either rolls back both.
                var trans = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    //找到我要修改的数据
                    var oe = _qcdetails.FirstOrDefault(c =>
                    c.SKU_ID == skuId
                    && c.EXTERNAL_LOT == extLot);
                    //如果找到的不等于空
                    if (oe != null)
                    {
                        var _modify = oe; 

                        // QC_QTY becomes the expected quantity minus the sample. For example,
                        // expected 100 and a sample of 3 give 97.
                        _modify.QC_QTY = oe.EXPECTED_QTY - _putawayQty;

                        // The raw input text is stored, not the parsed decimal. This is the value
                        // that the earlier check treats as proof of a prior sample.
                        _modify.QCD_UDF10 = simpleCount;

                    } 

                    _invMoveService.CreateAndOneClickConfirm(_editDTO, _editDTO.DETAILS);

                    trans.Commit();
                }
                catch (Exception emo)
                {
                    try
                    {
                        // The unit of work is reset before the rollback so that tracked changes
                        // from the failed attempt are not carried into later saves.
                        _exceptionMessage = emo.Message;

                        UnitOfWorkExtension.Reset(unitOfWork);

                        trans.Rollback();
                    }
                    catch (Exception eml)
                    {
                        LogEx.LogDebug(eml.Message);
                    }
                }
                finally
                {
                    trans.Dispose(); 
                }
                // Only the message survives; the error is raised again here, still inside the lock
                // block.
                if (!string.IsNullOrEmpty(_exceptionMessage))
                {
                    throw new BusinessException(_exceptionMessage);
                }

            }
        }

        /// <summary>
        /// Runs a deferred query over the pallet's inventory view and narrows it step by step,
        /// returning the distinct receipt ids or throwing if no row matches.
        /// </summary>
        private List<string> GetReceiptIds(string lpnId, string extLot, string skuId, string caseId)
        {
            var invs = repo.GetQueryableByQuery<vinventory>(c => c.LPN_ID == lpnId, false);

            if (!invs.Any())
            {
                throw new BusinessException("找不到此托盘" + lpnId + "对应的库存信息");
            }

            //如果是机台码不需要走下面逻辑
            if (string.IsNullOrEmpty(skuId) || string.IsNullOrEmpty(extLot))
            {
                // Machine-code lookups (no SKU or lot) skip receipt matching, and the caller then
                // works with an empty receipt list.
                return new List<string>();
            }

            invs = invs.Where(c => c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot);

            if (!string.IsNullOrEmpty(caseId))
            {
                invs = invs.Where(c => c.CASE_ID == caseId);
            }

            if (!invs.Any())
            {
                throw new BusinessException("找不到此托盘" + lpnId + " 货品" + skuId + " 批次号" + extLot + "对应的库存信息");
            }

            // Several inventory rows on one pallet can share a receipt, so duplicates are removed.
            return invs.Select(c => c.RECEIPT_ID).Distinct().ToList();
        }

        /// <summary>
        /// 按查询条件保存质检单明细
        /// </summary>
        /// <param name="detailDto"></param>
        public void SaveQcDetailById(QcDetailEditDTO detailDto, string qcType, string qcRemark)
        {
            // The inspection order leads to its receipt, and that receipt's R_UDF1 gives the
            // submission order id used to load details.
            var detail = repo.GetByID<qc>(detailDto.QC_ID)?.RECEIPT_ID;

            var rId = repo.GetByID<receipt_udf>(detail)?.R_UDF1;

            if (string.IsNullOrEmpty(rId))
            {
                throw new BusinessException("没有查到匹配到对应的送检单");
            }

            var qcdetails = GetQcDetail(rId, "", false);

            if (qcdetails.Count == 0)
            {
                throw new BusinessException($"没有查到匹配到质检单号[{detailDto.QC_ID}]行号[{detailDto.LINE_ID}]的质检明细");
            }
            // The empty string and false passed here are the same values given to GetQcDetail
            // above.
            CommonSaveQcDetail(qcdetails, detailDto, qcType, qcRemark, false, "");
        }

        /// <summary>
        /// 质检项明细修改
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="optionRes"></param>
        public void SaveQcItemDetailById(int itemId, string optionRes)
        {
            var detail = repo.GetByID<tt_brinezo_qc_item_result>(itemId);

            if (detail == null)
            {
                throw new BusinessException($"没有查到匹配质检项ID[{itemId}]的记录");
            }

            // The result is overwritten directly with the given text, without grading any stored
            // sample values.
            detail.SKU_QC_ITEM_ID_RESULT = optionRes;

            unitOfWork.Commit(true);
        }

        /// <summary>
        /// Returns the item's sample values in insertion order (by ID), joined with commas, which
        /// mirrors the input format of SaveQcItemSimpleDetailById.
        /// </summary>
        public string GetQcItemSimpleDetail(int itemId)
        {
            var data = repo.GetByQuery<tt_brinezo_qc_simple_result>(c => c.QC_ITEM_RESULT_ID == itemId).OrderBy(c => c.ID).ToList();

            if (data.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(',', data.Select(c => c.QC_ITEM_SIMPLE_RESULT).ToList());
        }

        /// <summary>
        /// 质检项抽样结果
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="optionRes"></param>
        /// <exception cref="BusinessException"></exception>
        public string SaveQcItemSimpleDetailById(int itemId, string optionRes)
        {
            // Existing samples for the item are deleted first, so each call replaces the whole set
            // rather than adding to it.
            repo.BatchDelete<tt_brinezo_qc_simple_result>(c => c.QC_ITEM_RESULT_ID == itemId);

            var itemResult = repo.GetByID<tt_brinezo_qc_item_result>(itemId);

            if (itemResult == null)
            {
                throw new BusinessException($"没有查到匹配质检项ID[{itemId}]的记录");
            }

            // Empty entries are dropped, so "1,,2" yields two samples.
            var resList = optionRes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Grades the samples and writes the pass or fail text onto the tracked item row, which
            // the commit below saves together with the new samples.
            initItemResult(itemResult, resList);

            var resListLine = resList.Select(c => new tt_brinezo_qc_simple_result()
            {
                QC_ITEM_RESULT_ID = itemId,
                QC_ITEM_SIMPLE_RESULT = c.ToString(),
                CREATE_BY = _user.UserID,
                CREATE_DATE = DateTime.Now
            });

            repo.BatchInsert(resListLine.ToArray());
            unitOfWork.Commit(true);

            // Returns the grade that initItemResult just computed.
            return itemResult.SKU_QC_ITEM_ID_RESULT;
        }

        /// <summary>
        // 合格: >= or >，[i达标值,∞); <=or <，(-∞,i达标值]
        // 根据每个抽样值逐个计算
        // 初始化质检项结果
        /// </summary>
        /// <param name="itemResult"></param>
        /// <exception cref="BusinessException"></exception>
        private void initItemResult(tt_brinezo_qc_item_result itemResult, List<string> resList)
        {
            // 超上下限数值
            decimal _lowerValue;
            decimal _upperValue;

            string lowerString = itemResult.INSPECTION_LOWER_LIMIT;// 下限值
            string lowerMethod = itemResult.INSPECTION_LOWER_METHOD;// 下限判定
            string upperString = itemResult.INSPECTION_UPPER_LIMIT;// 上限值
            string upperMethod = itemResult.INSPECTION_UPPER_METHOD;// 上限判定
            string standardValue = itemResult.INSPECTION_STANDARD;

            _lowerValue = default(decimal);
            _upperValue = default(decimal);

            // An empty limit means the limit is not set; a non-empty limit that does not parse as
            // a decimal is rejected.
            if (!string.IsNullOrEmpty(lowerString) && !decimal.TryParse(lowerString, out _lowerValue))
            {
                throw new BusinessException("质检项ID[" + itemResult.QC_ID + "]的下限值维护有误");
            }

            if (!string.IsNullOrEmpty(upperString) && !decimal.TryParse(upperString, out _upperValue))
            {
                throw new BusinessException("质检项ID[" + itemResult.QC_ID + "]的上限值维护有误");
            }

            List<decimal> _resDecimalList = new List<decimal>(); //抽样结果集

            // Every sample must be numeric, even when the grading below compares raw strings
            // against the standard value.
            foreach (var s in resList)
            {
                decimal cVal = default(decimal);
                if (!decimal.TryParse(s, out cVal))
                {
                    throw new BusinessException("抽样结果输入有误");
                }
                _resDecimalList.Add(cVal);
            }


            // The method fields must equal these full-width symbols exactly. Any other text makes
            // that bound's check false, which grades the item as failing.
            string _lowerT = "＞=";
            string _lowerF = "＞";
            string _uppertT = "＜=";
            string _uppperF = "＜";

            bool _zLower = false; // 下限置位
            bool _zUpper = false; // 上限置位
            // A limit counts as set only when it is zero or more, so a negative limit is treated
            // the same as an empty one.
            if (!string.IsNullOrEmpty(lowerString))
            {
                _lowerValue = Convert.ToDecimal(lowerString);
                if (_lowerValue >= 0)
                {
                    _zLower = true;
                }
            }
            if (!string.IsNullOrEmpty(upperString))
            {
                _upperValue = Convert.ToDecimal(upperString);
                if (_upperValue >= 0)
                {
                    _zUpper = true;
                }
            }


            // With no usable limit, each sample text must equal INSPECTION_STANDARD exactly. An
            // empty sample list passes, because Any finds nothing.
            if (!_zLower && !_zUpper) // 上下限均为空
            {
                if (resList.Any(c => c != standardValue))
                {
                    itemResult.SKU_QC_ITEM_ID_RESULT = "不合格";
                    return;
                }

                itemResult.SKU_QC_ITEM_ID_RESULT = "合格";
                return;
            }

            if (_zLower && !_zUpper) //下限置位且上限为空
            {
                _lowerValue = Convert.ToDecimal(lowerString);
                // With "＞=" the lower bound is inclusive, and with "＞" it is exclusive. For
                // example, with lower limit 5, samples 5 and 6 pass under "＞=", but under "＞" the
                // 5 fails.
                if ((lowerMethod == _lowerT && !_resDecimalList.Any(c => c < _lowerValue))
                    || (lowerMethod == _lowerF && !_resDecimalList.Any(c => c <= _lowerValue)))
                {
                    itemResult.SKU_QC_ITEM_ID_RESULT = "合格";
                    return;
                }

                itemResult.SKU_QC_ITEM_ID_RESULT = "不合格";
                return;
            }

            if (!_zLower && _zUpper) //上限置位且下限为空
            {
                _upperValue = Convert.ToDecimal(upperString);
                // This mirrors the lower bound. With upper limit 10, a sample of 10 passes under
                // "＜=" and fails under "＜".
                if ((upperMethod == _uppertT && !_resDecimalList.Any(c => c > _upperValue))
                    || (upperMethod == _uppperF && !_resDecimalList.Any(c => c >= _upperValue)))
                {
                    itemResult.SKU_QC_ITEM_ID_RESULT = "合格";
                    return;
                }

                itemResult.SKU_QC_ITEM_ID_RESULT = "不合格";
                return;
            }

            if (_zLower && _zUpper) //上下限均置位
            {
                _lowerValue = Convert.ToDecimal(lowerString);
                _upperValue = Convert.ToDecimal(upperString);

                // Both bounds are checked on their own, and the item passes only if every sample
                // is within both. For example, with limits 5 "＞=" and 10 "＜", samples 5 and 9 pass
                // but 10 fails.
                bool chkLower = ((lowerMethod == _lowerT && !_resDecimalList.Any(c => c < _lowerValue))
                                    || (lowerMethod == _lowerF && !_resDecimalList.Any(c => c <= _lowerValue)));

                bool chkUpper = ((upperMethod == _uppertT && !_resDecimalList.Any(c => c > _upperValue))
                                    || (upperMethod == _uppperF && !_resDecimalList.Any(c => c >= _upperValue)));

                if (chkLower && chkUpper || chkLower && chkUpper || chkLower && chkUpper || chkLower && chkUpper)
                {
                    itemResult.SKU_QC_ITEM_ID_RESULT = "合格";
                    return;
                }

                itemResult.SKU_QC_ITEM_ID_RESULT = "不合格";
                return;

            }

        }
    }
}
