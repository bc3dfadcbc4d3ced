/*
 * One SKU line of a task for case printing: the case count and the case quantity, both
 * non-nullable, so both read 0 until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PickWaveByCasePrintQueryDTO
    {
        public int CASE_NUM { get; set; }
        public decimal CASE_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string TASK_NO { get; set; }
    }
}
