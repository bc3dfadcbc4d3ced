/*
 * Builds the putaway lines for an LPN. It pairs each putaway detail that is still processing with
 * the suggested location of its task line, groups the lines by location and by owner, SKU and
 * pack, and takes pack quantities from pack details at a given level. It also handles
 * quality-inspection work: emergency-use requests write QC history for locked lines inside one
 * read-committed transaction, and there are checks before emergency-use confirmation and before
 * lot changes. Lot changes on QC lines are locked and handed to an inventory transfer service, and
 * receipt details of type "02" are checked against shipping history by case ID.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using S7CommonService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CacheParameter;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC;
using Quantum.FrameWorkCore.EFEx;
using static SCM.WMS7.DTO.Enum.Constant;
using SCM.WMS7.Model.Extension;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        /// <summary>
        /// 根据Lpn获取putaway明细
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<PutawayDetailQueryDTO> GetPutawayDetailsByLpn(string lpnId, string packLevel)
        {
            // Stays empty and is returned as is when there are no putaway details or no task
            // details for the LPN.
            var data = new List<PutawayDetailQueryDTO>();
            //获取所有库位数据
            var cacheLocationData = unity.Resolve<CacheLocationData>();

            //获取上架明细 
            var putawayDetails = GetPutawayDetailByLpn(lpnId);
            if (!putawayDetails.Any()) return data;

            //获取上架任务
            var putawayTaskDetails = GetPutawayTaskDetailByLpn(lpnId);
            if (!putawayTaskDetails.Any()) return data;

            //获取储位信息
            var locIds = putawayTaskDetails.Select(a => a.SUGGEST_LOC).Distinct().ToList();
            // The IDs are registered with the cache before GetLocations reads them, and sorting by
            // PT_LOGICAL_LOC sets the order of the returned rows.
            cacheLocationData.RegisterIds(locIds);
            var locData = cacheLocationData.GetLocations(locIds).OrderBy(d => d.PT_LOGICAL_LOC).ToList();

            // Each detail carries the SUGGEST_LOC of its matching task line as RECOMMEND_LOC, or
            // null when no task line matches.
            var putawayDetailData = GeneratePutawayDetail(putawayDetails, putawayTaskDetails);

            //获取所有规格信息
            var packIds = putawayDetails.Select(a => a.PACK_ID).Distinct().ToList();
            var packDetails = GetPackDetails(packIds, packLevel);

            foreach (var loc in locData)
            {
                // Only details whose RECOMMEND_LOC equals a cached location get through, so
                // details with a null or unknown location never reach the result.
                var putawayDetailGrops = putawayDetailData.Where(p => p.RECOMMEND_LOC == loc.LOC)
                    .GroupBy(p => new { p.OWNER_ID, p.SKU_ID, p.PACK_ID });

                foreach (var putawayDetailGrop in putawayDetailGrops)
                {
                    // The first DTO of each group is reused and overwritten with the group totals.
                    // For example, received quantities of 5 and 3 in one group become RECEIVED_QTY
                    // 8 on that DTO.
                    var putawayDetailInfo = putawayDetailGrop.First();
                    var packInfo = packDetails.FirstOrDefault(a => a.PACK_ID == putawayDetailGrop.First().PACK_ID);
                    putawayDetailInfo.RECEIVED_QTY = putawayDetailGrop.Sum(p => p.RECEIVED_QTY);
                    putawayDetailInfo.PUTAWAY_QTY = putawayDetailGrop.Sum(p => p.PUTAWAY_QTY);
                    // packDetails holds only rows at the requested pack level, so a pack with no
                    // row at that level keeps the PACK_QTY from the mapping.
                    putawayDetailInfo.PACK_QTY = packInfo == null ? putawayDetailInfo.PACK_QTY : packInfo.PACK_QTY.Value;
                    data.Add(putawayDetailInfo);
                }
            }
            return data;
        }

        /// <summary>
        /// 生成需要返回的数据
        /// </summary>
        /// <param name="putawayDetails"></param>
        /// <param name="putawayTaskDetails"></param>
        /// <returns></returns>
        public List<PutawayDetailQueryDTO> GeneratePutawayDetail(List<putaway_detail> putawayDetails, List<putaway_task_detail> putawayTaskDetails)
        {
            var data = new List<PutawayDetailQueryDTO>();
            foreach (var item in putawayDetails)
            {
                var d = WmsAutoMapper.Mapper.Map<putaway_detail, PutawayDetailQueryDTO>(item);
                // A task line matches on receipt ID, receipt line ID and PT_LINE_ID equal to the
                // detail's LINE_ID, and the first match wins.
                var putawayTaskDetailInfo = putawayTaskDetails.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID
                                                                                 && n.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID
                                                                                 && n.PT_LINE_ID == item.LINE_ID);
                d.RECOMMEND_LOC = putawayTaskDetailInfo?.SUGGEST_LOC;
                data.Add(d);
            }
            return data;
        }

        /// <summary>
        /// 根据LpnId获取上架明细
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<putaway_detail> GetPutawayDetailByLpn(string lpnId)
        {
            // Only details in Processing status are returned, the same filter
            // GetPutawayDetailByLpn's task counterpart uses.
            return _repo.GetByQuery<putaway_detail>(a => a.LPN_ID == lpnId
                                                      && a.PT_STATUS_SC == PutawayStatus.Processing);
        }

        /// <summary>
        /// 根据包装ID获取对应规格下面指定量纲的明细
        /// </summary>
        /// <param name="packIds"></param>
        /// <returns></returns>
        public List<pack_detail> GetPackDetails(List<string> packIds, string packLevel)
        {
            // The Contains call filters on a list of pack IDs, and the level must also match
            // exactly.
            return _repo.GetByQuery<pack_detail>(a => packIds.Contains(a.PACK_ID) && a.PACK_LEVEL == packLevel);
        }

        /// <summary>
        /// 根据LpnId获取上架任务
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<putaway_task_detail> GetPutawayTaskDetailByLpn(string lpnId)
        {
            return _repo.GetByQuery<putaway_task_detail>(t => t.LPN_ID == lpnId
                                                           && t.PT_STATUS_SC == PutawayStatus.Processing);
        }

        //紧急使用请求
        public void RejectQc(QcEmergencyUseInfo dto)
        {
            // Every requested QC line is locked under "CreateDetailHistory" before the transaction
            // starts. The locks stay held until the using block disposes them, after the commit or
            // rollback.
            using (var dismantlingLockManager =
                 QuantumLockManagerProxy.GetQuantumLockManager("CreateDetailHistory"))
            {
                dismantlingLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var item in dto.OrderIdInfos)
                {
                    foreach (var item1 in item.LINE_IDS)
                    {
                        dismantlingLockManager.Init(item.QC_ID, item1,
                            QuantumLockManagerProxy.LockCondition.NoWait
                        );
                        dismantlingLockManager.Lock();
                    }
                }

                var whConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();
                var _inboundInfoService = unity.Resolve<InboundInfoService>();
                var cache = unity.Resolve<CacheReceiptInfo>();
                using var sqlTransaction = _unitOfWork.DataContext.Database
                    .BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var item in dto.OrderIdInfos)
                    {
                        // Loads the lines of this QC into the cache so that cache.Get can find
                        // each line below.
                        cache.InitQcDetail(item.QC_ID, item.LINE_IDS);
                        foreach (var item1 in item.LINE_IDS)
                        {
                            var qcDetailInfo = cache.Get(item1);
                            // Takes the smaller of the remaining QC quantity in packs and the
                            // remaining requested quantity. For example, QC_QTY 100, QCD_QTY 40
                            // and PACK_QTY 10 give 6 packs. A request of 4 takes 4 and leaves 0,
                            // while a request of 10 takes 6 and carries 4 on to the next line.
                            var expectedQty = Math.Min(((qcDetailInfo.QC_QTY ?? 0) - (qcDetailInfo.QCD_QTY ?? 0)) /
                                                       (qcDetailInfo.PACK_QTY ?? 0),
                                dto.Info.EXPECTED_QTY ?? 0);
                            // The requested quantity is reduced in place on the incoming DTO, so
                            // the caller sees what is left after the method runs.
                            dto.Info.EXPECTED_QTY = dto.Info.EXPECTED_QTY - expectedQty;
                            var result = _inboundInfoService.QcDetailHistorySave(item.QC_ID,
                                item1.ToString(), "0", expectedQty.ToString(), "",
                                dto.Info.DAMAGE_REASON_SC, dto.Info.REMARK,
                                whConfigQueryDTO, null
                            );
                            // A non-empty result is treated as an error message, and throwing it
                            // sends control to the rollback below.
                            if(!StringHelper.IsEmpty(result))
                                throw new BusinessException(result);
                            // The inner break and the outer check below together stop both loops
                            // as soon as the request is used up.
                            if (dto.Info.EXPECTED_QTY <= 0)
                            {
                                break;
                            }
                        }

                        if (dto.Info.EXPECTED_QTY <= 0)
                        {
                            break;
                        }
                    }

                    sqlTransaction.Commit();
                }
                catch (Exception e)
                {
                    try
                    {
                        // The unit of work is reset before the rollback, and any failure during
                        // cleanup is only logged. The bare throw then re-raises the original
                        // exception with its stack.
                        _unitOfWork.Reset();
                        sqlTransaction.Rollback();
                    }
                    catch (Exception te)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(te.Message);
                    }

                    throw;
                }
            }
        }

        //紧急使用确认校验
        public void EmergencyUseConfirmValida(string qcId, List<string> guIdList)
        {
            // Fails if any selected history row has UDF1 other than "紧急". An empty GUID list
            // matches no rows and passes.
            if (_repo.GetQueryableByQuery<qc_detail_history>(q => q.QC_ID == qcId && guIdList.Contains(q.GUID) &&
                                                                 q.UDF1 != "紧急").Any())
            {
                throw new BusinessException("紧急使用上一节点为审核，不能确认");
            }
        }

        //检验修改属性
        public void CheckModifyLot(string qcId, List<decimal> lineIds)
        {
            var qcDetails = _repo.GetQueryableByQuery<qc_detail>(q => q.QC_ID == qcId && lineIds.Contains(q.LINE_ID));
            // Throws when none of the given lines exist for the QC.
            if (!qcDetails.Any())
            {
                throw new BusinessException("未查到质检明细");
            }
            // Every selected line must still have status 10; any other status blocks the lot
            // change.
            if (qcDetails.Any(a => a.QC_STATUS_SC != 10))
            {
                throw new BusinessException("已开始质检，不允许修改属性".R());
            }
        }

        //修改质检明细属性
        public void QcDetailModifyLot(QcDetailModifyLot qcDetailLot)
        {
            // The lock is named after InvTransferAppService.ModifyDetailLot, and each QC line is
            // locked before any data is generated.
            using (var quantumLockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(nameof(InvTransferAppService.ModifyDetailLot), (string)null, null,
                    QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var item in qcDetailLot.LineIds)
                {
                    quantumLockManager.Init(qcDetailLot.QcId, item,
                        QuantumLockManagerProxy.LockCondition.NoWait
                    );
                    quantumLockManager.Lock();
                }
                var invTransferAppService = unity.Resolve<InvTransferAppService>();
                var invTransferLotGenerateAndAdditionalProcess =
                    unity.Resolve<InvTransferLotGenerateAndAdditionalProcess>();
                // The process must be initialised with the QC, its lines and the new lot
                // attributes before it is attached to the transfer service and asked for data.
                invTransferLotGenerateAndAdditionalProcess.Init(qcDetailLot.QcId, qcDetailLot.LineIds,
                    qcDetailLot.LotAttribute);
                invTransferAppService.SetAdditionalProcess(invTransferLotGenerateAndAdditionalProcess);
                var invTransferEditDto = invTransferLotGenerateAndAdditionalProcess.GenerateData();
                // A null result means there is nothing to transfer, so the method returns without
                // confirming.
                if (invTransferEditDto == null)
                    return;

                invTransferAppService.OnekeyConfirm(invTransferEditDto);
            }
        }

        //入库明细入库校验
        public void CheckReceiptDetail(ReceiptDetailEditDTO detail)
        {
            var cacheReceiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
            // The receipt ID is registered before GetOrder reads that receipt's header.
            cacheReceiptRelatedData.Register(detail.RECEIPT_ID);
            var header = cacheReceiptRelatedData.GetOrder();
            // Only receipts of type "02" are checked; every other type passes at once.
            if (header.RECEIPT_TYPE_SC != "02")
                return;

            if (string.IsNullOrEmpty(detail.CASE_ID))
                throw new BusinessException(string.Format("入库明细行号:{0}货品:{1}箱号不能为空", detail.LINE_ID, detail.SKU_ID).R());

            // Only shipping history created within one year before the current local time counts
            // as an existing record for the case.
            if (!_repo.GetQueryableByQuery<shipping_detail_history>(a => a.CASE_ID == detail.CASE_ID && a.CREATED_DATE > DateTime.Now.AddYears(-1)).Any())
            {
                throw new BusinessException(string.Format("入库明细行号:{0}货品:{1}箱号:{2}不存在发货明细记录", detail.LINE_ID, detail.SKU_ID, detail.CASE_ID));
            }
        }
    }
}
