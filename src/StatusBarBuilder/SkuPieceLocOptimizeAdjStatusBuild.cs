/*
 * Builds the status bar of one piece-location optimisation adjustment from its
 * sku_piece_loc_optimize_adj_sts rows. GetProcess fetches the rows for the adjustment ID sorted by
 * SEQ_NO, and the base class maps each through Build. Each entry gets a status label, the executor
 * and its start and end times.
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
    public class SkuPieceLocOptimizeAdjStatusBuild : StatusBarBuilder<StrongStatusBarParaDTO>
    {
        public SkuPieceLocOptimizeAdjStatusBuild(
            Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext> factory,
            IWmsWorkContext unity, string sysCodeType) : base(factory, unity, sysCodeType)
        { }

        protected override StrongStatusBarParaDTO Build(object process)
        {
            // Rows are expected as sku_piece_loc_optimize_adj_sts from GetProcess; SEQ_NO becomes
            // the integer sort value and times use 24-hour yyyy/MM/dd HH:mm:ss, with null dates
            // left null.
            var status = process as sku_piece_loc_optimize_adj_sts;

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
            // The first key is taken as the adjustment ID; the base class only calls this with a
            // non-empty key array, so indexing it needs no check here.
            string id = keyValue[0].ToString();
            return _repo.GetQueryableByQuery<sku_piece_loc_optimize_adj_sts>(n => n.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID == id).OrderBy(n => n.SEQ_NO).ToList();
        }
    }
}
