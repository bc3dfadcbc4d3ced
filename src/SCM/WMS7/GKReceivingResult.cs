/*
 * Holds two string lists to print: LPN IDs and GUIDs.
 */
using System.Collections.Generic;

namespace SCM.WMS7
{
    public class GKReceivingResult
    {
        public List<string> PrintLpnIds { get; set; }
        public List<string> PrintGuids { get; set; }
    }
}
