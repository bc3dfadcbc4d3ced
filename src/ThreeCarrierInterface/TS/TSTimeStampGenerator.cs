/*
 * Returns the current Unix time in seconds as text; Convert.ToInt64 rounds the fractional second
 * to the nearest whole number rather than cutting it off.
 */
using System;

namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    public class TSTimeStampGenerator : ITSGenerator
    {
        public string Generate()
        {
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            double intResult = (DateTime.UtcNow - startTime).TotalSeconds;
            long result = Convert.ToInt64(intResult);
            return result.ToString();
        }
    }
}
