/*
 * Builds the status bar of one slotting adjustment from its slotting_adj_status rows; the class is
 * internal to the assembly. GetProcess loads the rows for the adjustment ID ordered by SEQ_NO, and
 * the base class converts each through Build into an entry with label, executor and times.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.StatusBarBuilder
{
    class SlottingAdjStatusBuild : StatusBarBuilder<StrongStatusBarParaDTO>
    {
        public SlottingAdjStatusBuild(
            Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext> factory,
            IWmsWorkContext unity, string sysCodeType):base(factory,unity, sysCodeType)
        { }

        protected override StrongStatusBarParaDTO Build(object process)
        {
            // Each row is a slotting_adj_status from GetProcess; the label comes from the
            // dictionary or STATUS_NAME, and unset start or end dates stay null rather than empty.
            var slottingAdjStatus = process as slotting_adj_status;
            var statusBar = new StrongStatusBarParaDTO
            {
                sort = Convert.ToInt32(slottingAdjStatus.SEQ_NO),
                status = GetStatus(slottingAdjStatus.STATUS.ToString(), slottingAdjStatus.STATUS_NAME),
                by = slottingAdjStatus.EXECUTE_BY,
                showstartdate = slottingAdjStatus.EXECUTE_B_DATE == null ? null : slottingAdjStatus.EXECUTE_B_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"),
                showenddate = slottingAdjStatus.EXECUTE_E_DATE == null ? null : slottingAdjStatus.EXECUTE_E_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss")
            };

            return statusBar;
        }

        protected override IList GetProcess(params object[] keyValue)
        {
            // The first key is the slotting adjustment ID; the base class ensures one exists, and
            // sorting by SEQ_NO orders the steps.
            string id = keyValue[0].ToString();
            return _repo.GetQueryableByQuery<slotting_adj_status>(n => n.SLOTTING_ADJ_ID == id).OrderBy(n => n.SEQ_NO).ToList();
        }
    }
}
