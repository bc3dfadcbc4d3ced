/*
 * Reports pick-task data: per-SKU packed volume and gross weight, and whether a task, or one SKU
 * at one location in it, still has open detail rows. SKU totals come from task details, with SKU
 * master data read through a resolved owner cache that AddSkus loads before GetSku is called. A
 * row counts as open when it is not cancelled and its UDF5 is not "拣货".
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Output.CustomsDeclaration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Inventory;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Share.ProcessService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// 对于当前拣货任务，根据任务ID获取包含信息的列表，每条记录包含 货品ID，体积，毛重
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public List<object> GetTaskSkuInfos(string taskId)
        {
            // Groups the details by SKU and sums the picked quantity; OwnerId takes the smallest
            // owner in each group.
            var returnValue = repo.GetQueryableByQuery<wave_pick_task_detail>(n=>n.TASK_ID == taskId, false)
                            .GroupBy(n=> new {n.SKU_ID})
                            .Select(n => new { OwnerId = n.Min(m => m.OWNER_ID), SkuId = n.Key.SKU_ID, PickedQty = n.Sum(m=> m.PICKED_QTY) }).ToList();

            if (returnValue.Count>0)
            {
                // Every SKU lookup below uses the first group's owner.
                string ownerId = returnValue.First().OwnerId;
                string[] skus = returnValue.Select(n => n.SkuId).Distinct().ToArray();

                var ownerInfo = this.WorkContext.Resolve<CacheOwnerInfo>();
                ownerInfo.AddSkus(ownerId, skus);

                // Multiplies picked quantity by unit volume and weight. A missing SKU or null
                // value yields 0. For example, 4 units at volume 0.5 give PackNet 2.
                return returnValue.Select(n => new { SkuId = n.SkuId, PackNet = (n.PickedQty * ownerInfo.GetSku(ownerId, n.SkuId, false)?.VOLUME).GetValueOrDefault(), PackWeight = (n.PickedQty * ownerInfo.GetSku(ownerId, n.SkuId, false)?.GROSS_WGT).GetValueOrDefault() }).Cast<object>().ToList();
            }
            else
            {
                // A task with no details returns an empty list, not null.
                return new List<object>();
            }
        }

        /// <summary>
        /// 同一拣货任务存在状态非“取消”且未标记“拣货”的明细时，则判定不整单完成，否则判定整单拣货结束。
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public bool IsPickTaskComplete(string taskId)
        {
            return !repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != (decimal)CommonStatus.Cancelled && n.WAVE_PICK_TASK_DETAIL_UDF5 != "拣货", true).Any();
        }

        /// <summary>
        /// Applies the same open-row rule to the list view, narrowed to one SKU and one pick
        /// location.
        /// </summary>
        public bool IsPickSkuLocComplete(string taskId, string skuId, string loc)
        {
            return !repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => n.TASK_ID == taskId &&  n.SKU_ID == skuId && n.PICK_LOC == loc && n.PICK_STATUS != (decimal)CommonStatus.Cancelled && n.WAVE_PICK_TASK_DETAIL_UDF5 != "拣货", true).Any();
        }
    }
}
