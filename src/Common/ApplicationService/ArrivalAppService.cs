/*
 * Records goods arrival for inbound receipts, either SKU by SKU from equipment for one receipt or
 * for several receipts in one batch. Both paths take an "Arrival" lock scoped to the warehouse and
 * block commits. An ArrivalService then works on each receipt, and everything is committed at once
 * through AppServiceCommon. The batch path also hands Commit a callback that runs in a separate
 * warehouse task context. That callback saves one receipt-arrival event per receipt, commits its
 * own unit of work and then sends the events.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.PDA;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public sealed class ArrivalAppService : AppServiceBase
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        public ArrivalAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        /// <summary>
        /// Applies each SKU to the single receipt loaded by Init, and all of it is saved by the one
        /// commit at the end; any failure is logged with the receipt id as a prefix and rethrown
        /// unchanged.
        /// </summary>
        public void ArrivalByEquipment(string receiptId, List<EquipmentArrivalSkuDTO> skuInfos)
        {
            try
            {
                ArrivalService arrivalService = Unity.Resolve<ArrivalService>();
                using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Arrival", orderId: receiptId))
                {
                    quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    // The warehouse id is set before Lock so the lock covers this warehouse and
                    // receipt.
                    quantumLock.Lock();
                    
                    // 禁止提交
                    UnitOfWorkWrap.ProhibitCommit();
                    
                    arrivalService.Init(receiptId);
                    foreach (var sku in skuInfos)
                    {
                        arrivalService.ArrivalByEquipment(sku);
                    }

                    AppServiceCommon.Commit(this);
                }
            }
            catch(Exception errors)
            {
                LogExExt.LogFullException(receiptId + "到货失败:", errors);
                throw;
            }
        }


        public void BatchArrival(List<string> receiptIds)
        {
            try
            {
                ArrivalService arrivalService = Unity.Resolve<ArrivalService>();
                // The manager starts with an empty order id; each receipt is then passed to Init
                // and locked, so every receipt in the batch is locked before any is processed.
                using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Arrival", orderId: ""))
                {
                    var whgid = CommonMethod.GetWhGid(Unity);
                    quantumLock.SetWhId(whgid);
                    foreach (var receiptId in receiptIds)
                    {
                        quantumLock.Init(receiptId);
                        quantumLock.Lock();
                    }
                    var receipts = new List<receipt>();
                    // 禁止提交
                    UnitOfWorkWrap.ProhibitCommit();
                    foreach (var receiptId in receiptIds)
                    {
                        arrivalService.Init(receiptId);
                        // The loaded order is captured before Execute so the event callback can
                        // still reach every receipt after the loop.
                        receipts.Add(arrivalService.Order);
                        arrivalService.Execute();
                        arrivalService.UpdateOperation("InboundInfoService_000113"); 
                    }

                    // Events use the current warehouse id or, when that is null, the receipt's own
                    // WH_ID; the task context is committed before SendEventLog, so the saved
                    // events are stored before sending.
                    AppServiceCommon.Commit(this,()=> {
                        TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),taskUnity =>
                        {
                            var messageTool = taskUnity.Resolve<MessageTool>();
                            foreach (var receipt in receipts)
                            {
                                messageTool.SaveUdfPostEventLog("入库单到货", new { ReceiptCode = receipt.RECEIPT_ID, WarehouseCode = whgid ?? receipt.WH_ID });
                            }
                            taskUnity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    });

                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
