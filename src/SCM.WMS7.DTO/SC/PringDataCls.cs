/*
 * Gathers data for printing: the receiver's name, phone, contact, address, remark and a nullable
 * deadline, plus a source name, header and sum text, and a list of load_transfer rows.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.SC
{
    public class PringDataCls
    {
        public string CalcSum { get; set; }
        public string HeadDatas { get; set; }
        public string ReciveAddr { get; set; }
        public string ReciveContact { get; set; }
        public DateTime? ReciveDeadDate { get; set; }
        public string ReciveRemark { get; set; }
        public string ReciverName { get; set; }
        public string ReciverTel { get; set; }
        public string SourceName { get; set; }
        public List<load_transfer> SumDatas { get; set; }
    }
}
