/*
 * Converts putaway quantities and task details using the pack detail for one pack and unit of
 * measure. InitPackOptions must run first: it loads the pack into the sku pack service and keeps
 * the detail for the given unit, which RecalculateQtyByPack and ProcessTaskDetailPack then read.
 * Each instance holds one pack detail at a time, so a later InitPackOptions call replaces it.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    /// <summary>
    /// 上架包装处理
    /// </summary>
    public class PutawayPrePackProcess
    {
        ISkuPackService _skuPackService;
        /// <summary>
        /// Stays null until InitPackOptions runs.
        /// </summary>
        pack_detail _packDetail;

        public PutawayPrePackProcess(ISkuPackService skuPackService)
        {
            _skuPackService = skuPackService;
        }

        /// <summary>
        /// 初始化包装选项
        /// </summary>
        /// <param name="packInfo"></param>
        public void InitPackOptions(PackDetailKey packInfo)
        {
            //传入包装id和单位id,查询出对应的包装明细
            _skuPackService.Init(packInfo.PACK_ID);
            //拿到单位下的包装数据
            _packDetail = _skuPackService.GetPackByUom(packInfo.UOM_ID);
        }

        /// <summary>
        /// 根据单位重算数量
        /// </summary>
        /// <param name="putawayQty"></param>
        /// <returns></returns>
        public decimal RecalculateQtyByPack(decimal putawayQty)
        {
            // Without a pack detail, the quantity is returned unchanged rather than scaled.
            if (_packDetail == null)
            {
                return putawayQty;
            }
            //数量乘以包装转换比例=基数
            return CommonMethod.GetDecMultiply(putawayQty, _packDetail.PACK_QTY);
        }

        /// <summary>
        /// 处理上架任务明细数据相关的pack属性，主要是UomId和PackQty
        /// </summary>
        /// <param name="taskDetail"></param>
        public void ProcessTaskDetailPack(putaway_task_detail taskDetail)
        {
            // This method has no null check, so InitPackOptions must already have set a pack
            // detail before it is called.
            taskDetail.UOM_ID = _packDetail.UOM_ID;
            taskDetail.PACK_QTY = _packDetail.PACK_QTY;
        }
    }
}
