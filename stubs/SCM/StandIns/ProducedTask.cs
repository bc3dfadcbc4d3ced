// Part of the stand-ins for the other systems of the suite: one WebWork task requested through
// MQProducerService.
using System;

namespace SCM.StandIns
{
    public class ProducedTask
    {
        public string Task { get; set; }
        public DateTime Time { get; set; }
    }
}
