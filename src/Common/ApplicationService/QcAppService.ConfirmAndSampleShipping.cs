/*
 * Confirms quality-check (QC) detail lines and ships QC samples, wrapping a resolved
 * QcProcessService or split and generate processors in warehouse-scoped locks. Each method sets
 * the warehouse on a lock manager and locks every order and line pair with NoWait before touching
 * data. The confirm methods call UnitOfWorkWrap.ProhibitCommit, then call the process service's
 * setters in a fixed order ending with MainQcConfirm. They then commit once through this.Commit.
 * Two of them pass a post-commit action that generates putaway details and sends decline messages
 * on a background task.
 */
using System;
using Quantum.Framework;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Inbound.Qc;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using QcProcessService = SCM.WMS7.Service.Inbound.Qc.QcProcessService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class QcAppService : AppServiceBase
    {
        /// <summary>
        /// Resolved once in the constructor. Queries the eligible qc_detail rows in
        /// ManualDetailOnekeyConfirm and OneKeyQcSampleAutoShippingProcess.
        /// </summary>
        CrudRepositoryBase _repo;
        public QcAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = Unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Confirms the listed lines of one QC order with one result code. isGood is passed to
        /// GenrateDetailHistoryDatas to build the history rows that are then confirmed.
        /// </summary>
        public void DetailOnekeyConfirm(OrderIdInfo orderIdInfo, bool isGood, string qcResultSc, DTO.Query.LotAttributeEditDTO lotAttribute = null)
        {
          
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionStatusProxyService.QuantumLockManagerProxy.LockType.QcDetailOnekeyConfirm))
            {
                locker.SetWhId(Unity.GetWhGid());
                // Every line is locked separately under the same order id. LineIds must be
                // non-null here, because the foreach would throw on null.
                foreach (var lineId in orderIdInfo.LineIds)
                {
                    locker.Init(orderIdInfo.OrderId, lineId , FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    locker.Lock();
                }
                // Called before any process-service step runs. The accumulated changes are written
                // by the single this.Commit call at the end of the using block.
                UnitOfWorkWrap.ProhibitCommit();

                var service = Unity.Resolve<QcProcessService>();
                service.SetQcID(orderIdInfo.OrderId);
                service.SetQcResultSc(qcResultSc);
                // The generated history rows are recorded through MainManualEntryQcInfo. The final
                // step maps the service's QcHistoryDatas into QcDetailHistoryEditDTO objects for
                // MainQcConfirm.
                service.MainManualEntryQcInfo(service.GenrateDetailHistoryDatas(orderIdInfo.OrderId, orderIdInfo.LineIds, isGood));
                service.SetNotCheckConfirmStatus();
                // This method never calls SetCanQcDetail. The confirm set is therefore whatever
                // CanQcDetails the service holds at this point.
                service.SetConfirmDetails(service.CanQcDetails);
                service.SetLotAttributeInfo(lotAttribute);
                service.SetIsUpdateOrderStaus();
                service.MainQcConfirm(service.QcHistoryDatas.Map<List<qc_detail_history>, List<QcDetailHistoryEditDTO>>());

                this.Commit();
            }
        }

        /// <summary>
        /// Splits QC detail lines by orderQty in uomId and turns the split part into shipping.
        /// There is no ProhibitCommit or Commit call here, so saving is left to the shipping
        /// service calls.
        /// </summary>
        public void QcSampleAutoShippingProcess(OrderIdInfo orderIdInfo, decimal orderQty, string uomId)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionStatusProxyService.QuantumLockManagerProxy.LockType.QcDetailSplitAndCreateShippingAutoProcess))
            {
                locker.SetWhId(Unity.GetWhGid());
                foreach (var lineId in orderIdInfo.LineIds)
                {
                    locker.Init(orderIdInfo.OrderId, lineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    locker.Lock();
                }

                var shippingAppService = Unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.ShippingAppService>();
                var qcProcessor = Unity.Resolve<QcDetailSplitProcess>();
                var generateProcessor = Unity.Resolve<QcGenerateShippingOrderDetailProcess>();
                qcProcessor.Init(orderIdInfo.OrderId, orderIdInfo.LineIds, orderQty, uomId);
                // The split processor decides the target shipping order. A null or empty id
                // creates a new shipping order through CreateAutoProcess. Any other id adds
                // details to that order through CreateDetailAutoProcess.
                var shippingOrderId = qcProcessor.GetShippingOrderId();
                // The lambda reads SplitQcDetails only when the generate processor invokes it. It
                // therefore sees the split results produced later, when the shipping service runs
                // the additional process.
                generateProcessor.Init(shippingOrderId, orderIdInfo.OrderId, () => qcProcessor.SplitQcDetails, uomId);
                shippingAppService.SetAdditionalProcess(qcProcessor);
                shippingAppService.SetGenerateProcess(generateProcessor);
                if (string.IsNullOrEmpty(shippingOrderId))
                {
                    shippingAppService.CreateAutoProcess();
                    return;
                }

                shippingAppService.CreateDetailAutoProcess(shippingOrderId);

            }
        }

        /// <summary>
        /// Confirms quantities that the user entered per line for a single QC order. A null or
        /// empty list, or rows from more than one QC_ID, throws a BusinessException before any lock
        /// is taken.
        /// </summary>
        public void ManualDetailOnekeyConfirm(List<QcInputDetailHistoryDTO> qcHistories, QcOptions options = null)
        {
            if (qcHistories == null || !qcHistories.Any())
            {
                throw new BusinessException("没有需要处理的数据");
            }

            // Example: rows with QC_IDs A, A, B give two distinct ids, so the call is rejected.
            if (qcHistories.Select(n => n.QC_ID).Distinct().Count() != 1)
                throw new BusinessException("该功能不支持多个质检单");

            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionStatusProxyService.QuantumLockManagerProxy.LockType.QcDetailOnekeyConfirm))
            {
                var whConfig = this.Unity.GetWh();
                locker.SetWhId(whConfig.WH_GID);
                var qcId = qcHistories.First().QC_ID;
                // Line ids are made distinct so that each line is locked once, even when several
                // input rows target it.
                foreach (var lineId in qcHistories.Select(n => n.LINE_ID).Distinct().ToList())
                {
                    locker.Init(qcId, lineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    locker.Lock();
                }
                UnitOfWorkWrap.ProhibitCommit();

                var service = Unity.Resolve<QcProcessService>();
                service.SetQcID(qcId);
                service.SetOptions(options);
                // Only details in New or Processing status can be confirmed. Details in any other
                // status are left out of CanQcDetails.
                int[] vaildStatus = { QcStatus.New, QcStatus.Processing };
                var canQcDetails = this._repo.GetByQuery<qc_detail>(n => n.QC_ID == qcId && vaildStatus.Contains(n.QC_STATUS_SC));
                service.SetCanQcDetail(canQcDetails);

                // Checks over-entry per eligible detail. Example: QC_QTY 10 with rows (good 6,
                // damage 2, concession 1) and (1, 0, 1) sums to 11 and throws. An eligible line
                // with no input rows sums to 0 and passes.
                foreach (var detail in service.CanQcDetails)
                {
                    var sum = qcHistories.Where(n => n.LINE_ID == detail.LINE_ID).Sum(n => n.GOOD_QTY + n.DAMAGE_QTY + n.CONCESSION_QTY);
                    if (detail.QC_QTY < sum)
                    {
                        throw new BusinessException($"{C.R("QC_ID")}{detail.QC_ID}，{C.R("LINE_ID")}{detail.LINE_ID},良品数量+不良品数量+让步数量的总和不能大于待质检数量");
                    }
                }

                service.MainManualEntryQcInfo(qcHistories);
                service.SetNotCheckConfirmStatus();
                service.SetConfirmDetails(service.CanQcDetails);
                service.SetIsUpdateOrderStaus();
                service.MainQcConfirm(service.QcHistoryDatas.Map<List<qc_detail_history>, List<QcDetailHistoryEditDTO>>());
                // Handed to Commit to run after the commit. It captures service and whConfig, so
                // it reads the service's final QcHistoryDatas and CanQcDetails.
                Action postCommitAction = () =>
                  {
                      var inboundfunction = this.Unity.Resolve<Inbound.InboundFunction>();

                      // Generates putaway details once per recorded history row, using the
                      // warehouse configuration read under the lock.
                      foreach (var history in service.QcHistoryDatas)
                      {
                          //按单写扣减记录以及生成对应的上架单
                          inboundfunction.GeneratePutawayDetailAfterQc(history,whConfig);
                      }

                      // Messages are sent on a separate task context, which resolves its own
                      // message services from taskUnity.
                      new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
                      {
                          //基于拒收原因推送收货不良信息。

                          var declineMessage = taskUnity.Resolve<ReceiptDetailDeclineMessage>();
                          var messageQc = taskUnity.Resolve<QcDetailDeclineMessage>();
                          foreach (var qcDtl in service.CanQcDetails)
                          {
                              // A receipt decline message is pushed and sent only for details with
                              // positive DAMAGE_QTY. The QC decline message below is sent for
                              // every eligible detail.
                              if (qcDtl.DAMAGE_QTY > 0)
                              {
                                  declineMessage.SetQcData(qcDtl.QC_ID, qcDtl.LINE_ID, qcDtl.DAMAGE_QTY.Value);
                                  declineMessage.Push();
                                  declineMessage.Send();
                              }

                              messageQc.SetQcData(qcDtl.QC_ID, qcDtl.LINE_ID);
                              messageQc.Send();
                          }

                      });
                  };

                this.Commit(postCommitAction);
            }
        }

        /// <summary>
        /// Confirms a whole QC order, or selected lines, in one step, using the QcProcessing lock
        /// type instead of the confirm lock type.
        /// </summary>
        public void OneKeyQcSampleAutoShippingProcess(OrderIdInfo orderIdInfo, QcOptions options = null)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionStatusProxyService.QuantumLockManagerProxy.LockType.QcProcessing))
            {
                var whConfig = this.Unity.GetWh();
                locker.SetWhId(whConfig.WH_GID);
                // With no line ids, one lock is taken on the order with a null line. Otherwise
                // every listed line is locked separately.
                if (orderIdInfo.LineIds == null || !orderIdInfo.LineIds.Any())
                {
                    locker.Init(orderIdInfo.OrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    locker.Lock();
                }
                else
                {
                
                    foreach (var lineId in orderIdInfo.LineIds)
                    {
                        locker.Init(orderIdInfo.OrderId, lineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                        locker.Lock();
                    }

                }

                var inboundfunction = this.Unity.Resolve<Inbound.InboundFunction>();
                UnitOfWorkWrap.ProhibitCommit();
                var service = Unity.Resolve<QcProcessService>();
                service.SetOptions(options);
                service.SetQcID(orderIdInfo.OrderId);

                int step = 0;
                // The flow code is compared in upper case, so "ptqc" selects PtQC. A null
                // QC_FLOW_SC throws here.
                switch (service.Order.QC_FLOW_SC.ToUpper())
                {
                    case "PREQC":
                        step = ReceiptStep.PreQc;
                        break;
                    case "QC":
                        step = ReceiptStep.Qc;
                        break;
                    case "PTQC":
                        step = ReceiptStep.PtQC;
                        break;
                    default:
                        break;
                }
                // Step 0 means an unrecognised flow, and in that case the receipt status check is
                // skipped.
                if (step != 0)
                {
                    inboundfunction.CheckReceiptStatus(Unity, service.Order.RECEIPT_ID, step, false);
                }
                int[] vaildStatus = { QcStatus.New, QcStatus.Processing };
                var canQcDetails = this._repo.GetByQuery<qc_detail>(n => n.QC_ID == orderIdInfo.OrderId && vaildStatus.Contains(n.QC_STATUS_SC));
                service.SetCanQcDetail(canQcDetails);
                // Builds history rows from the order and line ids without an isGood flag, unlike
                // DetailOnekeyConfirm.
                service.MainManualEntryQcInfo(service.GenrateDetailHistoryDatas(orderIdInfo.OrderId, orderIdInfo.LineIds));
                service.SetNotCheckConfirmStatus();
                service.SetConfirmDetails(service.CanQcDetails);
                service.SetIsUpdateOrderStaus();
                service.MainQcConfirm(service.QcHistoryDatas.Map<List<qc_detail_history>, List<QcDetailHistoryEditDTO>>());
                // Does the same post-commit work as ManualDetailOnekeyConfirm. The only difference
                // is that inboundfunction is resolved earlier, under the lock, rather than inside
                // the action.
                Action postCommitAction = () =>
                 {

                     foreach (var history in service.QcHistoryDatas)
                     {
                         //按单写扣减记录以及生成对应的上架单
                         inboundfunction.GeneratePutawayDetailAfterQc(history, whConfig);
                     }

                     new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
                     {
                         //基于拒收原因推送收货不良信息。

                         var declineMessage = taskUnity.Resolve<ReceiptDetailDeclineMessage>();
                         var messageQc = taskUnity.Resolve<QcDetailDeclineMessage>();
                         foreach (var qcDtl in service.CanQcDetails)
                         {
                             if (qcDtl.DAMAGE_QTY > 0)
                             {
                                 declineMessage.SetQcData(qcDtl.QC_ID, qcDtl.LINE_ID, qcDtl.DAMAGE_QTY.Value);
                                 declineMessage.Push();
                                 declineMessage.Send();
                             }

                             messageQc.SetQcData(qcDtl.QC_ID, qcDtl.LINE_ID);
                             messageQc.Send();
                         }

                     });
                 };

                this.Commit(postCommitAction);
            }
        }
    }
}
