/*
 * One ratio line of a serial rule: start and close quantities, two operators, a collect ratio and
 * the current checked count.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRatioEditDto
    {
        public decimal? COLLECT_RATIO { get; set; }
        public decimal LINE_ID { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public decimal? CLOSE_QTY { get; set; }
        /// <summary>
        /// The only plain decimal besides LINE_ID, so it reads 0 when unset while the other
        /// quantities read null.
        /// </summary>
        public decimal NOW_CHECK_QTY { get; set; }
        public string OPERATOR_ONE { get; set; }
        public string OPERATOR_TWO { get; set; }
        public decimal? START_QTY { get; set; }
    }
}
