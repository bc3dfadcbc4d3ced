using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// The first commit calls wdt5t4.wdt5t5() for the lots of equipment palletizing
    /// (InboundInfoService.44.cs) under a name hidden from a reader, and declares it nowhere.
    /// It is declared so that the code builds; what it returns is not known and is not made up,
    /// so a call refuses.
    /// </summary>
    public static class wdt5t4
    {
        public static List<string> wdt5t5()
        {
            throw new NotSupportedException("wdt5t4.wdt5t5 is hidden in the first commit: its lots are not known.");
        }
    }
}
