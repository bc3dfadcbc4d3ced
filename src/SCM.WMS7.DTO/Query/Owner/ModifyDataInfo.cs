/*
 * Groups per-line location changes under one ORDER_ID. ModifyDetailInfos starts null and must be
 * assigned before lines are added.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.Owner
{
    public class ModifyDataInfo
    {
        public List<ModifyDetailInfo> ModifyDetailInfos { get; set; }
        public string ORDER_ID { get; set; }
    }
}
