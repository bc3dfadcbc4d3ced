/*
 * Rejects sowing when any serial held by the given service is already marked as sown, and reports
 * all such serial numbers in one BusinessException.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Serial;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized.QUARETOR
{
    /// <summary>
    /// 店发序列号播种完成验证器
    /// </summary>
    public class InvSerialSowingCompletedValidation : IValidation<InvSerialService>
    {
        public void Valid(InvSerialService invSerialService)
        {
            if (invSerialService == null)
            {
                throw new ArgumentNullException("invSerialService");
            }

            List<inv_serial> invSerials = invSerialService.InvSerials;
            CheckHasSowingCompleted(invSerials);
        }

        private void CheckHasSowingCompleted(List<inv_serial> invSerials)
        {
            // A serial counts as sown only when SERIAL_UDF10 is exactly "Y"; any other value,
            // including null, passes.
            List<string> serialNos = invSerials.Where(n => n.SERIAL_UDF10 == "Y").Select(n => n.SERIAL_NO).ToList();
            if (serialNos.Count > 0)
            {
                throw new BusinessException(string.Format("序列号[{0}]不能重复播种", serialNos.Plain()));
            }
        }

        public void Valid(object data)
        {
            // An argument that is not an InvSerialService becomes null through as, so it raises
            // ArgumentNullException rather than a cast error.
            Valid(data as InvSerialService);
        }
    }
}
