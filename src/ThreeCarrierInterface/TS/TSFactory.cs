/*
 * Creates a timestamp generator from the TSType name with a TS prefix and a Generator suffix, as
 * in TSDateTimeGenerator.
 */
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    public class TSFactory
    {
        public static ITSGenerator CreateInstance(TSType tstype)
        {
            return CommonMethod.MakeInstance<ITSGenerator>(tstype.ToString(), "TS", "Generator");
        }
    }
}
