/*
 * Records one terminal scan: the model and function, the order and owner, and the scanned item,
 * value and time. SCAN_TIME is nullable, so an unrecorded time stays null.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TerminalOperateEditDTO
    {
        public string FUNCTION_NAME { get; set; }
        public string MODEL_NAME { get; set; }
        public string ORDER_NUMBER { get; set; }
        public string OWNER_ID { get; set; }
        public string SCAN_ITEM { get; set; }
        public DateTime? SCAN_TIME { get; set; }
        public string SCAN_VALUE { get; set; }
    }
}
