/*
 * Provides two helpers for simulated inventory work. TemporaryInsertData queries the database
 * through the unit of work and, only when that returns no rows, filters an in-memory set of
 * entities that were added but not saved. SimulateUpdateInventoryProcess keeps a second
 * used-quantity service that accumulates move-allocated quantities. RecordAllocatedInv copies the
 * working service's totals into that second service, and Process or SetAllocatedInv copies them
 * back. After ProhibitHoldInv clears the second service, its recording and copying methods do
 * nothing.
 */
using Quantum.Framework.WebAppEx.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.ConditionExpression;
using System.Linq.Expressions;
using System.Linq;
using System.Collections.Generic;
using System;

namespace SCM.WMS7.Service.Common.EFEx
{
    public class TemporaryInsertData<TEntity> : ITemporaryInsertData<TEntity> where TEntity : class
    {
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Entities kept only in memory; adding an item equal to one already in the set has no
        /// effect.
        /// </summary>
        HashSet<TEntity> items;

        public TemporaryInsertData(UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unitOfWork = unitOfWork;
            this.items = new HashSet<TEntity>();
        }

        public void AddTemporaryItem(TEntity temporary)
        {
            this.items.Add(temporary);
        }

        public List<TEntity> Query(Expression<Func<TEntity, bool>> search)
        {
            var ret = unitOfWork.GetByQuery(search);
            // Database and memory results are never merged: any database match hides all in-memory
            // items.
            if (ret.Count == 0)
            {
                ret = items.AsQueryable().Where(search).ToList();
            }
            return ret;
        }

        public List<TEntity> Query(QueryModel search)
        {
            var ret = unitOfWork.GetByQuery<TEntity>(search);
            if (ret.Count == 0)
            {
                // Same fallback for a QueryModel, applied to the in-memory items through the
                // dynamic-search Where overload.
                ret = items.AsQueryable().Where(search, string.Empty).ToList();
            }
            return ret;
        }
    }

    public class SimulateUpdateInventoryProcess : IUpdateInventoryProcess, Quantum.Applications.Process.GenerateData.IDataProcess<Inv.TempUsed.IInvUsedService>
    {
        Inv.TempUsed.IInvUsedService usedService;
        Inv.TempUsed.InvUsedService allUsedService;
        string[] invKeyFields;

        public SimulateUpdateInventoryProcess(Inv.TempUsed.IInvUsedService usedService, Inv.TempUsed.InvUsedService allUsedService)
        {
            this.usedService = usedService;
            this.allUsedService = allUsedService;

            // Hands this object to the working service via SetResetAdditionProcess; Process below
            // acts only when given that same service.
            this.usedService.SetResetAdditionProcess(this);
            // The key fields get the P_FROM_ prefix, so GenerateUniqueKey reads the P_FROM_
            // versions of the inventory key fields.
            this.invKeyFields = CommonMethod.FillPrefix(DTO.Const.ModelMutilKeyFields.InvKeyFields, "P_FROM_");
        }

        public void ProhibitHoldInv()
        {
            this.allUsedService = null;
        }

        private bool IsProhibitHoldInv
        {
            get
            {
                return allUsedService == null;
            }
        }

        public void UpdateInventory(DTO.Proc.SP_INVENTORY_EXECUTE procData)
        {
            if (IsProhibitHoldInv)
            {
                return;
            }
            // Only MoveAllocate operations are recorded; other operation types leave the totals
            // unchanged.
            if (procData.P_OPERATION_TYPE != DTO.Enum.InvOperationType.MoveAllocate)
            {
                return;
            }
            this.allUsedService.Record(CommonMethod.GenerateUniqueKey(procData, this.invKeyFields), procData.P_QTY);
        }

        public void RecordAllocatedInv()
        {
            if (IsProhibitHoldInv)
            {
                return;
            }
            // UsedQty is read only from the concrete InvUsedService, so other implementations are
            // skipped.
            if (!(this.usedService is Inv.TempUsed.InvUsedService))
            {
                return;
            }
            foreach (var item in (this.usedService as Inv.TempUsed.InvUsedService).UsedQty)
            {
                this.allUsedService.Record(item.Key, item.Value);
            }
        }

        public void SetAllocatedInv()
        {
            if (IsProhibitHoldInv)
            {
                return;
            }
            foreach (var item in this.allUsedService.UsedQty)
            {
                this.usedService.Record(item.Key, item.Value);
            }
        }

        public Inv.TempUsed.IInvUsedService Process(Inv.TempUsed.IInvUsedService usedService)
        {
            // Any other service instance is returned without copying the held totals into it.
            if (usedService == this.usedService)
            {
                SetAllocatedInv();
            }
            return usedService;
        }
    }
}
