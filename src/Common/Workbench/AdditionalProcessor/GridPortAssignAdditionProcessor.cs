/*
 * Assigns orders to sowing grid ports through IGridPortAssignProcess, limited to the port ids
 * given to Init, and exposes the process's results. Init must be called before Exceute. The
 * workbench config is read from the equipment cache on first use and kept. A "wave" type assigns
 * each order alone. Other types pass the orders either as one batch or grouped by wave.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WorkBench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Service.Common.GridPortAssign.Result;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.AdditionalProcessor
{
    /// <summary>
    /// 将订单分配给播种墙库位
    /// </summary>
    public class GridPortAssignAdditionProcessor : IDataProcessor<string>, IAssignResult
    {
        /// <summary>
        /// Compared with "wave" in Exceute to choose one-by-one assignment.
        /// </summary>
        string type;
        string ruleId;
        string workbench;
        CrudRepositoryBase repo;
        List<string> gridPortIds;
        IGridPortAssignProcess gridPortAssignProcess;
        CacheEquipmentManagementData cacheEquipment;
        SortingWorkBenchConfigEditDTO workBenchConfig;

        public GridPortAssignAdditionProcessor(IGridPortAssignProcess gridPortAssignProcess, CrudRepositoryBase repo, CacheEquipmentManagementData cacheEquipment)
        {
            this.gridPortAssignProcess = gridPortAssignProcess;
            this.cacheEquipment = cacheEquipment;
            this.repo = repo;
        }

        public List<AssignGridPortResult> AssingedResult => gridPortAssignProcess.AssingedResult;

        public void Init(string type, string ruleId, List<string> gridPortIds, string workbench)
        {
            this.type = type;
            this.ruleId = ruleId;
            this.workbench = workbench;
            this.gridPortIds = gridPortIds;
        }

        protected SortingWorkBenchConfigEditDTO WorkBenchConfig
        {
            get
            {
                // Loaded once per instance, so a later change to workbench is not picked up after
                // the first read.
                if (workBenchConfig == null) workBenchConfig = this.cacheEquipment.GetPickWorkBenchConfig(this.workbench);
                return workBenchConfig;
            }
        }

        /// <summary>
        /// True only for non-cart order choice with the order pick model; then all orders go to one
        /// Assign call.
        /// </summary>
        bool IsAssignByOrder => WorkBenchConfig.PICK_CHOOSE_ORDER_TYPE == PickChooseOrderType.NonCartOrder.Code() && WorkBenchConfig.PICK_CHOOSE_MODEL == SortingPickChooseModel.Order.OrdinalCode();

        bool IsValid => WorkBenchConfig.ASSIGN_SOWING_GRID_PORT_MODEL == AssignSowingGridPortModel.ByOrder.OrdinalCode();

        public void Exceute(List<string> orderIds)
        {
            // Nothing is assigned unless the workbench assigns sowing grid ports by order.
            if (!IsValid) return;
            gridPortAssignProcess.Init(ruleId);
            // Set after Init(ruleId) so the candidate ports are restricted to GRID_PORT_ID IN
            // gridPortIds.
            gridPortAssignProcess.SetAdditionConditions(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                     new ConditionItem("GRID_PORT_ID",QueryMethod.IN, gridPortIds)
                }
            });
            if (type == "wave")
            {
                foreach (var orderId in orderIds)
                {
                    gridPortAssignProcess.Assign(orderId);
                }
            }
            else
            {
                if (IsAssignByOrder)
                {
                    gridPortAssignProcess.Assign(orderIds);
                }
                else
                {
                    // For example, O1 and O2 in wave W1 and O3 in W2 give two Assign calls, [O1,
                    // O2] and [O3]. An order with no wave_detail row is not assigned.
                    var groups = repo.GetByQuery<wave_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true).GroupBy(n => n.WAVE_ID);
                    foreach (var group in groups)
                    {
                        gridPortAssignProcess.Assign(group.Select(n => n.SHIPPING_ORDER_ID).ToList());
                    }
                }
            }
        }
    }
}
