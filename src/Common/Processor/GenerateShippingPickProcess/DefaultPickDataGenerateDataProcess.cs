/*
 * Maps a supplied list of pick lines to quantities: each line gets its allocated quantity by
 * default, or its picked quantity when Init was given isShipping = true.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.DynamicSearch.Helpers;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 默认配货方法(业务单据必须先发起拣货动作之后)
    /// 常规订单,跟据发货量生成拣货明细(如果有)
    /// 配货会明细取消的拣货数据,必须由后台的取消拣货创建而来
    /// </summary>
    public class DefaultPickDataGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        private IList<shipping_pick_detail> picks;
        bool isShipping;

        public void Init(IList<shipping_pick_detail> picks, bool isShipping = false)
        {
            this.picks = picks;
            this.isShipping = isShipping;

        }
        /// <summary>
        /// 计算拣货实际发货量
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // Keys are the pick line objects themselves, so the same line appearing twice in the
            // list makes ToDictionary throw on the duplicate key. A null ALLOCATED_QTY or
            // PICKED_QTY in the branch taken throws when .Value is read.
            var dic = picks.ToDictionary(n => n, n => {
                if (!isShipping)
                {
                    return n.ALLOCATED_QTY.Value;
                }
                else {
                    return n.PICKED_QTY.Value;
                }
            }); ;

            return dic;
        }
    }
}
