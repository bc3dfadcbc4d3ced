/*
 * Hands every shipping serial history row held by the injected shipping-order cache to the
 * unit-of-work wrapper's Delete. When the cache has no such rows, it does nothing.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    public class DeleteSerialDetailsAdditionalProcess:ICommandProcessor
    {
        private CacheShippingOrderRelatedData relatedData;
        private IWmsWorkContext unity;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DeleteSerialDetailsAdditionalProcess(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this._unitofWorkWrap = unitofWorkWrap;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 删除序列号用来支持撤销发运确认操作
        /// </summary>
        public void Exceute()
        {
            List<shipping_serial_detail_history> serialDetails = relatedData.GetShippingSerials();

            // A null list and an empty list both return early, so Delete is never called with
            // nothing to remove.
            if (serialDetails == null || !serialDetails.Any())
            {
                return;
            }

            _unitofWorkWrap.Delete(serialDetails);
        }
    }
}
