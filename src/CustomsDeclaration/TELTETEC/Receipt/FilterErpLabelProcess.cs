/*
 * Filter keeps only the ERP label rows handed to Init whose available quantity, parsed from UDF25,
 * equals the order quantity that GetOrderQty picks from LOT_ATTR28, LOT_ATTR29 or LOT_ATTR30
 * according to UDF3. Init must run before Filter, and mismatching rows are logged and dropped. A
 * UDF3 value other than A, B or C throws instead, so one such row ends the whole Filter call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt
{
    /// <summary>
    /// 过滤ErpLabel入库单处理
    /// </summary>
    public class FilterErpLabelProcess
    {
        protected List<ErpLabelDTO> _datas;
        public void Init(List<ErpLabelDTO> datas)
        {
            _datas = datas;
        }

        public List<ErpLabelDTO> Filter()
        {
            // Where builds a new list, so _datas keeps every row, and an empty input gives an
            // empty result.
            return _datas.Where(x => Compare(x)).ToList();
        }
        #region 私有方法
        /// <summary>
        /// 比较是否符合创建入库单条件
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool Compare(ErpLabelDTO data)
        {
            //校验可用数量是否与对应属性类型的数量相等
            decimal usableQty = CommonMethod.ConvertString2Decimal(data.UDF25);
            decimal orderQty = GetOrderQty(data);
            // A nonzero result from GetDecReduce rejects the row, e.g. UDF25 "10" against an order
            // quantity of 10 passes, while 9.5 against 10 fails.
            if (CommonMethod.GetDecReduce(orderQty, usableQty) != 0)
            {
                LogEx.LogError($"标签[{data.LPN_ID}]可用数量[" + usableQty + "]与判断数量[" + orderQty + "]不相等，请检查！");
                return false;
            }
            return true;
        }
        /// <summary>
        /// 获取标签的订单量
        /// </summary>
        /// <param name="data">标签</param>
        /// <returns></returns>
        protected decimal GetOrderQty(ErpLabelDTO data)
        {
            //存在自定义3
            switch (data.UDF3)
            {
                // UDF3 selects the column holding the order quantity: A reads LOT_ATTR28, B reads
                // LOT_ATTR29, C reads LOT_ATTR30, and Convert.ToDecimal throws on a value it
                // cannot convert.
                case "A":
                    return Convert.ToDecimal(data.LOT_ATTR28);
                case "B":
                    return Convert.ToDecimal(data.LOT_ATTR29);
                case "C":
                    return Convert.ToDecimal(data.LOT_ATTR30);
                // A null UDF3 also falls through to this throw, as a switch on a null string
                // matches no case label.
                default:
                    throw new BusinessException("标签中间表数据自定义3维护有误");
            }
        }
        #endregion
    }
}
