/*
 * Checks and flags stock-up detail rows before a stock-up is committed, driven by StockupOptions
 * set beforehand. Without options Exceute does nothing. Otherwise it first applies the single-LPN
 * check and then, if asked, marks the rows for device task creation. That flag is what the
 * designated-equipment path of LaunchOutboundStockupDeviceTask filters on.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.EFEx;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class StockCommitBeforeProcess
    {
        /// <summary>
        /// 当前业务上下文
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 统一工单。
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        public StockCommitBeforeProcess(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        /// <summary>
        /// 本次选项备货选项
        /// </summary>
        private StockupOptions _stockupOptions;

        /// <summary>
        /// 设置本次选项备货选项
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(StockupOptions options)
        {
            _stockupOptions = options;
        }
        public void Exceute(List<shipping_stockup_detail> stocks)
        {
            if (_stockupOptions == null)
            {
                return;
            }
            Inspection(stocks);
            GenerateDeviceTask(stocks);
        }
        /// <summary>
        /// 防呆检查
        /// </summary>
        /// <param name="stocks"></param>
        public void Inspection(List<shipping_stockup_detail> stocks)
        {
            if (!_stockupOptions.IsWholeOrderLpnStockUp)
            {
                return;
            }
            // With whole-order LPN stock-up all rows must share one LPN_ID; a null LPN counts as
            // its own value, and an empty list passes. Example: rows on LPN1 and LPN2 throw,
            // naming the first row's order.
            if (stocks.Select(x => x.LPN_ID).Distinct().Count() > 1)
            {
                throw new BusinessException("出库单" + stocks.FirstOrDefault().SHIPPING_ORDER_ID + "未备货在同一个托盘上");
            }
        }

        /// <summary>
        /// 生成设备任务
        /// </summary>
        /// <param name="stocks"></param>
        public void GenerateDeviceTask(List<shipping_stockup_detail> stocks)
        {
            if (!_stockupOptions.IsGenerateDeviceTask)
            {
                return;
            }
            // The rows are attached to the unit of work before the flag is set on each of them.
            _unitOfWorkWrap.Trackings(stocks);
            stocks.ForEach(s =>
            {
                s.IS_CREATE_DEVICE_TASK = "Y";
            }
            );
        }


    }

}
