/*
 * Adjusts outbound allocation when the shipping line's lot attribute LOT_ATTR01 holds a decimal
 * interval. SetProcessData with the order detail registers the order in the shared shipping-order
 * cache and reads the line's lot record. PreProcess then drops LOT_ATTR01 from the view row used
 * for allocation, and Filter keeps only inventory whose own LOT_ATTR01 is an interval that
 * includes the requested one. When the attribute is not an interval, both steps leave the data as
 * it is, and Processor returns the SQL unchanged.
 */
using SCM.WMS7.DTO.Other.Interval;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Allocate
{
    /// <summary>
    /// 海关客户1194的分配自定义规则
    /// </summary>
    public partial class TaldevanAllocateCustomizedProcess : IAllocateCustomizedProcess
    {
        private v_shipping_detail_list vDetail;

        private shipping_detail_lot detailLot;
        private string LotAttr01 => detailLot?.LOT_ATTR01;

        private shipping_order_detail detail;

        private CacheShippingOrderRelatedData relatedData;

        public TaldevanAllocateCustomizedProcess(IWmsWorkContext unity)
        {
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        public void SetProcessData(v_shipping_detail_list vDetail)
        {
            this.vDetail = vDetail;
        }

        public void SetProcessData(shipping_order_detail detail)
        {
            this.detail = detail;
            // The order is registered first so the cache can answer the line lookup below.
            relatedData.Register(detail.SHIPPING_ORDER_ID);
            detailLot = GetDetailLot(detail);
        }

        public void PreProcess()
        {
            //传入v_shipping_detail_list是为了定位的相关服务
            if (vDetail == null)
            {
                return;
            }

            // Only an interval attribute changes the view row; a plain value keeps its place in
            // allocation.
            if (!IsIntervalRange(LotAttr01))
            {
                return;
            }

            //已经区间，则颜色不要参与分配粒度
            vDetail.LOT_ATTR01 = null;
        }

        /// <summary>
        /// 返回 在过滤的有效数据
        /// </summary>
        public List<vinventory> Filter(List<vinventory> dataList)
        {
            if (!IsIntervalRange(LotAttr01))
            {
                return dataList;
            }
            // Parsed once, outside the per-row test.
            var shippingInterval = IntervalExtensions.ConvertToDecimalInterval(LotAttr01);
            return dataList.Where(w =>
            {
                var interval = IntervalExtensions.ConvertToDecimalInterval(w.LOT_ATTR01);

                // Inventory whose attribute is not an interval is excluded, not kept.
                if (interval == null)
                {
                    return false;
                }
                return interval.IsInclude(shippingInterval);
            }).ToList();
        }

        private bool IsIntervalRange(string interval)
        {
            return IntervalExtensions.ConvertToDecimalInterval(interval) != null;
        }

        private shipping_detail_lot GetDetailLot(shipping_order_detail detail)
        {
            return relatedData.GetDetailLot(detail.LINE_ID);
        }

        /// <summary>
        /// 处理执行的sql，例如修改添加一些自适应的过滤条件
        /// </summary>
        public string Processor(string execsql)
        {
            return execsql;
        }
    }
}
