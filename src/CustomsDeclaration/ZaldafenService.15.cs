/*
 * Records a second QC sampling pass for one SKU of a QC order by spreading the submitted good,
 * damage and concession quantities across the order's open detail lines. CreatedQcDetailHistories
 * runs under a distributed lock keyed on the QC and SKU, and validates the lines, the SKU state
 * and the inventory lots. It then walks the sorted lines and, for each one, calls CalculateQty to
 * split that line's waiting quantity, BuildGeneralHistoriesDto to turn the split into a history
 * request, and the QC process service to create the history. Commits are held back until all lines
 * are processed; then the histories are committed and confirmed, and the QC status refresh is
 * queued after the receipt commit.
 */
using SCM.WMS7.DTO.Other;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.QC;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WorkContextExtend;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : SCM.WMS7.Service.IService.IZaldafenService, IAppService
    {
        /// <summary>
        /// QC二次抽检
        /// </summary>
        /// <param name="processInfo"></param>
        /// <param name="udfSetting"></param>
        public void CreatedQcDetailHistories(QcProcessInfo processInfo, UDFSettingDTO udfSetting)
        {
            var qcId = processInfo.QC_ID;
            var skuId = processInfo.SKU_ID;
            //分布式锁
            using var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager("QcDetailHistory", qcId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
            {
                // The lock is scoped to the current warehouse, so SetWhId has to run before Lock.
                quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
                quantumLockManagerProxy.Lock();

                var applicationService = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Commits triggered inside the loop are suppressed, so every history written below
                // lands in the single commit after the loop.
                applicationService.ProhibitCommit();
                var gQty = processInfo.GOOD_QTY;
                var dQty = processInfo.DAMAGE_QTY;
                var cQty = processInfo.CONCESSION_QTY;
                // A null damage list becomes empty so the per-LPN Where and Sum calls below need
                // no null checks.
                var qcDamageInfos = processInfo.QcDamageInfos == null ? new List<QcDamageInfo>() : processInfo.QcDamageInfos;
                var lambda = new DefaultLambdaExpression<qc_detail>(n => n.QC_ID == processInfo.QC_ID && n.QC_STATUS_SC != QcStatus.Complete && n.SKU_ID == skuId);
                if (processInfo.LINE_ID > 0)
                {
                    lambda.Append(nameof(qc_detail.LINE_ID), processInfo.LINE_ID);
                }
                var lpnIds = new List<string>();
                if (qcDamageInfos.Any())
                {
                    // When per-LPN damage entries are supplied, their total replaces DAMAGE_QTY as
                    // the damage to spread, and their LPNs are handed to QcDetailSort.
                    dQty = processInfo.QcDamageInfos.Sum(n => n.QTY);
                    lpnIds = processInfo.QcDamageInfos.Select(n => n.LPN_ID).ToList();
                }

                // Only lines that are not yet Complete are loaded, in LINE_ID order, optionally
                // narrowed to one line.
                var qcDetails = _repo.GetByQuery(lambda.GetExpression()).OrderBy(a => a.LINE_ID).ToList()
                    .ToList();
                var skipIQc = "Y" == processInfo.IS_SKIP_QC;

                CheckQcDetails(qcDetails, skipIQc);

                //检查sku状态
                var inboundInfoService = _unity.Resolve<InboundInfoService>();
                // The owner comes from the first line; every loaded line has the same SKU.
                inboundInfoService.CheckSkuStatesEnabel(new List<string> { skuId }, qcDetails.First().SKU_OWNER_ID);

                //检查库存初始状态
                var result = inboundInfoService.CheckQcInvLot(_unity, qcId);
                if (result.Any(n => n.IS_OK == "N"))
                {
                    // The messages of all failing lots are joined with commas into one exception.
                    throw new BusinessException(string.Join(",", result.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG)));
                }

                //必须是已经挂过的
                var qcDetailSort = QcDetailSort(qcDetails, lpnIds);

                var qc = _repo.GetByID<qc>(qcId);
                var qcProcessService = _unity.Resolve<QcProcessService>();

                qcProcessService.SetQc(qc);
                qcProcessService.SetUdfSetting(udfSetting);
                // IsCommit = false stops the process service from committing each line on its own.
                qcProcessService.SetOptions(new QcProcessOptions { IsCommit = false });
                var allHistories = new List<qc_detail_history>();
                var lpnQcDamageInfos = new List<QcDamageInfo>();

                foreach (var item in qcDetailSort)
                {
                    qcProcessService.SetDetail(item);
                    // Waiting quantity is planned minus done, e.g. QC_QTY 10 and QCD_QTY 4 leave
                    // 6; skip mode uses the skip columns instead.
                    var itemWaitQty = item.QC_QTY.GetDecValue() - item.QCD_QTY.GetDecValue();
                    if (skipIQc)
                    {
                        itemWaitQty = item.QC_SKIP_QTY.GetDecValue() - item.QCD_SKIP_QTY.GetDecValue();
                    }

                    lpnQcDamageInfos = qcDamageInfos.Where(n => n.LPN_ID == item.LPN_ID).ToList();
                    var damage = lpnQcDamageInfos.Sum(n => n.QTY);
                    // If this line's LPN has damage entries, their sum becomes the damage for this
                    // line; otherwise the running damage total carries over.
                    dQty = (damage > 0 ? damage : dQty);
                    if (damage > 0 && lpnQcDamageInfos.Any())
                    {
                        // The entries are zeroed once used so the break check below sees them as
                        // consumed.
                        lpnQcDamageInfos.ForEach(n => n.QTY = 0);
                    }

                    // CalculateQty overwrites processInfo's quantity fields with this line's
                    // allocation; the running totals live in gQty, dQty and cQty.
                    CalculateQty(processInfo, itemWaitQty, gQty, dQty, cQty);
                    // Each running total drops by what this line took, e.g. gQty 8 with 6
                    // allocated leaves 2 for the next line.
                    dQty = dQty.GetDecReduce(processInfo.DAMAGE_QTY);
                    gQty = gQty.GetDecReduce(processInfo.GOOD_QTY);
                    cQty = cQty.GetDecReduce(processInfo.CONCESSION_QTY);

                    var dto = BuildGeneralHistoriesDto(item, processInfo);
                    qcProcessService.CreateQcDetailHistory(dto);
                    // Histories from every line are gathered for the single confirm after the
                    // loop.
                    allHistories.AddRange(qcProcessService.GetProcessData());

                    // Stop once all three totals are used up and every damage entry has been
                    // consumed.
                    if (gQty + dQty + cQty <= 0 && qcDamageInfos.Sum(n => n.QTY) == 0)
                    {
                        break;
                    }
                }

                applicationService.ResetCommit();
                // Commit is re-enabled and run before SetHistories and DetailQcConfirmNew work on
                // the saved histories.
                applicationService.Commit();
                qcProcessService.SetHistories(allHistories);

                qcProcessService.DetailQcConfirmNew();

                // After the receipt commit, the event log is sent and the QC status refresh is
                // queued as a background task.
                _unity.Resolve<ReceiptAppService>().Commit(new Action(() =>
                {
                    _unity.Resolve<MessageTool>().SendEventLog(_unity);

                    MultiTaskFactory.RunTask(new Action(() =>
                    {
                        // The task resolves InboundFunction from its own child container for the
                        // warehouse rather than from _unity.
                        using var container = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(_unity));

                        container.Resolve<InboundFunction>().UpdateQcStatusNew(qcId, false, true);
                    }));
                }));
            }
        }


        /// <summary>
        /// Splits one line's waiting quantity into damage, good and concession, each capped by its
        /// remaining total, and writes the split into processInfo. With wait 10, good 6, damage 3,
        /// concession 5 and no damage entries: good 6, damage 3, concession 1; with damage entries,
        /// damage is filled first: damage 3, good 6, concession 1.
        /// </summary>
        private void CalculateQty(QcProcessInfo processInfo, decimal itemWaitQty, decimal gQty, decimal dQty, decimal cQty)
        {
            // Fields start at zero so a category the waiting quantity never reaches stays zero.
            processInfo.DAMAGE_QTY = 0;
            processInfo.GOOD_QTY = 0;
            processInfo.CONCESSION_QTY = 0;
            // Per-LPN damage entries put damage ahead of good; otherwise good is filled first.
            if (processInfo.QcDamageInfos != null && processInfo.QcDamageInfos.Any())
            {
                if (itemWaitQty > 0)
                {
                    processInfo.DAMAGE_QTY = itemWaitQty > dQty ? dQty : itemWaitQty;
                    itemWaitQty = itemWaitQty.GetDecReduce(processInfo.DAMAGE_QTY);
                }

                if (itemWaitQty > 0)
                {
                    processInfo.GOOD_QTY = itemWaitQty > gQty ? gQty : itemWaitQty;
                    itemWaitQty = itemWaitQty.GetDecReduce(processInfo.GOOD_QTY);
                }
            }
            else
            {
                if (itemWaitQty > 0)
                {
                    processInfo.GOOD_QTY = itemWaitQty > gQty ? gQty : itemWaitQty;
                    itemWaitQty = itemWaitQty.GetDecReduce(processInfo.GOOD_QTY);
                }

                if (itemWaitQty > 0)
                {
                    processInfo.DAMAGE_QTY = itemWaitQty > dQty ? dQty : itemWaitQty;
                    itemWaitQty = itemWaitQty.GetDecReduce(processInfo.DAMAGE_QTY);
                }
            }

            // Concession only takes what is still waiting after good and damage.
            if (itemWaitQty > 0)
            {
                processInfo.CONCESSION_QTY = itemWaitQty > cQty ? cQty : itemWaitQty;
                itemWaitQty = itemWaitQty.GetDecReduce(processInfo.CONCESSION_QTY);
            }
        }

        /// <summary>
        /// 构建DTO
        /// </summary>
        private GeneralQcDetailHistoriesDto BuildGeneralHistoriesDto(qc_detail detail, QcProcessInfo processInfo)
        {
            // Turns the allocation in processInfo into a history request for this line, adding an
            // entry only for each quantity above zero.
            var dto = new GeneralQcDetailHistoriesDto
            {
                Detail = new QcDetailQueryDTO
                {
                    QC_ID = detail.QC_ID,
                    LINE_ID = detail.LINE_ID,
                    QCD_REMARK = processInfo.REMARK
                },
                QcQtyTypes = new List<QcQtyType>()
            };
            // 构造收货数量的结构
            if (processInfo.GOOD_QTY > 0)
            {
                dto.QcQtyTypes.Add(new QcQtyType { QcType = "Good", Qty = processInfo.GOOD_QTY });
            }

            if (processInfo.DAMAGE_QTY > 0)
            {
                dto.QcQtyTypes.Add(new QcQtyType
                {
                    QcType = "Damage",
                    Qty = processInfo.DAMAGE_QTY,
                    QcReason = processInfo.QcDamageInfos?.FirstOrDefault(n => n.LPN_ID == detail.LPN_ID)?.REASON ?? processInfo.DAMAGE_REASON_SCS,
                });
            }

            if (processInfo.CONCESSION_QTY > 0)
            {
                // Concession quantity is recorded under the "Skip" type with the concession
                // reason.
                dto.QcQtyTypes.Add(new QcQtyType { QcType = "Skip", Qty = processInfo.CONCESSION_QTY, QcReason = processInfo.CONCESSION_REASON });
            }

            return dto;
        }
    }
}
