/*
 * Summarises one pick task by looking up its wave and pick area, then collecting the task's
 * still-new detail lines, the grid ports of the wave's customer splits in that area, and the
 * wave's WAVE_UDF1 value.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ProxyEx;
using SCM.WMS7.Contract.WMS7.InterService;
using SCM.WMS7.DTO.BasicFeature;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Command.SolviriaPort;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.EFDbContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Customs;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        private dynamic GetTaskSummaryInfo(SolviriaService.PickInfo pickInfo)
        {
            // The task must exist, because the wave and area queries below read pickTask without a
            // null check.
            var pickTask = (from n in repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == pickInfo.TASK_ID, false) select new { n.WAVE_ID, n.PICK_AREA }).FirstOrDefault();

            var tmpTaskDetail = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == pickInfo.TASK_ID && n.PICK_STATUS == OrderStatus.New, false);
            // Only details still in New status are loaded. For example, orders A, A and B with
            // quantities 2, 3 and 1 give OrderList [A, B] and PickedQty 6, while no rows give 0.
            var tmpDetail = (from n in tmpTaskDetail select new { n.PICKED_QTY, n.SHIPPING_ORDER_ID }).ToList();
            var tmpOrder = repo.GetQueryableByQuery<wave_pick_task_customer_split>(n => n.WAVE_ID == pickTask.WAVE_ID && n.AREA_ID == pickTask.PICK_AREA, false);
            // The database query removes duplicate ports.
            var tmpPort = (from n in tmpOrder select n.GRID_PORT_ID).Distinct().ToList();
            string tmpRecheck = (from n in repo.GetQueryableByQuery<wave>(n => n.WAVE_ID == pickTask.WAVE_ID, false) select n.WAVE_UDF1).FirstOrDefault();
            // The method returns dynamic, so property names are matched only at runtime.
            return new
            {
                WaveID = pickTask.WAVE_ID,
                OrderList = tmpDetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList(),
                PickedQty = tmpDetail.Sum(s => s.PICKED_QTY),
                PickArea = pickTask.PICK_AREA,
               PortList = tmpPort,
              Recheck = tmpRecheck
            };
        }
    }
}
