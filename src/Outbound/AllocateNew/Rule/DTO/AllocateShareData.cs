/*
 * Mutable state shared by the nodes of one run. Nodes swap in the stock, rows, rotation rule and
 * summary dimensions and restore them on Exit, while the passage provider stays fixed.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    public class AllocateShareData {
        public AllocateShareData(IPassageProvide passageProvide) {
            PassageProvide = passageProvide;
        }

        public List<vinventory> Invs { get; set; }

        /// <summary>
        /// 分摊数据(由分摊节点创建)
        /// </summary>
        public List<AllocateResultData> AllocateResultDatas { get; set; }

        public string RotationRuleId { get; set; }

        public List<string> InvSummaryDimension { get; set; }

        public bool IsAllocateByQty { get; set; }

        public IPassageProvide PassageProvide { get; private set; }
    }
}
