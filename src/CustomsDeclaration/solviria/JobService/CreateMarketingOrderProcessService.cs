using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.Configration.IService.Proxy.Extension;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.JobService
{
    /// <summary>
    /// 厂仓每天生成市场订单给成品仓
    /// </summary>
    public partial class CreateMarketingOrderProcessService
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        private List<v_sku_list> vSkuList;

        /// <summary>
        /// 当前库存最大库存和当前库存小于最大值的情况列表，Key:分仓Id，Value:当前分仓下的库存信息
        /// </summary>
        private Dictionary<string, List<IxvitraInventoryDto>> invList = new Dictionary<string, List<IxvitraInventoryDto>>();

        /// <summary>
        /// 最后生成的市场订单列表
        /// </summary>
        private List<MarketingOrderDto> orderList = new List<MarketingOrderDto>();

        /// <summary>
        /// 当前仓库信息
        /// </summary>
        private WHConfigQueryDTO currentWhConfig;

        /// <summary>
        /// 所有仓库信息
        /// </summary>
        private List<WHConfigQueryDTO> allWhConfig;

        /// <summary>
        /// 商品包
        /// </summary>
        private List<pack_detail> packDetailList;

        /// <summary>
        /// 商品信息
        /// </summary>
        private List<ItemQueryDTO> itemDtoList;

        /// <summary>
        /// 数据库分页大小
        /// </summary>
        private int pageSize;

#if CANNOT_COMPILE // never called (the class is used nowhere); GetHasMaxInvQtySku is written nowhere, and it runs QueryNeedHandInv, left out below
        /// <summary>
        /// Job order matters: warehouse configs, then the current warehouse, then SKUs with a max
        /// stock, then stock below max, then orders, then the post. Third-party or unknown
        /// warehouses stop the job before any query.
        /// </summary>
        public void Execute(int exeCount)
        {
            // A count of zero means the default page size of 100 SKUs per query.
            this.pageSize = exeCount == 0 ? 100 : exeCount;

            GetAllWhConfig();

            GetCurrentWhConfig();
            if (IsThirdpartyWarehouse())
                return;

            GetHasMaxInvQtySku();

            QueryNeedHandInv();

            BuildMarketingOrderDto();

            PostDataToOms();
        }
#endif

        private void GetAllWhConfig()
        {
            allWhConfig = CommonMethod.GetWhconfigs();
        }

        private void GetCurrentWhConfig()
        {
            var thiswh = CommonMethod.GetWh(unity);
            currentWhConfig = this.allWhConfig.FirstOrDefault(c => c.WH_GID == thiswh.WH_GID);
        }

#if CANNOT_COMPILE // called only by Execute (left out); the query text invQuerySql (which stock it reads) is written nowhere in the tree
        private void QueryNeedHandInv()
        {
            if (vSkuList == null || vSkuList.Count == 0)
                return;

            // SKUs without a preferred supplying warehouse are skipped. One order is built per
            // supplying warehouse.
            var vSkuGroup = vSkuList.Where(x => !string.IsNullOrEmpty(x.FIRST_CHOICE_ALLOT_FROM_WH)).GroupBy(c => c.FIRST_CHOICE_ALLOT_FROM_WH).ToList();
            foreach (var item in vSkuGroup)
            {
                List<IxvitraInventoryDto> dataList = new List<IxvitraInventoryDto>();
                // Paging walks item, the whole warehouse group, rather than owner, so each owner
                // is queried with every SKU of the group.
                foreach (var owner in item.GroupBy(c => c.OWNER_ID))
                {
                    int offset = 0;
                    while (true)
                    {
                        // Pages run until one comes back empty. For example, 250 SKUs with a page
                        // size of 100 gives pages of 100, 100 and 50, then stops.
                        var skus = item.Skip(offset * pageSize).Take(pageSize).Select(c => c.SKU_ID).ToList();
                        if (!skus.Any()) //已经没有skuid了
                            break;

                        // Backslashes are doubled and single quotes doubled so the values sit
                        // inside quoted SQL literals. The result looks like 'a','b'.
                        var skuStr = string.Join(",", skus.Select(o => "'" + o.Trim().Replace("\\", "\\\\").Replace("'", "''") + "'"));//复合SQL拼接示例：'a','b','c'
                        var ownerStr = owner.Key?.Replace("\\", "\\\\").Replace("'", "''");

                        dataList.AddRange(repo.SqlQuery<IxvitraInventoryDto>(string.Format(invQuerySql, ownerStr, skuStr)));

                        offset++;
                    }
                }

                // Add throws on a duplicate key. Keys are unique here because they come from a
                // GroupBy.
                invList.Add(item.Key, dataList);
            }
        }
#endif

        private void BuildMarketingOrderDto()
        {
            if (invList == null || invList.Count == 0)
                return;

            foreach (var item in invList)
            {
                // Warehouses with no stock below max produce no order.
                if (item.Value.Count == 0)
                    continue;

                string marketingOrderType = GetMarketingOrderType(item.Key);

                List<MarketingOrderDetailDto> details = new List<MarketingOrderDetailDto>();
                item.Value.ForEach(c =>
                {
                    MarketingOrderDetailDto detail = new MarketingOrderDetailDto { SkuId = c.SKU_ID, SkuName = c.SKU_NAME };

                    var sku = itemDtoList.FirstOrDefault(x => x.ItemID == c.SKU_ID);
                    // Unknown items count zero volume and weight, so the order totals still sum.
                    detail.Volume = sku == null ? decimal.Zero : sku.Volume;
                    // NetWgt is filled from the item's gross weight.
                    detail.NetWgt = sku == null ? decimal.Zero : sku.GrossWGT;

                    // Quantity is the gap to the maximum. For example, max 120 and available 80
                    // gives 40. OrgOrderQty and OrderQty start equal because offline edits may
                    // only lower OrderQty.
                    detail.OrgOrderQty = c.MAX_INV_QTY - c.AVAILABLE_QTY;
                    detail.OrderQty = c.MAX_INV_QTY - c.AVAILABLE_QTY;

                    details.Add(detail);
                });


                // The supplying warehouse is both the original and the current shipping warehouse.
                // The current warehouse is the destination. Delivery is requested three days after
                // today.
                MarketingOrderDto order = new MarketingOrderDto
                {
                    OwnerId = "IXVITRA",
                    MarketingOrderType = marketingOrderType,
                    WorkTypeSc = "W",
                    OrderDate = DateTime.Now.Date,
                    RequestDeliveryDate = DateTime.Now.Date.AddDays(3),
                    OrderSource = "10",
                    OrderCreation = "10",
                    TotalVolume = details.Sum(c => c.Volume),
                    TotalNetWgt = details.Sum(c => c.NetWgt),
                    TotalOrderQty = details.Sum(c => c.OrderQty),
                    TotalKindQty = details.GroupBy(c => c.SkuId).Count(),
                    OrgShippingWhId = item.Key,
                    ShippingWhId = item.Key,
                    DestWhId = currentWhConfig.WH_ID,
                    DestShippingFactoryId = currentWhConfig.WHCONFIGUDF10,
                    MarketingOrderDetails = details
                };

                // A supplying warehouse id absent from the configs produces no order.
                // GetMarketingOrderType returns empty in that case as well.
                var whconfig = allWhConfig.FirstOrDefault(c => c.WH_ID == item.Key);
                if (whconfig == null)
                    continue;

                order.OrgShippingFactoryId = whconfig.WHCONFIGUDF10;//根据分仓和分厂的对应查询出分厂Id
                order.ShippingFactoryId = whconfig.WHCONFIGUDF10;

                orderList.Add(order);
            }
        }

        private void PostDataToOms()
        {
            if (orderList == null || orderList.Count == 0)
                return;

            // Sent as the logged-in user's TTID. Any returned result is treated as a failure, and
            // its messages are thrown joined by semicolons.
            OMSAPIServiceProxy omsApiServiceProxy = new OMSAPIServiceProxy(UserSession.UserContext.GetLoginUser().TTID);
            var results = omsApiServiceProxy.Call<List<MarketingOrderDto>, List<CreateMarketingOrderResult>>("SCMOMSService/SolviriaCreateMarketingOrder", orderList);
            if (results != null && results.Count > 0)
            {
                throw new BusinessException(string.Join(';', results.Select(c => c.Message).ToList()));
            }
        }

        private void GetSkuPackDetail()
        {
            var packIds = vSkuList.Select(c => c.PACK_ID).Distinct().ToList();
            packDetailList = repo.GetByQuery<pack_detail>(c => packIds.Contains(c.PACK_ID) && c.PACK_LEVEL == "1");
        }

        private void GetItems()
        {
            var skuIds = vSkuList.Select(c => c.SKU_ID).ToList();
            itemDtoList = BaseInfoServiceProxy.GetInstance().GetItemByIds(skuIds);
        }

        /// <summary>
        /// The type comes from the pair of roles, current then supplying: factory/factory 10,
        /// transfer/factory 20, factory/OEM 30, OEM/factory 40. Any other pair gives empty.
        /// </summary>
        private string GetMarketingOrderType(string configId)
        {
            WHConfigQueryDTO whconfig = allWhConfig.FirstOrDefault(c => c.WH_ID == configId);
            if (whconfig == null)
                return string.Empty;

            if (currentWhConfig.WHCONFIGUDF11 == "工厂仓" && whconfig.WHCONFIGUDF11 == "工厂仓")
                return "10";

            if (currentWhConfig.WHCONFIGUDF11 == "中转仓" && whconfig.WHCONFIGUDF11 == "工厂仓")
                return "20";

            if (currentWhConfig.WHCONFIGUDF11 == "工厂仓" && whconfig.WHCONFIGUDF11 == "代工仓")
                return "30";

            if (currentWhConfig.WHCONFIGUDF11 == "代工仓" && whconfig.WHCONFIGUDF11 == "工厂仓")
                return "40";

            return string.Empty;
        }

        /// <summary>
        /// A missing config counts as third party, so the job does nothing for an unknown
        /// warehouse.
        /// </summary>
        public bool IsThirdpartyWarehouse()
        {
            if (currentWhConfig == null || currentWhConfig.IS_THRIDPARTY == "Y")
                return true;

            return false;
        }
    }

    public class IxvitraInventoryDto
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }


        public decimal MAX_INV_QTY { get; set; }
        public decimal AVAILABLE_QTY { get; set; }
        public string FIRST_CHOICE_ALLOT_FROM_WH { get; set; }
    }

    public class MarketingOrderDto
    {
        public MarketingOrderDto()
        {
            MarketingOrderDetails = new List<MarketingOrderDetailDto>();
        }

        //市场订单的Id，其中厂仓提交的Id将会直接同步到MES作为SaleOrderNum，
        public string MarketingOrderId { get; set; }

        //市场订单状态，这里从OMS取回时增加的，提交时不需要
        public int MarketingOrderStatus { get; set; }

        public string OwnerId { get; set; }

        //市场订单类型
        public string MarketingOrderType { get; set; }

        /// 作业类型
        public string WorkTypeSc { get; set; }

        //未出过程订单
        public int OutOfProcessOrder { get; set; }

        //或者市场订单是由MES创建：内贸外贸的订单来源定义成05（内贸先导工序累积）和06（外贸先导工序累积）

        /// 加工订单 10
        /// 委外单 15
        /// 内贸单 05
        /// 外贸单 06
        /// 市场单(厂仓每天需求单) 18
        /// 分销单 20
        /// SCMWMS单 30  （发货之后的所有操作都是WMS执行的，不属于市场单）
        /// SCMTMS单 31
        /// OMS手工单 35
        /// 资金申请 03（与市场单无关）
        /// 成品仓需求单 12
        /// 主料需求单 13
        /// 仓内调度需求单 14
        public string OrderSource { get; set; }

        /// <summary>
        /// 工序生成：10 MES生成：20
        /// </summary>
        public string OrderCreation { get; set; }



        /// <summary>
        /// 国贸给出货工厂的外部单号
        /// </summary>
        public string ExternalOrderId { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime RequestDeliveryDate { get; set; }

        public decimal TotalVolume { get; set; }
        public decimal TotalNetWgt { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalOrderQty { get; set; }
        public decimal TotalKindQty { get; set; }

        public string OrgShippingFactoryId { get; set; }
        public string OrgShippingFactoryName2 { get; set; }
        public string OrgShippingWhId { get; set; }
        public string ShippingFactoryId { get; set; }
        public string ShippingFactoryName2 { get; set; }
        public string ShippingWhId { get; set; }
        public DateTime PickupAppointmentDate { get; set; }


        public string DestShippingFactoryId { get; set; }
        public string DestShippingFactoryName { get; set; }
        public string DestWhId { get; set; }

        public List<MarketingOrderDetailDto> MarketingOrderDetails { get; set; }
    }

    public class MarketingOrderDetailDto
    {
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        //初始原始需求数量=最大库存-当前库存
        public decimal OrgOrderQty { get; set; }
        //离线调整允许改小不允许改大
        public decimal OrderQty { get; set; }
        public string Uom { get; set; }
        public string ItemSpec { get; set; }
        public decimal Volume { get; set; }
        public decimal NetWgt { get; set; }
    }

    public class CreateMarketingOrderResult
    {
        public bool Type { get; set; }
        public string Message { get; set; }
    }
}
