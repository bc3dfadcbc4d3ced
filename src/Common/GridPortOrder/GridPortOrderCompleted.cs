/*
 * Decides whether a grid port order record counts as finished. Init asks the factory for the
 * dimension that fits the record and keeps both the dimension and the record. IsCompleted
 * re-initialises that dimension with the record on every read and then checks its grouped rows.
 * Init must run before IsCompleted, because both fields stay null until then.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.GridPortOrder.Dimension;
using SCM.WMS7.DTO.Enum;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.GridPortOrder
{
    /// <summary>
    /// 滑道订单是否完结
    /// </summary>
    public class GridPortOrderCompleted : IGridPortOrderCompleted
    {
        wave_pick_task_customer_split gridPortOrderData;
        GridPortOrderDataDimensionFactory factory;
        IGridPortOrderDataDimension orderDataDimension;
        public GridPortOrderCompleted(GridPortOrderDataDimensionFactory factory)
        {
            this.factory = factory;
        }
        public void Init(wave_pick_task_customer_split gridPortOrderData)
        {
            orderDataDimension = factory.GetInstance(gridPortOrderData);
            this.gridPortOrderData = gridPortOrderData;
        }
        public bool IsCompleted
        {
            get
            {
                int[] completedStatus = new int[] {
                GridPortOrderDataStatus.Complete,
                GridPortOrderDataStatus.Close };
                orderDataDimension.Init(gridPortOrderData);
                // The result is true when no grouped row has a status outside Complete or Close.
                // Rows with a null STATUS are ignored, so an empty group, or one where every
                // status is null, counts as completed.
                return !orderDataDimension.GroupData.Any(a => a.STATUS.HasValue && !completedStatus.Contains(a.STATUS.Value));
            }
        }
    }
}
