/*
 * Runs one processing step over an outbound transfer order under a lock keyed by the order id,
 * then writes the processed quantity back to the order header. SetOptions and SetAdditionalProcess
 * configure the instance before processing starts. OtransferProcessAsPossible takes the lock and
 * caches a description of the running step. It then fetches the line ids and passes them to
 * BatchProcessWholeOrder or BatchProcess. When the batches report a positive total, UpdateOtranfer
 * reloads the processor's related data and commits the header change. GetConcurrencyMsg reads the
 * cached description back to tell a competing caller what is running.
 */
using FunctionStatusProxyService;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.EFEx.UnitOfWork;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Database.Upgrade.QuantumSysDataContext.SqlCompolation;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Params.Inv.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataSource;
using SCM.WMS7.Service.Common.DataSource.AppServiceConditionExpressid;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.UnitOfWork;
using SCM.WMS7.Service.Common.EnumDefind;
using SCM.WMS7.Service.Common.EnumDefind.CommandType;
using SCM.WMS7.Service.Common.Message;
using SCM.WMS7.Service.Common.ORM;
using SCM.WMS7.Service.Common.PostProcess;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvOtransfer;
using SCM.WMS7.Service.Common.QueryParamter;
using SCM.WMS7.Service.Common.Rules;
using SCM.WMS7.Service.Common.Rules.Atom.Event;
using SCM.WMS7.Service.Common.Rules.Atom.Operator;
using SCM.WMS7.Service.Common.Rules.Atom.Print;
using SCM.WMS7.Service.Common.Rules.Atom.SN;
using SCM.WMS7.Service.Common.Rules.Atom.Stock;
using SCM.WMS7.Service.Common.Rules.Atom.Tms;
using SCM.WMS7.Service.Common.Rules.Atom.Verify;
using SCM.WMS7.Service.Common.Rules.CondationExpression;
using SCM.WMS7.Service.Common.SrvDispatcher;
using SCM.WMS7.Service.Common.Utility.EntityExtension;
using SCM.WMS7.Service.Cont.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.InvOTransferProcess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class InvOtransferAppService: AppServiceBase
    {
        #region 标记+设置

        private InvOTransferOptions options;

        /// <summary>
        /// Extra processor for pick-detail rows; it stays null until SetAdditionalProcess is
        /// called.
        /// </summary>
        private IDataProcessor<inv_otransfer_opick_detail> additionalProcess;

        public void SetOptions(InvOTransferOptions options)
        {
            this.options = options;
        }

        public void SetAdditionalProcess(IDataProcessor<inv_otransfer_opick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }


        #endregion

        public InvOtransferAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// T2 is the line-id type and T is the row type grouped by string key for batching. With no
        /// lines, the result holds one failure entry. Otherwise it holds the batch results, plus
        /// one order-level entry when the total quantity is positive.
        /// </summary>
        public List<SyncResult> OtransferProcessAsPossible<T, T2>(string otransferId,
            string processDescr,
            Func<List<T2>> getProcessLineIdFunc,

            Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction,
            Func<List<T>, decimal> batchProcessFunc,
            InvOtransferFlowAbstratorProcessor processor,
            bool isWholeOrderProcess = false,
            bool isDetached = false)
        {
            var result = new List<SyncResult>();

            // The lock name plus the order id scopes the lock to this one order, so runs for
            // different orders do not share it.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransferProcessing", otransferId))
            {
                // 30*60*1000 is 1,800,000, which is thirty minutes if counted in milliseconds.
                quantumLockManager.SetExpireTime(30*60*1000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                quantumLockManager.Lock();
                var cacheManager = this.Unity.Resolve<CacheManagerEx>();
                // This key pair is the one GetConcurrencyMsg looks up. The description is cached
                // for the lock's expiry period in seconds.
                cacheManager.Set(new[] { "InvOtransferProcessingDescr", otransferId }, processDescr, quantumLockManager.ExpireSecondTime);
                var lineIds = getProcessLineIdFunc();
                // An empty id list returns a single "N" result meaning there is nothing to
                // process. Nothing else runs after it.
                if (!lineIds.Any())
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = otransferId, ERROR_MSG = "没有需要处理的信息"});
                    return result;
                }

                #region 处理的后续过程
                // The processor is initialised before either batch path uses it.
                InitProcess(processor);

                // The value is dynamic because both batch methods' results are read through
                // TotalQty and ProcessResult members, which are bound at runtime.
                dynamic totalQty;
                if (isWholeOrderProcess)
                {
                    // On the whole-order path, the caller's isDetached flag decides the commit
                    // mode.
                    this.UnitOfWorkWrap.SetDetachedCommitted(isDetached);
                    totalQty = this.BatchProcessWholeOrder(otransferId, lineIds,
                        processGroupFunc
                        , batchProcessFillAction
                        , batchProcessFunc, cacheManager, quantumLockManager.ExpireSecondTime);
                    result.AddRange(totalQty.ProcessResult);
                }
                else
                {
                    // On the per-line path, detached commit is switched on only above 200 line
                    // ids. For example, 201 ids give true and 200 give false. It is reset once the
                    // batches finish.
                    this.UnitOfWorkWrap.SetDetachedCommitted(lineIds.Count>200);
                    totalQty = this.BatchProcess(otransferId, lineIds,
                        processGroupFunc,
                        batchProcessFillAction,
                        batchProcessFunc, cacheManager, quantumLockManager.ExpireSecondTime);
                    result.AddRange(totalQty.ProcessResult);
                    this.UnitOfWorkWrap.ResetDetachedCommitted();
                }

                // A zero or negative total skips the header update and adds no order-level result.
                if (totalQty.TotalQty > 0)
                {
                    var orderResult = new SyncResult { IS_OK = "Y", DATA_ID = otransferId };
                    result.Add(orderResult);
                    // The "Y" result is already in the list, so a failed update flips it to "N"
                    // and attaches the message.
                    if (!this.UpdateOtranfer(otransferId, totalQty.TotalQty, processor))
                    {
                        orderResult.IS_OK = "N";
                        orderResult.ERROR_MSG = "更新主单[" + otransferId + "]失败";
                        return result;
                    }
                }
                #endregion

                return result;
            }
        }

        /// <summary>
        /// Commits are blocked while the related data is reloaded, so the header update sees rows
        /// written by the batches. Any exception is logged with the serialized exception and turned
        /// into false rather than rethrown.
        /// </summary>
        protected bool UpdateOtranfer(string otransferId, decimal totalQty, InvOtransferFlowAbstratorProcessor processor)
        {
            try
            {
                this.UnitOfWorkWrap.ProhibitCommit();
                processor.RelatedData.Reload();
                processor.UpdateOtransferOrder(totalQty);
                this.Commit();
            }
            catch (Exception ex)
            {
                LogEx.LogError("更新主单["+otransferId+"]失败:" + JsonConvert.JsonSerializer(ex, false));
                return false;
            }

            return true;
        }

        protected static string GetConcurrencyMsg(string moveId, CacheManagerEx cacheManager)
        {
            // When nothing is cached under the id, the message falls back to "手工操作" (manual
            // operation) as the running step.
            return string.Format("{0}正在执行{1},请重试", moveId, (cacheManager.Get<string>("InvOtransferProcessingDescr", moveId) ?? "手工操作").R()).R();

        }
    }

 
} 
