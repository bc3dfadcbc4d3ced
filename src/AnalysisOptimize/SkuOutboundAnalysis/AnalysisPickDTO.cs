using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    /// <summary>
    /// Picked quantities and order-id lists over 7, 21, 30, 60 and 90 day windows. Each IK count is
    /// derived from its order-id list, so setting the list is the only way to set the count.
    /// </summary>
    public class AnalysisPickDTO
    {
        /// <summary>
        /// 过去7天拣货数量
        /// </summary>
        public decimal? PAST_DAY7_PICKED_QTY {get;set;}
        /// <summary>
        /// 过去21天拣货数量
        /// </summary>
        public decimal? PAST_DAY21_PICKED_QTY {get;set;}
        /// <summary>
        /// 过去30天拣货数量
        /// </summary>
        public decimal? PAST_DAY30_PICKED_QTY {get;set;}
        /// <summary>
        /// 过去60天拣货数量
        /// </summary>
        public decimal? PAST_DAY60_PICKED_QTY {get;set;}
        /// <summary>
        /// 过去90天拣货数量
        /// </summary>
        public decimal? PAST_DAY90_PICKED_QTY {get;set;}

        /// <summary>
        /// 过去7天拣货IK数
        /// </summary>
        public decimal? PAST_DAY7_IK => PAST_DAY7_ORDER_ID?.Count();
        /// <summary>
        /// 过去21天拣货IK数
        /// </summary>
        public decimal? PAST_DAY21_IK => PAST_DAY21_ORDER_ID?.Count();
        /// <summary>
        /// 过去30天拣货IK数
        /// </summary>
        public decimal? PAST_DAY30_IK => PAST_DAY30_ORDER_ID?.Count();
        /// <summary>
        /// 过去60天拣货IK数
        /// </summary>
        public decimal? PAST_DAY60_IK => PAST_DAY60_ORDER_ID?.Count();
        /// <summary>
        /// 过去90天拣货IK数
        /// </summary>
        public decimal? PAST_DAY90_IK => PAST_DAY90_ORDER_ID?.Count();

        /// <summary>
        /// 过去7天拣货订单号列表
        /// </summary>
        public List<string> PAST_DAY7_ORDER_ID {get;set;}
        /// <summary>
        /// 过去21天拣货订单号列表
        /// </summary>
        public List<string> PAST_DAY21_ORDER_ID {get;set;}
        /// <summary>
        /// 过去30天拣货订单号列表
        /// </summary>
        public List<string> PAST_DAY30_ORDER_ID {get;set;}
        /// <summary>
        /// 过去60天拣货订单号列表
        /// </summary>
        public List<string> PAST_DAY60_ORDER_ID {get;set;}
        /// <summary>
        /// 过去90天拣货订单号列表
        /// </summary>
        public List<string> PAST_DAY90_ORDER_ID {get;set;}
    }
}
