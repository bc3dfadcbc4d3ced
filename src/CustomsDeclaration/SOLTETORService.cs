using Autofac;
using Quantum.Applications.Conversion;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseWCF;
using Quantum.FrameWorkCore.Const;
using Quantum.FrameWorkCore.Const.EnumType;
using Quantum.FrameWorkCore.DataCaching;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Enums;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.EFEx.OptionScope;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Json;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.Model.Response;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.IO.MQ;
using SCM.Cloud.IO.MQ.Request;
using SCM.Cloud.IO.MQ.Request.WMS;
using SCM.Cloud.IO.MQ.Request.WMS.ShippingOrder;
using SCM.Contract.ConvertValue;
using SCM.Contract.Enum;
using SCM.RoleManage;
using SCM.RoleManage.DTO;
using SCM.TMS7.Model.Models;
using SCM.WebWork.Common.ClassEx;
using SCM.WebWork.Common.Extends;
using SCM.WMS7.DTO.Command.PackInfo;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.ShippingOrder;
using SCM.WMS7.IWCFService;
using SCM.WMS7.IWCFService.Interface;
using SCM.WMS7.IWCFService.Interface.PB;
using SCM.WMS7.IWCFService.Interface.WavePlan;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Extend;
using SCM.WMS7.Repository.Interface;
using SCM.WMS7.Repository.Interface.Inbound;
using SCM.WMS7.Repository.Interface.Outbound;
using SCM.WMS7.Repository.Interface.PB;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Param;
using SCM.WMS7.Service.SpecialOperationService.DBService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private SCM.WMS7.Service.Outbound.OutboundCommonMethod _outboundCommonMethod;
        private SCM.WMS7.Service.Common.Processor.PickProcessor _pickProc;
        private SCM.WMS7.Service.Common.Processor.AllocationProcessor _allocationProc;
        private shipping_order _order;
        private List<shipping_order_detail> _details;
        private shipping_order_detail _detail;
        private string _orderId;
        private string _ownerId;
        private string _skuId;
        private string _lpnId;
        private string _loc;
        private bool _IsSerachLotAttr;
        private bool _isNextLoc;
        private List<int> _canPickStatus;
        private QueryModel _queryModel;
        private List<v_shipping_detail_list> _canPickOrderDetail;
        private List<SCM.WMS7.DTO.Api.PickInfo> _pickInfo;
        private List<sku_rule> _skuRules;
        private sku_rule _skuRule;
        /// <summary>The loaded rule of the current SKU (_skuId) among _skuRules.</summary>
        private sku_rule SkuRule => _skuRules?.FirstOrDefault(n => n.SKU_ID == _skuId);
        private List<vinventory> _vinventoies;
        /// <summary>The inventory rows loaded into _vinventoies (shared, so quantities taken stay taken).</summary>
        private List<vinventory> Vinventoies => _vinventoies;
        private List<shipping_stockup_detail> _stockupDetails;
        private Dictionary<shipping_stockup_detail, decimal> _stockupDetailProcess;

        /// <summary>
        /// 货品货主 (taken from the stock being processed)
        /// </summary>
        private string OwnerId => _ownerId;

        /// <summary>
        /// 当前单据的备货明细
        /// </summary>
        private List<shipping_stockup_detail> StockupDetails => _stockupDetails;

        public SOLTETORService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _outboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            _pickProc = unity.Resolve<SCM.WMS7.Service.Common.Processor.PickProcessor>();
            _allocationProc = unity.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>();
        }

        #region 私有属性

#if CANNOT_COMPILE // read only by the methods left out (Pick/StockupPick/PickByLot/GetInventoiesByLotAttribute, BuildQueryItemByDetail); the order lines it filters (OrderDetail) are written nowhere in the tree
        /// <summary>
        /// 配货单明细
        /// </summary>
        private List<v_shipping_detail_list> CanPickOrderDetail
        {
            get
            {
                // When no cached list is set, the list is rebuilt from OrderDetail on every access
                // and is not stored.
                if (_canPickOrderDetail == null)
                {
                    return OrderDetail.Where(
                    n =>
                    {
                        if (_canPickStatus.Contains(n.ORDER_STATUS_SC))
                        {
                            // A line can still be picked only while ordered quantity exceeds
                            // picked plus shipped, e.g. 10 ordered, 6 picked, 4 shipped leaves
                            // nothing.
                            var rest = n.ORDER_QTY - n.PICKED_QTY - n.SHIPPED_QTY;
                            return rest > 0;
                        }
                        return false;
                    }).ToList();
                }
                else
                {
                    return _canPickOrderDetail;
                }
            }
        }
#endif

        #endregion
        /// <summary>
        /// 添加备货单附加字段
        /// </summary>
        /// <param name="stockupDetails"></param>
        private List<ShippingStockupDetailQueryDTOEx> FullExField(List<shipping_stockup_detail> stockupDetails)
        {
            //获取所有的上架规则
            List<string> skuIds = stockupDetails.Select(n => n.SKU_ID).Distinct().ToList();
            _skuRules = _repo.GetByQuery<sku_rule>(n => n.OWNER_ID == OwnerId && skuIds.Contains(n.SKU_ID));
            List<sku> skus = _repo.GetByQuery<sku>(n => n.OWNER_ID == OwnerId && skuIds.Contains(n.SKU_ID));
            var result = new List<ShippingStockupDetailQueryDTOEx>();
            foreach (var stockupDetail in stockupDetails.GroupBy(n => n.SKU_ID))
            {
                _skuId = stockupDetail.Key;
                // The rule is stored in shared fields before CheckSkuRule, which reads them; the
                // SkuRule property used below depends on this order.
                _skuRule = _skuRules.FirstOrDefault(n => n.SKU_ID == _skuId);
                sku sku = skus.FirstOrDefault(n => n.SKU_ID == _skuId);
                CheckSkuRule();
                foreach (shipping_stockup_detail item in stockupDetail)
                {
                    var convertItem = new ShippingStockupDetailQueryDTOEx();
                    convertItem = WmsAutoMapper.Mapper.Map(item, convertItem);
                    // The SKU is looked up per group without a null check, so every stockup SKU
                    // must exist for the owner.
                    convertItem.SKU_NAME = sku.SKU_NAME;
                    convertItem.PICK_BOTTOMING_QTY = SkuRule.PICK_BOTTOMING_QTY;
                    // Pallet count is the whole number of pick-bottoming units still to pick, e.g.
                    // stockup 25, picked 3, bottoming 10 gives 2 pallets and 2 loose.
                    convertItem.PALLET_QTY = Math.Floor(CommonMethod.GetDecDivide(CommonMethod.GetDecReduce(item.STOCKUP_QTY, item.PICKED_QTY), convertItem.PICK_BOTTOMING_QTY));
                    // A zero bottoming quantity is replaced by 1 for the modulo so it cannot
                    // divide by zero; the remainder is then the fractional part only.
                    convertItem.ZERO_QTY = (item.STOCKUP_QTY - item.PICKED_QTY) % (convertItem.PICK_BOTTOMING_QTY == 0 ? 1 : convertItem.PICK_BOTTOMING_QTY);
                    result.Add(convertItem);
                }
            }
            return result;
        }

        /// <summary>The stock to work on (_vinventoies) must hold rows: FullExField takes the owner from the first one.</summary>
        private void CheckInventoryExist()
        {
            if (_vinventoies == null || _vinventoies.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有库存"), C.R("LOC"), _loc));
            }
        }

        /// <summary>
        /// 添加库存附加字段
        /// </summary>
        /// <param name="inventoies"></param>
        private List<VInventoryQueryDTOEx> FullExField(List<vinventory> inventoies)
        {
            _vinventoies = inventoies;
            CheckInventoryExist();
            ///获取所有的上架规则
            List<string> skuIds = inventoies.Select(n => n.SKU_ID).Distinct().ToList();
            // The owner is taken from the first inventory row, so all rows are assumed to belong
            // to one owner; the existence check above has to run first for this to have a row.
            _ownerId = inventoies.First().SKU_OWNER_ID;
            _skuRules = _repo.GetByQuery<sku_rule>(n => n.OWNER_ID == OwnerId && skuIds.Contains(n.SKU_ID));

            var result = new List<VInventoryQueryDTOEx>();
            foreach (var vinventory in inventoies.GroupBy(n => n.SKU_ID))
            {
                _skuId = vinventory.Key;
                _skuRule = _skuRules.FirstOrDefault(n => n.SKU_ID == _skuId);
                CheckSkuRule();
                foreach (var item in vinventory)
                {
                    var convertItem = new VInventoryQueryDTOEx();
                    convertItem = WmsAutoMapper.Mapper.Map(item, convertItem);
                    convertItem.PICK_BOTTOMING_QTY = SkuRule.PICK_BOTTOMING_QTY;
                    // Same split over available quantity, e.g. available 37 with bottoming 10
                    // gives 3 pallets and 7 loose.
                    convertItem.PALLET_QTY = Math.Floor(CommonMethod.GetDecDivide(item.AVAILABLE_QTY, convertItem.PICK_BOTTOMING_QTY));
                    convertItem.ZERO_QTY = item.AVAILABLE_QTY % (convertItem.PICK_BOTTOMING_QTY == 0 ? 1 : convertItem.PICK_BOTTOMING_QTY);
                    if (_details != null && _details.Count > 0)
                    {
                        // Every inventory row gets the same total outstanding quantity across all
                        // order details, not a per-row share.
                        convertItem.NEED_PICKED_QTY = _details.Sum(n => n.ORDER_QTY - n.PICKED_QTY - n.SHIPPED_QTY);
                    }
                    result.Add(convertItem);
                }
            }
            return result;
        }


        #region 检查更新相关方法



        /// <summary>
        /// 更新波次的状态
        /// </summary>
        private void UpdateWaveStatus()
        {
            // Orders without a wave have no wave status to refresh.
            if (!string.IsNullOrWhiteSpace(_order.WAVE_ID))
            {
                _outboundCommonMethod.AsyncUpdateWaveStatus(_order.WAVE_ID, _whModel);
            }
        }
        #endregion


        #region 通用函数

#if CANNOT_COMPILE // private, called only by the left-out GetInventoiesByLotAttribute (SOLTETORService.3); it reads CanPickOrderDetail, left out above
        /// <summary>
        /// 配货检查
        /// </summary>
        private void BuildQueryItemByDetail()
        {
            _queryModel = new QueryModel();
            foreach (var item in CanPickOrderDetail)
            {

                // Conditions sharing an OrGroup belong to the same detail line, keyed by the line
                // id with no decimals, so each line contributes its own set of lot-attribute
                // matches.
                var orGroup = "LOT_ATTR," + item.LINE_ID.ToString("F0");
                //根据配货明细上的LOT属性
                _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR01", Method = QueryMethod.Equal, Value = item.LOT_ATTR01, OrGroup = orGroup });
                _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR02", Method = QueryMethod.Equal, Value = item.LOT_ATTR02, OrGroup = orGroup });
                _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR03", Method = QueryMethod.Equal, Value = item.LOT_ATTR03, OrGroup = orGroup });
                // LOT_ATTR07 only narrows the match when the detail line has a value; blank means
                // any value.
                if (!string.IsNullOrWhiteSpace(item.LOT_ATTR07))
                {
                    _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR07", Method = QueryMethod.Equal, Value = item.LOT_ATTR07, OrGroup = orGroup });
                }
            }
        }
#endif

        /// <summary>
        /// 检查分配库存List
        /// </summary>
        private void BuildQueryItemByInv()
        {
            _queryModel = new QueryModel();
            int index = 0;
            foreach (var SplitedInv in _vinventoies)
            {
                // The group key uses a running index instead of a line id, so every inventory row
                // gets its own group even when two rows share lot attributes.
                var orGroup = "LOT_ATTR," + index.ToString("F0");
                _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR01", Method = QueryMethod.Equal, Value = SplitedInv.LOT_ATTR01, OrGroup = orGroup });
                _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR02", Method = QueryMethod.Equal, Value = SplitedInv.LOT_ATTR02, OrGroup = orGroup });
                _queryModel.Items.Add(new ConditionItem() { Field = "LOT_ATTR03", Method = QueryMethod.Equal, Value = SplitedInv.LOT_ATTR03, OrGroup = orGroup });
                index++;
            }

        }

        /// <summary>
        /// 检查PickInfo的唯一性
        /// </summary>
        private void CheckPickInfoVaild()
        {
            // 根据PickInfo上的LOT属性，检查PickInfo的唯一性
            foreach (var key in _pickInfo.GroupBy(n => new { LOT_ATTR04 = n.LotAttribute.LOT_ATTR04, LOT_ATTR01 = n.LotAttribute.LOT_ATTR01, LOT_ATTR02 = n.LotAttribute.LOT_ATTR02, LOT_ATTR03 = n.LotAttribute.LOT_ATTR03 })
                    .ToDictionary(n => n.Key, n => n.Count())
                       )
            {
                var lotAttribute = key.Key;
                if (key.Value > 1)
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000242"), _orderId, _lpnId, _loc, _skuId, lotAttribute.LOT_ATTR04, lotAttribute.LOT_ATTR01, lotAttribute.LOT_ATTR02, lotAttribute.LOT_ATTR03));
                }
            }
        }

        /// <summary>
        /// 构造stockupDetailProcess
        /// </summary>
        private void BuildStockupDetailProcess()
        {
            _stockupDetailProcess = new Dictionary<shipping_stockup_detail, decimal>();
            // 先获取PickInfo上面不同Lot的数量
            foreach (var orderItem in _pickInfo.GroupBy(n => new { LOT_ATTR01 = n.LotAttribute.LOT_ATTR01, LOT_ATTR02 = n.LotAttribute.LOT_ATTR02, LOT_ATTR03 = n.LotAttribute.LOT_ATTR03 }))
            {
                var lotAttribute = new { orderItem.Key.LOT_ATTR01, orderItem.Key.LOT_ATTR02, orderItem.Key.LOT_ATTR03 };
                //获取备货单的相关数据
                _IsSerachLotAttr = false;
                if (StockupDetails == null || StockupDetails.Count == 0)
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000243"), _loc, _skuId));
                }
                _IsSerachLotAttr = true;
                var canStockupDetail = StockupDetails.Where(n => n.LOT_ATTR01 == lotAttribute.LOT_ATTR01 && n.LOT_ATTR02 == lotAttribute.LOT_ATTR02 && n.LOT_ATTR03 == lotAttribute.LOT_ATTR03).ToList();
                if (canStockupDetail == null || canStockupDetail.Count == 0)
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000244"), _lpnId));
                }
                // Compares remaining stockup (stockup minus already picked) with the total picked
                // for this lot, e.g. stockup 10, picked 4, pick 7 throws because 6 < 7.
                decimal sumStockQty = (decimal)canStockupDetail.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
                decimal sumPickCount = orderItem.Sum(n => n.PICK_QTY);
                if (sumStockQty < sumPickCount)
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000245"), _orderId, _lpnId, _loc, _skuId, lotAttribute.LOT_ATTR01, lotAttribute.LOT_ATTR02, lotAttribute.LOT_ATTR03));
                }
                //从一个备货单的明细中摊派到配货明细中，只要摊派到一个配货单行项目上就可以  这样带来的问题是每个配货单行项目都得到了相同数量的摊派。由其他方法解决
                var stockupItem = canStockupDetail.First();
                if (_stockupDetailProcess.ContainsKey(stockupItem))
                {
                    //表示备货单的行项目已存在
                    _stockupDetailProcess[stockupItem] += sumPickCount;
                }
                else
                {
                    _stockupDetailProcess.Add(stockupItem, sumPickCount);
                }
            }

        }

#if CANNOT_COMPILE // private, called only by the left-out StockupPick (SOLTETORService.4); the order lines it reads (OrderDetail) are written nowhere in the tree
        /// <summary>
        /// 将多个备货单明细根据指定的Lot属性（此处无Lot属性）分配到配货明细上
        /// </summary>
        /// <returns></returns>
        private List<ShippingPickDetailQueryDTO> BuildPickByStockup()
        {
            List<ShippingPickDetailQueryDTO> result = new List<ShippingPickDetailQueryDTO>();
            foreach (var skuitem in _stockupDetailProcess.Keys.GroupBy(g => g.SKU_ID))
            {
                foreach (var orderitem in skuitem.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                {
                    //获取确切的配货单行项目
                    _detail = OrderDetail.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderitem.Key.SHIPPING_ORDER_ID && f.LINE_ID == orderitem.Key.ORDER_LINE_ID);
                    var pickList = GeneratePickDetailBySku(orderitem.ToList());
                    if (pickList.Any())
                    {
                        result.AddRange(pickList);
                    }
                }
            }
            return result;
        }
#endif

        /// <summary>
        /// 生成配货明细，将Stockup明细分配到配货明细上，配到的量可能超过配货明细所需的数量
        /// </summary>
        /// <param name="stockupList"></param>
        /// <returns></returns>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetailBySku(List<shipping_stockup_detail> stockupList)
        {
            List<ShippingPickDetailQueryDTO> result = new List<ShippingPickDetailQueryDTO>();
            foreach (var stockup in stockupList)
            {
                //分配储位
                var param = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<shipping_stockup_detail, vinventory>(param, stockup, "");
                var found = Vinventoies.AsQueryable().Where(param.QueryModel, "").ToList();
                // Every key passed in comes from _stockupDetailProcess, so this lookup cannot
                // miss; the value is the summed pick quantity, which may exceed what the order
                // line still needs.
                decimal sumQty = _stockupDetailProcess[stockup];
                //循环进行分配摊派
                foreach (var item in found)
                {
                    decimal allocateQty = 0;
                    // Rows with no available quantity are skipped without producing a pick line.
                    if (!(item.AVAILABLE_QTY <= 0))
                    {
                        if (item.AVAILABLE_QTY > sumQty)
                        {
                            allocateQty = sumQty;
                            // Decrementing the shared inventory row means a later stockup line in
                            // the same call sees only what is left, so the same stock is never
                            // allocated twice.
                            item.AVAILABLE_QTY -= sumQty;
                            sumQty = 0;
                        }
                        else
                        {
                            allocateQty = item.AVAILABLE_QTY.Value;
                            sumQty = sumQty - item.AVAILABLE_QTY.Value;
                            item.AVAILABLE_QTY = 0;
                        }
                        result.Add(new ShippingPickDetailQueryDTO()
                        {
                            WH_ID = _detail.WH_ID,
                            SHIPPING_ORDER_ID = _detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = _detail.LINE_ID,
                            ORDER_STATUS_SC = OrderStatus.New.ToString(),
                            OWNER_ID = _detail.OWNER_ID,
                            SKU_ID = _detail.SKU_ID,
                            SKU_NAME = _detail.SKU_NAME,
                            PACK_ID = _detail.PACK_ID,
                            PACK_QTY = _detail.PACK_QTY ?? 0,
                            UOM_ID = _detail.UOM_ID,
                            EA_UOM_ID = _detail.EA_UOM_ID,
                            ALLOCATED_QTY = allocateQty,
                            LOC = item.LOC,
                            LOT = item.LOT,
                            KEY_LOT = item.KEY_LOT,
                            LPN_ID = item.LPN_ID,
                            CASE_ID = item.CASE_ID,
                            TO_LPN_ID = stockup.TO_LPN_ID,
                        });
                        //表示备货明细都已经分配完毕
                        if (sumQty == 0)
                        {
                            // Stops once the stockup quantity is fully covered; if inventory runs
                            // out first, the loop just ends and the remainder stays unallocated
                            // without an error.
                            break;
                        }
                    }
                }
            }
            return result;
        }
        #endregion





    }
}
