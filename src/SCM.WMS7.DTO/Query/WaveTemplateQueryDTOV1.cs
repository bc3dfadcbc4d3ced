/*
 * Holds a smaller set of wave template settings than WaveTemplateQueryDTO: rule IDs, a few string
 * switches, two wave limits and the type. It also has IS_GUIDED, which the larger class does not
 * declare.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveTemplateQueryDTOV1
    {
        public string ALLOCATED_LEVEL { get; set; }
        public string ALLOCATED_RULE_ID { get; set; }
        public string DISTRIBUTION_MODE { get; set; }
        public string IS_GUIDED { get; set; }
        public string PRE_ALLOCATE_RULE_ID { get; set; }
        public string REPLENISHMENT_ALLOCATE_MODE { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string WAVE_GENERATE_TIME { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_REPLENISHMENT { get; set; }
        public string IS_WAVE_AFTER_ALLOCATE { get; set; }
        public decimal? WAVE_MAX_CUSTOMER_COUNT { get; set; }
        /// <summary>
        /// Here WAVE_ORDER_MAX_COUNT is nullable, whereas WaveTemplateQueryDTO declares it as a
        /// plain decimal. Copying from this class to that one therefore needs an explicit value for
        /// null.
        /// </summary>
        public decimal? WAVE_ORDER_MAX_COUNT { get; set; }
        public string WAVE_TYPE { get; set; }
        public string WH_ID { get; set; }
    }
}
