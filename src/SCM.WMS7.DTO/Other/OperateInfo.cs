/*
 * Records who acted, why, and when; an unset Date reads as DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OperateInfo
    {
        public DateTime Date { get; set; }
        public string UserId { get; set; }
        public string Reason { get; set; }
    }
}
