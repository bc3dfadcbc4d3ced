/*
 * Holds one line of a SKU mutex rule: SKU classes, features, freight class, temperature,
 * LIEF_CYCLE, constraint id and mutex type. Its decimal LINE_ID and int MAX_SKU_MUTEX_COUNT are
 * both non-nullable, so they read 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuMutexRuleDetailEditDTO
    {
        public string CONSTRAINT_ID { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LIEF_CYCLE { get; set; }
        public decimal LINE_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string SKU_MUTEX_TYPE { get; set; }
        public string TEMPERATURE_PSC { get; set; }
        public int MAX_SKU_MUTEX_COUNT { get; set; }
    }
}
