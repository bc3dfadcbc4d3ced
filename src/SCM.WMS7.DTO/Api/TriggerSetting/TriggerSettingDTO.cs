/*
 * Describes a scheduled trigger with its name, type, cron expression, and repeat count and
 * interval as strings, plus start and end times. START_TIME and END_TIME are non-nullable, so when
 * unset they hold DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.TriggerSetting
{
    public class TriggerSettingDTO
    {
        public string CRON_EXPRESSION { get; set; }
        public DateTime END_TIME { get; set; }
        public string REPEAT_COUNT { get; set; }
        public string REPEAT_INTERVAL { get; set; }
        public DateTime START_TIME { get; set; }
        public string TRIGGER_NAME { get; set; }
        public string TRIGGER_TYPE { get; set; }
    }
}
