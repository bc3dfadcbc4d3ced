using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7
{
    /// <summary>
    /// 服务选项
    /// </summary>
    public class MivetroServiceOptions
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MivetroServiceOptions()
        {
            // Production receiving does not require a wave ID, so the flag starts false; callers
            // that need a wave must set it to true.
            this.IsMustHasWaveOperationMode = false;     //生产品不需要波次操作模式
        }
        #region 入库

        /// <summary>
        /// 波次号
        /// </summary>
        public string WAVE_ID { get; set; }

        /// <summary>
        /// 波次明细Guids
        /// </summary>
        public List<string> WAVE_PICK_DETAIL_GUIDS { get; set; }

        /// <summary>
        /// 波次任务号列表
        /// </summary>
        public List<string> WAVE_TASK_ID_LIST { get; set; }

        /// <summary>
        /// SKU to pick or receive, used alongside the wave and location fields of this option set.
        /// </summary>
        public string SKU_ID { get; set; }

        /// <summary>
        /// 扩展
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// 拣货库位
        /// </summary>
        public string LOC { get; set; }

        /// <summary>
        /// 是否是下个任务
        /// </summary>
        public string IS_NEXT { get; set; }

        /// <summary>
        /// 拣货数量
        /// </summary>
        public decimal PICKED_QTY { get; set; }

        /// <summary>
        /// Wave pick task IDs tied to a location, kept as a single string rather than a list.
        /// </summary>
        public string WAVE_PICK_TASK_IDS_LOC { get; set; }

        /// <summary>
        /// LPN to act on; the pallet ID for LPN-based receiving.
        /// </summary>
        public string LPN_ID { get; set; }

        /// <summary>
        /// 是否需要更新WAVE的状态
        /// </summary>
        public bool IsUpdateWave { get; set; } = false;

        /// <summary>
        /// 查询
        /// </summary>
        public QueryModel Query { get; set; }
        /// <summary>
        /// 查询
        /// </summary>
        public QueryModel DetailQuery { get; set; }
        #endregion 入库

        #region 出库
        /// <summary>
        /// 是否补货
        /// </summary>
        public bool IsRepTask { get; set; } = false;
        /// <summary>
        /// 次数
        /// </summary>
        public int? Count { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// locDirection
        /// </summary>
        public LocDirection locDirection;
        #endregion 出库

        /// <summary>
        /// 生产操作  是否一定要波次ID作为必选条件
        /// </summary>
        public bool IsMustHasWaveOperationMode { get; set; }


    }
}
