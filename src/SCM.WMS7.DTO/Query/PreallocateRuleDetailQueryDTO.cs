/*
 * One line of a preallocate rule: line id, execution order, pack flag, package level code and
 * warehouse.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PreallocateRuleDetailQueryDTO
    {
        /// <summary>
        /// LINE_ID is nullable while EXECUTE_SEQ_NO is not, so an unset execution order reads as 0.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_PREALLOCATE_PACK { get; set; }
        public string PACKAGE_LEVEL_SC { get; set; }
        public string WH_ID { get; set; }
    }
}
