// Part of the stand-ins for the other systems of the suite: a serial number's receipt status as the
// configuration service was told it (BaseInfoServiceProxy.UpdateSerialNumberReceipt).
using System;

namespace SCM.StandIns
{
    public class SerialNumberStatus
    {
        public string TTID { get; set; }
        public string SerialNo { get; set; }
        public string Status { get; set; }
        public DateTime UpdatedDate { get; set; }
    }
}
