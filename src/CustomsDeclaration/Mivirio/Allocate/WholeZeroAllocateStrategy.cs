/*
 * Reorders candidate inventory rows for one shipping order detail before allocation. Filter keeps
 * the rows in their given order until their running AVAILABLE_QTY covers the quantity still open.
 * If the row that covers it shares its receipt date with other candidates, every row of that date
 * is regrouped instead and sorted by zone, lot and location group. The shipping detail must be set
 * through SetProcessData before Filter runs. The result builds up in sortDataList, which the
 * constructor creates empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.API.PELROREX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Setting.AllocateRule;
using System;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using AutoMapper;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.Allocate
{
    /// <summary>
    /// 优先载具
    /// </summary>
    public partial class WholeZeroAllocateStrategy : IAllocateCustomizedProcess
    {
        private v_shipping_detail_list vDetail;
        /// <summary>
        /// Read by FilterInv for ORDER_QTY and ALLOCATED_QTY, so it must be set before Filter is
        /// called.
        /// </summary>
        private shipping_order_detail detail;
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public WholeZeroAllocateStrategy(CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.sortDataList = new List<vinventory>();
            this.invList = new List<LocationGroupVinventory>();
        }
        /// <summary>
        /// Candidate rows; FilterInv may narrow this to the receipt date that needs grouping, and
        /// the later steps read the narrowed list.
        /// </summary>
        private List<vinventory> dataList;
        /// <summary>
        /// 无货位组的货位归入的分配组
        /// </summary>
        private const string noLocGroup = "NoLocGroup";
        List<vinventory> sortDataList;
        List<LocationGroupVinventory> invList;
        AllocateInvOptions allocateOptions;
        List<string> locs;

        List<location> locationList;
        /// <summary>
        /// Set only by FilterInv, when the covering row shares its receipt date with other rows;
        /// otherwise Filter returns sortDataList as FilterInv left it.
        /// </summary>
        bool needGroupInv;
        public List<vinventory> Filter(List<vinventory> _dataList)
        {
            dataList = _dataList;
            // Empty or null input comes back unchanged, and sortDataList is not touched.
            if (StringHelper.IsEmpty(dataList))
                return dataList;
            // 处理整箱
            FilterInv();
            if (needGroupInv)
            {
                // 设置库位属性信息
                SetLocation();
                // 构建分配组
                BuildGroupInv();
                // 排序获取返回数据
                SortInv();
            }
            return sortDataList;
        }
        public void PreProcess()
        {
        }
        public string Processor(string execsql)
        {
            return execsql;
        }
        public void SetProcessData(shipping_order_detail data)
        {
            this.detail = data;

        }
        public void SetProcessData(v_shipping_detail_list data)
        {
            this.vDetail = data;

        }
        /// <summary>
        /// 筛选整箱
        /// </summary>
        private void FilterInv()
        {
            // Open quantity still to allocate. If either field is null the result is null, the
            // check below is never true, and every row is kept in input order.
            decimal? remainerQty = detail.ORDER_QTY - detail.ALLOCATED_QTY;
            foreach (var item in dataList)
            {
                remainerQty = remainerQty - item.AVAILABLE_QTY;
                // Example: open quantity 10 - 2 = 8; rows of 5 and 4 leave 3 and then -1, so the
                // second row is the one that covers the order. Rows after it are dropped.
                if (remainerQty <= 0)
                {
                    // 整箱
                    var _dataList = dataList.Where(x => x.RECEIPT_DATE.Value.Date == item.RECEIPT_DATE.Value.Date).ToList();
                    if (_dataList.Count == 1)
                    {
                        sortDataList.Add(item);
                    }
                    else
                    {
                        needGroupInv = true;
                        // 若需要分配组的件数大于1个，其他件数按默认顺序生成分配组
                        dataList = _dataList;
                        // Drops the rows of the covering date that were already kept, because
                        // SortInv re-adds all of them after the earlier-dated rows.
                        sortDataList = sortDataList.Where(x => x.RECEIPT_DATE.Value.Date != item.RECEIPT_DATE.Value.Date).OrderBy(c => c.RECEIPT_DATE).ToList();
                    }
                    return;
                }
                sortDataList.Add(item);
            }
        }

        /// <summary>
        /// 构建分配组
        /// </summary>
        private void BuildGroupInv()
        {

            // Each row takes the group of its location; rows whose location has no LOC_GROUP fall
            // into noLocGroup.
            foreach (var item in dataList.GroupBy(x => x.LOC))
            {
                var locInfo = locationList.FirstOrDefault(x => x.LOC == item.Key);
                foreach (var itemInv in item)
                {
                    LocationGroupVinventory newInv = new LocationGroupVinventory();
                    WmsAutoMapper.Mapper.Map(itemInv, newInv);
                    newInv.GROUP_ID = string.IsNullOrEmpty(locInfo.LOC_GROUP) ? noLocGroup : locInfo.LOC_GROUP;
                    invList.Add(newInv);
                }
            }
        }

        private void SetLocation()
        {
            // Loads only the locations that the narrowed rows reference, so BuildGroupInv can look
            // them up by LOC.
            var locIds = dataList.Select(x => x.LOC).Distinct().ToList();
            locationList = repo.GetByQuery<location>(c => locIds.Contains(c.LOC));
        }
        /// <summary>
        /// 排序获取返回数据
        /// </summary>
        private void SortInv()
        {
            //将库存进行储区分组，按备货总数的升序排列
            foreach (var zoneItem in invList.GroupBy(x => x.ZONE_ID).Select(c => new GroupAllocateInfo()
            {
                GroupKey = c.Key,
                InvQty = c.Sum(p => p.INV_QTY)
            }).OrderBy(x => x.InvQty).ToList())
            {
                // Each level (zone, then LOT_ATTR01 lot, then location group) is visited smallest
                // total INV_QTY first; for example, zones holding 30 and 12 are emitted with 12
                // first. Inside a group, rows go by LOC ascending.
                var zoneInvListOne = invList.Where(x => x.ZONE_ID == zoneItem.GroupKey).ToList();

                //对每个储区按批次进行分组，按备货总量的升序排列
                foreach (var lotItem in zoneInvListOne.GroupBy(x => x.LOT_ATTR01).Select(c => new GroupAllocateInfo()
                {
                    GroupKey = c.Key,
                    InvQty = c.Sum(p => p.INV_QTY)
                }).OrderBy(x => x.InvQty).ToList())
                {
                    var lotInvList = zoneInvListOne.Where(x => x.LOT_ATTR01 == lotItem.GroupKey).ToList();
                    //对每个储区每个批次按货位分组 按备货总量的升序排列
                    foreach (var _item in lotInvList.GroupBy(x => x.GROUP_ID).Select(c =>
                        new GroupAllocateInfo()
                        {
                            GroupKey = c.Key,
                            InvQty = c.Sum(p=>p.INV_QTY)
                        }
                    ).OrderBy(x => x.InvQty).ToList())
                    {
                        //各分区按库位编号升序拣货
                        var locSort = lotInvList.Where(c => c.GROUP_ID == _item.GroupKey).OrderBy(x => x.LOC).ToList();

                        List<vinventory> newList = new List<vinventory>();
                        // Maps the grouped rows back to plain vinventory and appends them after
                        // the rows already kept.
                        WmsAutoMapper.Mapper.Map(locSort, newList);
                        sortDataList.AddRange(newList);
                    }
                }
            }
        }


    }
    /// <summary>
    /// One group key with its summed INV_QTY, used only for ordering in SortInv.
    /// </summary>
    public class GroupAllocateInfo
    {
        public string GroupKey { get; set; }
        /// <summary>
        /// 库存数量
        /// </summary>
        public decimal InvQty { get; set; }
    }
    /// <summary>
    /// Inventory row carrying the location group it was given in BuildGroupInv.
    /// </summary>
    public class LocationGroupVinventory : vinventory
    {
        public string GROUP_ID { get; set; }
    }
}
