/*
 * Builds status-bar entries from the shipping_container_status rows of one order. GetProcess loads
 * those rows by order ID sorted by SEQ_NO, and the base class maps each through Build. Each entry
 * carries the step number, a status label from the status-code dictionary, the executor and
 * formatted times.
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
    public class ShippingContainerStatusDTOBuild : StatusBarBuilder<StrongStatusBarParaDTO>
    {
        public ShippingContainerStatusDTOBuild(
            Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext> factory,
            IWmsWorkContext unity, string sysCodeType) : base(factory, unity, sysCodeType)
        { }

        protected override StrongStatusBarParaDTO Build(object process)
        {
            // Rows must be shipping_container_status, as GetProcess supplies; SEQ_NO becomes the
            // sort value, and a null start or end date stays null while a set one is shown as
            // yyyy/MM/dd HH:mm:ss.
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
            // keyValue[0] is always present here because the base class returns early on null or
            // empty keys; any further keys are ignored.
            string id = keyValue[0].ToString();
            return _repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == id).OrderBy(n => n.SEQ_NO).ToList();
        }
    }
}
