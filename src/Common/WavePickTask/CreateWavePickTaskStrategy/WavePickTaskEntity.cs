using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    public class WavePickTaskWaitingList
    {
        /// <summary>
        /// ASSIGN_INFO_LIST starts empty so callers can add without a null check; the other lists
        /// start null.
        /// </summary>
        public WavePickTaskWaitingList() 
        {
            ASSIGN_INFO_LIST = new List<WavePickTaskInfo>();
        }
        public string SKU_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public List<string> SHIPPING_ORDER_ID_LIST { get; set; }
        public string CUSTOMER_ID { get; set; }
        public decimal ORDER_QTY { get; set; }
        public decimal TASKED_QTY { get; set; }
        /// <summary>
        /// Remaining quantity still to be tasked; computed on each read, so it goes negative if
        /// TASKED_QTY exceeds ORDER_QTY. E.g. ORDER_QTY 10, TASKED_QTY 4 gives 6.
        /// </summary>
        public decimal SUPLURE_QTY { get { return ORDER_QTY - TASKED_QTY; } }
        public List<WavePickTaskInfo> ASSIGN_INFO_LIST { get; set; }
        /// <summary>
        /// A line counts as grouped only when GROUP_KEY is non-null and non-empty; an empty string
        /// is treated as ungrouped.
        /// </summary>
        public bool IS_GROUP { get { return !string.IsNullOrEmpty(GROUP_KEY); } }
        public string GROUP_KEY { get; set; }
        public List<string> SKU_ID_LIST { get; set; } //如果未指定GROUP KEY 提供这个使用
        public decimal SAME_SKU_RATE { get; set; }  //让其高的优先分配
        public bool IsEA { get; set; }

        public string CustomerId { get; set; }

        /// <summary>
        /// The pack of the line's assigned pick infos (all of one SKU); null while none is assigned.
        /// </summary>
        public string PackCode => ASSIGN_INFO_LIST?.FirstOrDefault()?.PackId;
    }
    public class WavePickTaskInfo
    {
        public string CustomerId { get; set; }
        public decimal? SeqNo { get; set; }
        public string TaskId { get; set; } = null;

        public WavePickTaskMode Mode { get; set; }
        public vinventory Inv { get; set; } = null;
        public location Loc { get; set; } = null;
        public decimal TaskQty { get; set; }
        public decimal OrgTaskQty { get; set; }
        public string ToLoc { get; set; }
        public sku_replenishment SkuRep { get; set; }
        public replenishment Rep { get; set; }
        public string WholeCaseFlag { get; set; }
        public decimal PackQty { get; set; }
        public string PackId { get; set; }
        public decimal ContainerVolumn { get; set; }
        public string ContainerType { get; set; }
        /// <summary>
        /// The pick lines bundled into this task when a wave's picks are split into tasks.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.WavePickTaskReturn> details { get; set; } = new List<SCM.WMS7.DTO.Other.WavePickTaskReturn>();
        public UDFSettingDTO Udf { get; set; }
        public string GroupKey { get; set; }
        /// <summary>
        /// Shallow copy: Inv, Loc, SkuRep, Rep and Udf stay shared with the source, so changing
        /// them through the clone changes the original too.
        /// </summary>
        public WavePickTaskInfo Clone()
        {
            return (WavePickTaskInfo)base.MemberwiseClone();
        }

        public bool IsEA { get; set; }

        /// <summary>
        /// The order the info was assigned for (its waiting line's SHIPPING_ORDER_ID).
        /// </summary>
        public string ShippingOrderId { get; set; }

        /// <summary>
        /// 流水号: which copy of the task the info is for the same order, task and customer.
        /// </summary>
        public decimal RUNNING_NO { get; set; }
    }
}
