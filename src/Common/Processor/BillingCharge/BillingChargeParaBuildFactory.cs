/*
 * Finds a billing parameter builder by appending the business type to a fixed class name prefix.
 * The type lookup ignores case and does not throw, so an unknown business type returns null.
 */
using System;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildFactory
    {
        public static BillingChargeParaBuildAbstact CreateInstance(string businessType)
        {
            // Example: "Inbound" resolves to BillingChargeParaBuildInbound. A name without an
            // assembly qualifier is looked up in the calling assembly and the core library.
            var type = Type.GetType(string.Format("SCM.WMS7.Service.Common.Processor.BillingCharge.BillingChargeParaBuild{0}", businessType), false, true);
            if (type == null)
            {
                return null;
            }

            // Needs a public parameterless constructor; a resolved type that is not a builder
            // comes back as null from the cast.
            return Activator.CreateInstance(type) as BillingChargeParaBuildAbstact;
        }
    }
}
