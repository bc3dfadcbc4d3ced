/*
 * Putaway contract tied to one receipt through Init. The receipt id, putaway details and tasks are
 * exposed as properties. Tasks can be created for one detail, for a list of details sharing one
 * location, or for a detail with existing task rows. ConfirmTask takes no arguments.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    public interface IPutawayProcessService : IHasReceiptRelatedData
        , IHasWhService
    {
        void Init(string receiptId);

        void InitPutAwayDetails(List<putaway_detail> putAwayDetails);

        void InitTasks();

        string ReceiptId { get; }

        List<putaway_task_detail> Tasks { get; }

        List<putaway_detail> PutAwayDetails { get; }

        /// <summary>
        /// qty defaults to null, so callers may leave it out.
        /// </summary>
        void CreateTask(putaway_detail detail, string actualLoc, decimal? qty = null);

        void CreateTasks(List<putaway_detail> details, string actualLoc);

        void CreateTask(putaway_detail detail, putaway_detail ptmodel, List<putaway_task_detail> detailTasks, decimal? qty = null);

        void ConfirmTask();

        /// <summary>
        /// A default-rule processor is set here; SetPutawayTaskDetailDefalut takes one detail and
        /// its task rows.
        /// </summary>
        void SetDataDefaultRulePutawayTaskDetailProcessor(DataDefaultRulePutawayTaskDetailProcessor dataDefaultRulePutawayTaskDetailValueProcess);

        void SetPutawayTaskDetailDefalut(putaway_detail detail, List<putaway_task_detail> putawayTaskDetails);
    }
}
