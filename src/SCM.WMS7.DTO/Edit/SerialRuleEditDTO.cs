/*
 * The header of a serial rule for a warehouse and SERIAL_BUSINESS. It holds the rule's name and
 * default flag, index bounds, fixed and invalid characters, length, prefix, suffix and check
 * flags.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRuleEditDTO
    {
        public string SERIAL_BUSINESS { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        /// <summary>
        /// Plain decimals, so both bounds read 0 when not given, while SERIAL_LENGTH is kept as a
        /// string.
        /// </summary>
        public decimal BEGIN_INDEX { get; set; }
        public decimal END_INDEX { get; set; }
        public string FIXED_CHARACTER { get; set; }
        public string INVALID_CHARACTER { get; set; }
        public string IS_CHECK { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_FIXED_CHARACTER_CHECK { get; set; }
        public string IS_MUST_PARSED { get; set; }
        public string SERIAL_LENGTH { get; set; }
        public string SERIAL_PREFIX { get; set; }
        public string SERIAL_RULE_NAME { get; set; }
        public string SERIAL_SUFFIX { get; set; }
        public string WH_ID { get; set; }
    }
}
