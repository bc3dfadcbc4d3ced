/*
 * Turns the status history of a shipping container order into status-bar entries. The base class's
 * public Build passes the order ID to GetProcess, then calls the Build below for each
 * shipping_container_status in SEQ_NO order, giving each step's label, executor and start and end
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
    public class ShippingContainerStatusBuild : StatusBarBuilder<StrongStatusBarParaDTO>
    {
        public ShippingContainerStatusBuild(
            Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext> factory,
            IWmsWorkContext unity, string sysCodeType) : base(factory, unity, sysCodeType)
        { }

        protected override StrongStatusBarParaDTO Build(object process)
        {
            // Each row is expected to be the shipping_container_status that GetProcess returns;
            // dates are written as 24-hour yyyy/MM/dd HH:mm:ss and a missing date stays null.
            var shippingContainerStatus = process as shipping_container_status;
            var statusBar = new StrongStatusBarParaDTO
            {
                sort = Convert.ToInt32(shippingContainerStatus.SEQ_NO),
                status = GetStatus(shippingContainerStatus.STATUS.ToString(), shippingContainerStatus.STATUS_NAME),
                by = shippingContainerStatus.EXECUTE_BY,
                showstartdate = shippingContainerStatus.EXECUTE_B_DATE == null ? null : shippingContainerStatus.EXECUTE_B_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"),
                showenddate = shippingContainerStatus.EXECUTE_E_DATE == null ? null : shippingContainerStatus.EXECUTE_E_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss")
            };

            return statusBar;
        }

        protected override IList GetProcess(params object[] keyValue)
        {
            // Only the first key is used; the base class calls this only with at least one key,
            // and its string form is compared to ORDER_ID.
            string id = keyValue[0].ToString();
            return _repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == id).OrderBy(n => n.SEQ_NO).ToList();
        }
    }
}
