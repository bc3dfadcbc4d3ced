using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO
{
    public class SysCodeSetting
    {
        public List<billing_payable_detail> Details { get; set; }
        public string GetDBDetail { get; set; }
        public static string RECEIPT_STATUS { get; set; }
    }
}
