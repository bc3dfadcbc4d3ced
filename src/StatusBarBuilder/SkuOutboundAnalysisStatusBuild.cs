/*
 * Builds the status bar of one item outbound analysis from its sku_outbound_analysis_status rows.
 * GetProcess loads the rows for the analysis ID ordered by SEQ_NO, and the base class turns each
 * into an entry through Build. Each entry gets a status label, the executor and start and end
 * times.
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
    public class SkuOutboundAnalysisStatusBuild : StatusBarBuilder<StrongStatusBarParaDTO>
    {
        public SkuOutboundAnalysisStatusBuild(
            Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext> factory,
            IWmsWorkContext unity, string sysCodeType) : base(factory, unity, sysCodeType)
        { }

        protected override StrongStatusBarParaDTO Build(object process)
        {
            // Each row comes from GetProcess as a sku_outbound_analysis_status; the status code is
            // looked up as a string in the dictionary, and null dates stay null instead of being
            // formatted.
            var status = process as sku_outbound_analysis_status;

            var statusBar = new StrongStatusBarParaDTO
            {
                sort = Convert.ToInt32(status.SEQ_NO),
                status = GetStatus(status.STATUS.ToString(), status.STATUS_NAME),
                by = status.EXECUTE_BY,
                showstartdate = status.EXECUTE_B_DATE == null
                                ? null
                                : status.EXECUTE_B_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"),
                showenddate = status.EXECUTE_E_DATE == null
                                ? null
                                : status.EXECUTE_E_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss")
            };

            return statusBar;
        }

        protected override IList GetProcess(params object[] keyValue)
        {
            // Only the first key is read, as the analysis ID; the base class ensures at least one
            // key exists, and the SEQ_NO ordering fixes the order of the bar's steps.
            string id = keyValue[0].ToString();
            return _repo.GetQueryableByQuery<sku_outbound_analysis_status>(n => n.SKU_OUTBOUND_ANALYSIS_ID == id).OrderBy(n => n.SEQ_NO).ToList();
        }
    }
}
