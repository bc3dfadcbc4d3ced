// Part of the stand-ins for the other systems of the suite (configuration service): one timer (trigger
// setting) as the host's settings list it (section "Suite:TriggerSettings"); TRIGGER_TYPE TIMER is a cron timer.
using System;

namespace SCM.StandIns
{
    public class SuiteTriggerSetting
    {
        public string TRIGGER_NAME { get; set; }
        public string TRIGGER_TYPE { get; set; }
        public string CRON_EXPRESSION { get; set; }
        public DateTime START_TIME { get; set; }
        public DateTime END_TIME { get; set; }
        public string REPEAT_COUNT { get; set; }
        public string REPEAT_INTERVAL { get; set; }
    }
}
