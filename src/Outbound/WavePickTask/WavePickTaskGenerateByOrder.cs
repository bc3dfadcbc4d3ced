using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.WavePickTask
{
    /// <summary>
    /// 根据出库单数据生成拣货任务
    /// </summary>
    public class WavePickTaskGenerateByOrder : IWavePickTaskGenerateProcessData
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private string orderId;
        public WavePickTaskGenerateByOrder(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }

        public void Init(string orderId)
        {
            this.orderId = orderId;
        }

        /// <summary>
        /// The lines of task id for the order that are still at pick status New, each with its
        /// quantity (as WavePickTaskService.GenerateProcessData builds the cancel data).
        /// </summary>
        public Dictionary<wave_pick_task_detail, decimal> GenerateProcessData(string id)
        {
            return repo.GetQueryableByQuery<wave_pick_task_detail>(a => a.TASK_ID == id && a.SHIPPING_ORDER_ID == orderId && a.PICK_STATUS == (decimal)SCM.WMS7.DTO.Enum.OrderStatus.New, false)
                .ToList().ToDictionary(k => k, v => v.PICKED_QTY ?? 0);
        }

        public List<string> GetProcessTaskIds()
        {
            // Task ids are deduplicated because one task can hold several detail rows for the same
            // order; untracked read, and an empty list when Init was not called or no rows match.
            return repo.GetQueryableByQuery<wave_pick_task_detail>(a => a.SHIPPING_ORDER_ID == orderId, false).Select(s => s.TASK_ID).Distinct().ToList();
        }
    }
}
