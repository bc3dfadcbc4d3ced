/*
 * Reserves stock for one shipping order line (Detail) and turns those reservations into pick
 * lines. CreateDetails runs the line's allocation-rule queries one by one, groups the rows by the
 * stock-up rule's tracking fields and subtracts what earlier stock-up rows already hold. It then
 * builds and inserts shipping_stockup_detail rows, and the Exceute overloads record picking
 * against them. The GeneratePickDetail and GeneratePickDetailBySku methods map stock-up rows onto
 * concrete lot, location, LPN and case stock, greedily in list order. SkuAllocatedInvs is a
 * per-SKU ledger of quantities already placed on pick lines, which FilterAllocatedInvs subtracts
 * on the next call. Setters such as SetOptions, SetAutoStockup and SetStockup must run before
 * Exceute, and Reset clears only the per-line caches.
 */
using Autofac;
using AutoMapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Core.Definition;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Runtime;
using Quantum.FrameWorkCore.Utils.LinqEx.Extensions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Services;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Common.Helpers;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Framework.OutboundPlatform;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo;
using SCM.WMS7.Service.Interfaces;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.PutAway;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.ShippingOrderStockup.TypeStrategy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Common;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 备货
    /// </summary>
    public partial class StockupProcessor : OutboundProcessor
    {
        #region 变量

        /// <summary>
        /// 备货信息
        /// </summary>
        List<ShippingWaveStockupDTO> _stockups;

        /// <summary>
        /// 要处理的备货行
        /// </summary>
        List<shipping_stockup_detail> _stockupList;

        /// <summary>
        /// 处理的备货行
        /// </summary>
        List<shipping_stockup_detail> _stockups2;

        /// <summary>
        /// 该订单的库存行
        /// </summary>
        List<vinventory> _inventory;

        /// <summary>
        /// Set through SetGenerateDetail. When present, the parameterless Exceute builds the line's
        /// stock-up rows with this function instead of CreateDetails. It throws when the rows it
        /// returns leave _stockups2 empty.
        /// </summary>
        Func<shipping_order_detail, List<shipping_stockup_detail>> generateDetailFunc;

        /// <summary>
        /// 备货选项
        /// </summary>
        private StockupOptions _stockupOptions;

        /// <summary>
        /// The work context (_context).
        /// </summary>
        private IWmsWorkContext unity => _context;

        /// <summary>
        /// The repository (_wmsRepository).
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.WMSCrudRepository _stockupMasterRepository => _wmsRepository;

        /// <summary>
        /// 已备货过的货品信息
        /// </summary>
        List<shipping_stockup_detail> _skuStockupeds;

        /// <summary>
        /// 已备货过的订单信息
        /// </summary>
        List<shipping_stockup_detail> _stockupeds;

        /// <summary>
        /// 已备货过的订单信息: the order's stock-up details (from the related data when set).
        /// </summary>
        List<shipping_stockup_detail> Stockupeds => _stockupeds ?? (_stockupeds = _relatedData != null
            ? _relatedData.GetStockupDetails()
            : _wmsRepository.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID));

        /// <summary>
        /// 已备货过的货品信息: those set with SetStockuped, else the order's stock-up details of the
        /// line's SKU.
        /// </summary>
        List<shipping_stockup_detail> SkuStockupeds => _skuStockupeds ?? (_skuStockupeds =
            _wmsRepository.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID && q.SKU_ID == Detail.SKU_ID));

        /// <summary>
        /// 已备货的库存
        /// </summary>
        Dictionary<InvKey, decimal> _stockupUsedInvQtys;

        /// <summary>
        /// 货品分配规则明细
        /// </summary>
        List<rotation_rule_detail> rotationRuleDetails;

        /// <summary>
        /// 是否允许自动备货
        /// </summary>
        bool isAllowAutoStockup;

        /// <summary>
        /// 货品分配库存
        /// </summary>
        Dictionary<string, Dictionary<string, decimal>> _skuAllocatedInvs;

        /// <summary>
        /// 该订单的已使用的库存
        /// </summary>
        Dictionary<string, decimal> allInvUsed;

        /// <summary>
        /// 当前需要备货法数量
        /// </summary>
        decimal _nowStockupQty;

        /// <summary>
        /// 当前事务处理的备货
        /// </summary>
        List<shipping_stockup_detail> _currentTheadProcessStockupeds;

        /// <summary>
        /// 备货规则
        /// </summary>
        stockup_rule rule;

        /// <summary>
        /// 备货规则明细
        /// </summary>
        List<stockup_rule_detail> stockupRuleDetails;

        /// <summary>
        /// 获取分配数据
        /// </summary>
        v_shipping_detail_list vshippdetail;

        /// <summary>
        /// 是否支持波次备货明细
        /// </summary>
        bool isSupportWaveStockupDetail;

        /// <summary>
        /// 库存分配接口
        /// </summary>
        IAssignInv assignInv;
        /// <summary>
        /// When set (SetInvAssign sets it together with the private field), the DTO overload of
        /// GeneratePickDetail matches pick lines against the rows of GetVinventories. Otherwise it
        /// queries the database for each stock-up row.
        /// </summary>
        public IAssignInv AssignInv
        {
            get;
            set;
        }
        /// <summary>
        /// 按波次生成拣货单
        /// </summary>
        List<SyncResult> generatePickDetailBySkuResult;
        #endregion

        #region 构造函数
        /// <summary>
        /// 备货
        /// </summary>
        /// <param name="unity">工作上下文</param>
        public StockupProcessor(IWmsWorkContext unity) : base(unity)
        {

        }
        #endregion

        #region 属性

        /// <summary>
        /// 描述
        /// </summary>
        protected override string Description
        {
            // Localized text looked up by resource key, used as the processor's description.
            get { return Quantum.FrameWorkCore.WebUI.C.R("Processor_000114"); }
        }

        /// <summary>
        /// 单据状态
        /// </summary>
        protected override int Step
        {
            // Wave status this processor reports to the base processor.
            get { return WaveStatus.Stockup; }
        }

        /// <summary>
        /// 备货结果
        /// </summary>
        public List<shipping_stockup_detail> Stockups2
        {
            // Rows created for, or handed to, the current order line. UpdateDetail, Cancel and
            // UpdateOrderInfo all sum or delete exactly this list.
            get { return _stockups2; }
        }

        /// <summary>
        /// Rows from the current transaction. ReduceInvByOtherStockups treats them as occupying
        /// stock only when the SKU's stored stock-up rows are empty.
        /// </summary>
        public void SetCurrentTheadProcessStockupeds(List<shipping_stockup_detail> currentTheadProcessStockupeds)
        {
            _currentTheadProcessStockupeds = currentTheadProcessStockupeds;
        }
        /// <summary>
        /// 设置支持波次备货明细
        /// </summary>
        /// <param name="isSupportWaveStockupDetail">是否支持设置波次备货明细</param>
        public void SetSupportWaveStockupDetail(bool isSupportWaveStockupDetail)
        {
            // When true, CreateDetails(list) sends rows that have a WAVE_ID and a LINE_ID of 0 to
            // wave_stockup_detail instead of shipping_stockup_detail.
            this.isSupportWaveStockupDetail = isSupportWaveStockupDetail;
        }

        /// <summary>
        /// 备货信息
        /// </summary>
        public List<shipping_stockup_detail> Stockups
        {
            // Rows that the decimal overload of Exceute recorded picking against.
            get { return _stockupList; }
        }

        /// <summary>
        /// 其它备货信息
        /// </summary>
        List<shipping_stockup_detail> OtherStockupeds
        {
            get
            {
                // Returns the cached SkuStockupeds list itself, not a new list. Anything added
                // through this property changes that cache.
                return SkuStockupeds;
            }
        }

        /// <summary>
        /// 库存已使用
        /// </summary>
        public Dictionary<string, decimal> InvUsed
        {
            get
            {
                if (AssignInv == null)
                {
                    new Dictionary<string, decimal>();
                }
                // Created lazily and returned as the same instance until Reset sets it back to
                // null.
                if (allInvUsed == null)
                {
                    allInvUsed = new Dictionary<string, decimal>();
                }
                return allInvUsed;
            }
        }
        public Dictionary<string, Dictionary<string, decimal>> SkuAllocatedInvs
        {
            get
            {
                // The outer key is a SKU ID. The inner key is the unique key of LOT, LOC, LPN_ID
                // and CASE_ID, and the value is the quantity already put on pick lines. A caller
                // can assign its own dictionary so that quantities recorded by other processors
                // are subtracted as well.
                if (_skuAllocatedInvs == null)
                {
                    _skuAllocatedInvs = new Dictionary<string, Dictionary<string, decimal>>();
                }
                return _skuAllocatedInvs;
            }
            set
            {
                _skuAllocatedInvs = value;
            }
        }

        #endregion

        #region 内部属性

        /// <summary>
        /// 库存已使用数量
        /// </summary>
        Dictionary<InvKey, decimal> StockupUsedInvQtys
        {
            get
            {
                // Handed to the stock-up calculator in CreateDetails. SetUsedInvQtys replaces it,
                // and Reset drops it so the next line starts empty.
                if (_stockupUsedInvQtys == null)
                {
                    _stockupUsedInvQtys = new Dictionary<InvKey, decimal>();
                }
                return _stockupUsedInvQtys;

            }
        }

        #endregion   

        #region 方法
        /// <summary>
        /// 生成备货信息
        /// </summary>
        /// <param name="stockups">备货信息</param>
        public void SetStockup(List<ShippingWaveStockupDTO> stockups)
        {
            // When set, the decimal overload of Exceute adds the received picked quantities to the
            // stored rows with the same LINE_ID. It does this instead of spreading a single
            // quantity over open rows.
            _stockups = stockups;
        }

        /// <summary>
        /// 设置其它备货信息
        /// </summary>
        /// <param name="skuStockupeds">其它备货信息</param>
        public void SetStockuped(List<shipping_stockup_detail> skuStockupeds)
        {
            // Replaces the lazily queried SkuStockupeds cache. The rows given here become the
            // "other" stock-up rows that reduce available stock.
            _skuStockupeds = skuStockupeds;
        }

        /// <summary>
        /// 设置库存使用
        /// </summary>
        /// <param name="usedInvQtys">库存已使用数量</param>
        public void SetUsedInvQtys(Dictionary<InvKey, decimal> usedInvQtys)
        {
            // Shares a used-quantity map with the calculator, for example across several
            // processors in one batch.
            _stockupUsedInvQtys = usedInvQtys;
        }

        /// <summary>
        /// 备货执行
        /// </summary>
        /// <param name="pickQty">订单拣货数量</param>
        public void Exceute(decimal pickQty)
        {
            //检查订单是否存在
            CheckExist();

            // The rows come from one of two sources. Received DTOs add their PICKED_QTY per
            // LINE_ID and are then checked against STOCKUP_QTY. Otherwise pickQty is spread over
            // the line's New and PartStockup rows. In both cases the rows returned are entity rows
            // whose PICKED_QTY has already been raised.
            List<shipping_stockup_detail> stockups = null;

            //是否接收备货数据
            if (_stockups != null)
            {
                //生成备货行
                stockups = GenerateStockups(_stockups);

                //校验备货量
                CheckQty(stockups);
            }
            else
            {
                //生成备货行
                stockups = GenerateStockups(pickQty);
            }
            // Kept for the Stockups property, even when the list is empty.
            _stockupList = stockups;


            //是否需要执行
            if (stockups.Count > 0)
            {
                //是否多线程执行
                if ((!_ismulexecSql || !_ismulexecDetailSql) && stockups.Count > 0)
                {
                    // Saving through the repository happens here only when one of the multi-exec
                    // flags is off. Otherwise GenerateStockups(decimal) has already written each
                    // row with a guarded SQL update and reloaded it.
                    var user = Utility.GetLoginUser();

                    foreach (var stockup in stockups)
                    {
                        //是否完全自动更新用户信息及创建编辑默认时间
                        if (IsAutoFullUpdateInfo())
                        {
                            stockup.PICKED_BY = user.UserID;
                            stockup.PICKED_DATE = DateTime.Now;
                        }
                        // The status must be recomputed from the new PICKED_QTY before
                        // AutoFillModelData and Update, or the saved row keeps its old status.
                        UpdateStockupStatus(stockup);
                        CommonMethod.AutoFillModelData(stockup, unity, IsAutoFullUpdateInfo(), true, null);
                        _stockupMasterRepository.Update(stockup);
                    }

                    //是否自动提交事务
                    if (_isAutoCommit)
                    {
                        // Without auto-commit the changes stay in the caller's unit of work until
                        // the caller commits.
                        _unitOfWork.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// 获取备货单最大行无
        /// </summary>
        /// <returns></returns>
        private decimal GetMaxLinId()
        {
            // Highest LINE_ID over all stock-up rows of the whole order, not only this order line,
            // or 0 when there are none.
            if (Stockupeds.Count() <= 0)
                return 0;
            return Stockupeds.Max(n => n.LINE_ID);
        }

        /// <summary>
        /// 根据订单信息生成明细
        /// </summary>
        public bool CreateDetails()
        {
            //获取备货规则明细
            List<stockup_rule_detail> ruleDetails = GetStockupRuleDetail();

            // GetStockupRuleDetail throws when no rule ID can be found. An empty list means a rule
            // ID was found but no rule is cached for it, and this is rejected here as well.
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_001244"));
            }
            //已备货数量
            decimal stockupQty = GetCanStockupQty();

            // Nothing is left to reserve. With IsSkipNotStockuped the method returns false, and
            // the parameterless Exceute then returns without saving anything.
            if (stockupQty <= 0)
            {
                if (_stockupOptions != null && _stockupOptions.IsSkipNotStockuped)
                {
                    return false;
                }
                throw new BusinessException("已备货完成");
            }

            //备货信息维度
            string[] stockupTrackFields = GetTrackFields(ruleDetails);

            //保存总备货量
            decimal allStockupQty = stockupQty;

            //根据订单获取相应的库存
            List<Lazy<List<vinventory>>> invs2 = GetInvs();

            //已备货的数据
            List<shipping_stockup_detail> stockup2 = new List<shipping_stockup_detail>();

            //计算库存备货信息
            var calculator = CalculatorStockupInfoBuilder.Create(unity, OrderPartner?.CUSTOMER_ID, StockupUsedInvQtys, _stockupOptions);

            //备货明细行起始行
            decimal detailLineId = GetMaxLinId();
            if (detailLineId == 0)
            {
                detailLineId = Detail.LINE_ID * 10000 + 1;
            }
            else
            {
                detailLineId++;
            }

            //备货分配方式
            IStockupTypeProcess stockupStragety = StockupTypeFactory.CreateInstance(_stockupOptions.StockupType);
            // The stock-up type orders the inventory by the rotation rule of the line's SKU rule, as the stock-up pick
            // (GeneratePickDetail) reads it.
            var skuRule = unity.Resolve<ISkuService>().GetValidRule(Detail.SKU_OWNER_ID, Detail.SKU_ID);
            rotationRuleDetails = string.IsNullOrEmpty(skuRule?.ROTATION_RULE_ID) ? null : CacheMethod.GetRotationRuleDetailList(skuRule.ROTATION_RULE_ID, unity);

            //循环查询相应的库存
            foreach (var invf in invs2)
            {
                // Reading Value runs that allocation-rule line's query at this point. A rule line
                // is never queried once an earlier one has covered the whole quantity, because of
                // the break at the end of the loop.
                List<vinventory> invs = invf.Value;
                // The rows read are kept so that ClearInventoryCache reloads them for the next line.
                (_inventory ??= new List<vinventory>()).AddRange(invs);
                LogEx.LogInfo(string.Format("获取库存信息数量：{0}", invs.Count));
                if (invs.Count == 0)
                {
                    // A rule line with no stock adds nothing, so the next rule line is tried.
                    continue;
                }

                //根据分配方式过滤库存
                invs = stockupStragety.Process(invs, rotationRuleDetails, stockupTrackFields);
                // The strategy may filter out every row, which also moves on to the next rule
                // line.
                if (invs.Count == 0)
                {
                    continue;
                }
                //根据备货维度过滤对相应的数据
                var stockupSumdata = GenerateInvSumData(invs, stockupTrackFields);

                //如果备货过，则减去备货数量
                ReduceInvByOtherStockups(stockupSumdata, stockupTrackFields);

                //初始化库存计算器
                calculator.Init(stockupSumdata);

                //循环计算备货量
                while (stockupQty > 0)
                {
                    //获取库存
                    var invQtyInfo = calculator.Calculator(stockupQty);
                    // A null result means this rule line's groups cannot supply more, and any
                    // remaining quantity passes to the next rule line.
                    if (invQtyInfo == null)
                    {
                        break;
                    }

                    // Order, SKU and pack fields come from Detail. The location, lot and tracking
                    // values are copied from the chosen stock row further down.
                    shipping_stockup_detail stockup = new shipping_stockup_detail();
                    stockup.OWNER_ID = Detail.OWNER_ID;
                    stockup.SKU_OWNER_ID = Detail.SKU_OWNER_ID;
                    stockup.SKU_ID = Detail.SKU_ID;
                    stockup.SKU_NAME = Detail.SKU_NAME;
                    stockup.WH_ID = Detail.WH_ID;
                    stockup.SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID;
                    stockup.ORDER_LINE_ID = Detail.LINE_ID;
                    stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                    stockup.PACK_ID = Detail.PACK_ID;
                    stockup.UOM_ID = Detail.UOM_ID;
                    stockup.EA_UOM_ID = Detail.EA_UOM_ID;
                    stockup.PACK_QTY = Detail.PACK_QTY;
                    stockup.STOCKUP_QTY = invQtyInfo.StockupQty;
                    stockup.WAVE_ID = Order.WAVE_ID;
                    stockup.CUSTOMER_ID = OrderPartner?.CUSTOMER_ID;
                    stockup.IS_CREATE_DEVICE_TASK = rule?.IS_GENERATE_DEVICE_TASK;
                    //如果该维度库存不够分配，则直接跳过，不然会产生数量为0的备货明细行
                    if (stockup.STOCKUP_QTY <= 0)
                    {
                        // A row with no quantity is dropped before a LINE_ID is taken. The loop
                        // then asks the calculator again with the same remaining quantity.
                        continue;
                    }

                    stockup.PICKED_QTY = 0;
                    // Numbers are taken only for kept rows, so the new rows of one call are
                    // consecutive.
                    stockup.LINE_ID = detailLineId++;

                    //库存属性自动赋值
                    SCM.WMS7.DTO.AutoMapper.Extend(stockup, invQtyInfo.Vinventory, "", false, null, stockupTrackFields);

                    //计算剩余量
                    stockupQty = CommonMethod.GetDecReduce(
                        new[] { stockupQty, stockup.STOCKUP_QTY }
                        );
                    // Clamped so that an over-supply from the calculator cannot push the remainder
                    // below zero. That would break the comparisons that follow the loop.
                    if (stockupQty < 0)
                    {
                        stockupQty = 0;
                    }


                    // Fills the model's audit fields through the base processor before the row is
                    // collected.
                    this.AutoFillModelData(stockup);

                    stockup2.Add(stockup);
                }
                //循环备货结束一定要判断是否有剩余库存，直接结束
                if (stockupQty == 0)
                {
                    // Stops querying further rule lines as soon as the whole quantity is covered.
                    break;
                }
            }

            //备货量没有任何变化时，代表库存没有了
            if (stockupQty == allStockupQty)
            {
                // An unchanged quantity means no stock was found at all. The method returns false
                // only when skipping is allowed and full coverage is not required; otherwise it
                // throws.
                if (_stockupOptions != null && _stockupOptions.IsSkipNotStockuped && !_stockupOptions.IsAllStockuped)
                {
                    return false;
                }
                throw new BusinessException("没有满足条件的库存");
            }
            // A partial reservation is an error only with IsAllStockuped. For example, with 10
            // needed and 6 found it throws; without that option the 6 are saved and 4 stay open.
            if (stockupQty != 0 && _stockupOptions != null && _stockupOptions.IsAllStockuped)
            {
                throw new BusinessException("库存不足,不能全部备货", "STOCK000002");
            }

            // The new rows join the SKU cache, so a later CreateDetails on this processor for the
            // same SKU sees them as occupied stock.
            SkuStockupeds.AddRange(stockup2);

            // Inserts the rows and stores them in _stockups2, where UpdateDetail reads them.
            CreateDetails(stockup2);
            return true;

        }

        /// <summary>
        /// 根据其它备货单，减少库存
        /// </summary>
        /// <param name="stockupSumdata">备货规则产生的库存</param>
        /// <param name="stockupTrackFields">备货维度</param>
        private void ReduceInvByOtherStockups(Dictionary<string, Dictionary<vinventory, decimal>> stockupSumdata, string[] stockupTrackFields)
        {
            // otherStockups and OtherStockupeds are the same cached list. The rows added from the
            // current transaction therefore stay in SkuStockupeds after this call.
            var otherStockups = OtherStockupeds;
            if (!OtherStockupeds.Any() && _currentTheadProcessStockupeds != null)
            {
                otherStockups.AddRange(_currentTheadProcessStockupeds);
            }
            // Only rows of the current line's SKU can occupy stock in these groups.
            var otherStockupskus = otherStockups.Where(n => n.SKU_ID == Detail.SKU_ID);
            //其它备货信息
            foreach (var otherstockup in otherStockupskus)
            {

                // The key is built from the row's tracking fields, in the same way as the group
                // keys of GenerateInvSumData.
                string key = CommonMethod.GenerateUniqueKey(otherstockup, stockupTrackFields);
                // A group matches when its key contains this key as a substring rather than when
                // the two are equal. When several group keys contain it, the full outstanding
                // quantity is taken from each of them.
                foreach (var item in stockupSumdata)
                {
                    //包含
                    if (item.Key.Contains(key))
                    {
                        //减去占用量
                        decimal stockupQty = CommonMethod.GetDecReduce(new[] { otherstockup.STOCKUP_QTY, otherstockup.PICKED_QTY });
                        // The outstanding quantity (STOCKUP_QTY minus PICKED_QTY) is taken from
                        // the group's rows in dictionary order. For example, rows of 5 and 8 with
                        // 7 outstanding become 0, which is removed, and 6.
                        var stockupInvs = stockupSumdata[item.Key];
                        var remvoeKeys = new List<vinventory>();
                        foreach (var invKey in stockupInvs.Keys.ToList())
                        {
                            decimal stockinvQty = stockupInvs[invKey];
                            if (stockinvQty > stockupQty)
                            {
                                stockupInvs[invKey] -= stockupQty;
                                stockupQty = 0;
                            }
                            else
                            {
                                stockupInvs[invKey] = 0;
                                remvoeKeys.Add(invKey);//减完了就是0
                                stockupQty -= stockinvQty;
                            }
                            // Once the occupied quantity is used up, the remaining rows of the
                            // group keep their full amounts.
                            if (stockupQty == 0)
                            {
                                break;
                            }
                        }
                        //删除为0的数据
                        foreach (var removeKey in remvoeKeys)
                        {
                            // Rows brought to zero are removed so the calculator never offers
                            // them.
                            stockupInvs.Remove(removeKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 生成维度汇总信息
        /// </summary>
        /// <param name="invs">库存</param>
        /// <param name="stockupTrackFields">备货维度</param>
        /// <returns></returns>
        private Dictionary<string, Dictionary<vinventory, decimal>> GenerateInvSumData(List<vinventory> invs, string[] stockupTrackFields)
        {
            // Each group key maps its stock rows to their AVAILABLE_QTY. A null AVAILABLE_QTY
            // makes Value throw, and adding a row equal to one already in the group makes
            // Dictionary.Add throw.
            Dictionary<string, Dictionary<vinventory, decimal>> stockupSumData = new Dictionary<string, Dictionary<vinventory, decimal>>();
            foreach (vinventory inv in invs)
            {
                var key = CommonMethod.GenerateUniqueKey(inv, stockupTrackFields);
                if (!stockupSumData.ContainsKey(key))
                {
                    stockupSumData.Add(key, new Dictionary<vinventory, decimal>() { { inv, inv.AVAILABLE_QTY.Value } });
                }
                else
                {
                    stockupSumData[key].Add(inv, inv.AVAILABLE_QTY.Value);
                }
            }

            return stockupSumData;
        }

        /// <summary>
        /// 创建备货明细
        /// </summary>
        /// <param name="stockupList">备货行信息</param>
        public void CreateDetails(List<shipping_stockup_detail> stockupList)
        {
            //备货数据传入
            var stockupListToInserts = stockupList;

            //是否支持波次备货明细
            if (isSupportWaveStockupDetail)
            {
                //将订单备货数据和波次备货数据拆分成两部分
                var groupStockups = stockupList.GroupBy(n => !string.IsNullOrEmpty(n.WAVE_ID) && n.LINE_ID == 0).ToList();
                //重新处理传入备货数据的物理值
                stockupListToInserts = new List<shipping_stockup_detail>();

                //处理订单备货数据和波次备货数据
                foreach (var groupStockup in groupStockups)
                {
                    //处理波次备货数据
                    if (groupStockup.Key)
                    {
                        // GroupBy yields at most two groups. Wave rows go only to
                        // wave_stockup_detail, and if every row is a wave row the list inserted
                        // below stays empty.
                        CreateWaveDetails(groupStockup.ToList());
                    }
                    else
                    {
                        //处理订单备货数据
                        stockupListToInserts = groupStockup.ToList();

                    }
                }
            }

            //批量插入备货
            _unitOfWorkWrap.Insert(stockupListToInserts);

            // The full input, wave rows included, becomes _stockups2, so UpdateDetail counts wave
            // rows in the line's stock-up quantity too.
            SetStockupDetails(stockupList);
        }

        /// <summary>
        /// 创建波次备货明细
        /// </summary>
        /// <param name="stockups">波次备货明细</param>
        private void CreateWaveDetails(List<shipping_stockup_detail> stockups)
        {
            //没有数据直接返回
            if (stockups.Count == 0)
            {
                // With no wave rows there is nothing to map or insert.
                return;
            }

            //映射明细数据
            List<wave_stockup_detail> createShippingOrderStockups = AutoMapperTool.Map<List<shipping_stockup_detail>, List<wave_stockup_detail>>(stockups);

            // Every mapped wave row gets a new GUID as its key before the bulk insert.
            foreach (var createShippingOrderStockup in createShippingOrderStockups)
            {
                //生成唯一键
                createShippingOrderStockup.GUID = CommonMethod.GenerateGUID();
            }

            //批量插入备货
            _unitOfWorkWrap.Insert(createShippingOrderStockups);
        }

        /// <summary>
        /// 设置备货详情
        /// </summary>
        /// <param name="stockupList"></param>
        public void SetStockupDetails(List<shipping_stockup_detail> stockupList)
        {
            // Rows set here before Exceute stop automatic generation. They are inserted only when
            // the processor options ask for IsCreateStockupDetail.
            _stockups2 = stockupList;
        }

        /// <summary>
        /// 设置允许自动生产明细
        /// </summary>
        public void SetAutoStockup()
        {
            // Without this call, the parameterless Exceute throws when it would have to build the
            // stock-up rows itself.
            isAllowAutoStockup = true;
        }

        /// <summary>
        /// 备货处理
        /// </summary>
        public override void Exceute()
        {
            //防止向后备货
            IsForward = false;

            //检查订单是否存在
            CheckExist();

            //检查单据任务状态
            CheckShippingOrderStatus(IsForward);

            //校验警告状态
            CheckWarningStatus();

            //前置处理
            InterceptOrder();

            //先生成备货
            if (generateDetailFunc == null)
            {
                //有传入明细的情况就不会再自动生成了
                if (_stockups2 == null || _stockups2.Count == 0)
                {
                    // No generator function and no preset rows: automatic generation must be
                    // allowed, otherwise the line cannot be stocked up.
                    if (isAllowAutoStockup)
                    {
                        if (!CreateDetails())
                        {
                            // CreateDetails returns false only under the skip options. Returning
                            // here leaves the detail, the order and the transaction untouched.
                            return;
                        }
                    }
                    else
                    {
                        throw new BusinessException(C.R("Processor_000115"));
                    }
                }
            }

            if (generateDetailFunc != null)
            {
                // CreateDetails(list) stores the returned rows in _stockups2, which is why the
                // emptiness check reads that field rather than the function's result.
                CreateDetails(generateDetailFunc.Invoke(Detail));
                if (_stockups2 == null || _stockups2.Count == 0)
                {
                    throw new BusinessException(C.R("备货数据为空"));
                }
            }
            else if (_stockups2 != null && _stockups2.Any() && _options != null && _options.IsCreateStockupDetail)
            {
                // Preset rows are inserted here only under IsCreateStockupDetail. Otherwise they
                // are taken as they are and only counted by UpdateDetail.
                CreateDetails(_stockups2);
            }

            //更新明细状态
            UpdateDetail();

            //是否更新订单信息和单据状态
            if (_isUpdateOrder || _isAutoCommit)
            {
                // The first commit saves the rows and the detail. UpdateOrder(true) then
                // recomputes the header, and its changes need a second commit.
                _unitOfWork.Commit();
            }
            //是否更新订单信息和单据状态
            if (_isUpdateOrder)
            {
                UpdateOrder(true);
                _unitOfWork.Commit();
            }

        }
        /// <summary>
        /// 校验警告状态
        /// </summary>
        private void CheckWarningStatus()
        {
            // The warning check runs only when ProhibitWarningStatus is on, and manual stock-ups
            // are exempt from it.
            if (_options == null || _options.ProhibitWarningStatus == false)
            {
                return;
            }
            //手工备货不做校验
            if (_stockupOptions != null && _stockupOptions.IsManual)
            {
                return;
            }
            // Only the AllBy warning level blocks stock-up. Every other warning status passes.
            if (Detail.WARNING_STATUS == EnumExtensions.Ordinal(WarningStatus.AllBy))
            {
                throw new BusinessException("库存警告,不允许备货");
            }
        }

        /// <summary>
        /// 更新订单详情
        /// </summary>
        public void UpdateDetail()
        {
            // With no rows the detail keeps its quantity and status.
            if (_stockups2 == null || _stockups2.Any() == false)
            {
                return;
            }
            //需要备货总量
            var stockupQty = _stockups2.Sum(n => n.STOCKUP_QTY);
            // Stock-up adds and Cancel (IsForward true) subtracts. For example, 4 already reserved
            // plus new rows of 6 gives 10, which is Stockup for an ORDER_QTY of 10 and PartStockup
            // for 12.
            if (IsForward == false)
            {
                Detail.STOCKUP_QTY = Detail.STOCKUP_QTY.GetValueOrDefault() + stockupQty;
            }
            else
            {

                Detail.STOCKUP_QTY = CommonMethod.GetDecReduce(
                       new[] { Detail.STOCKUP_QTY, stockupQty }
                );
            }

            // Back at zero, for example after a full cancel, the line returns to New.
            if (Detail.STOCKUP_QTY == 0)
            {
                Detail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            }
            else
            {
                Detail.STOCKUP_STATUS_SC = Detail.STOCKUP_QTY >= Detail.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
            }
        }

        /// <summary>
        /// 生成拣货明细
        /// </summary>
        /// <param name="stockupDetailList">备货明细行</param>
        public List<ShippingWaveStockupDTO> GenerateStockupPickDetails(List<shipping_stockup_detail> stockupDetailList)
        {
            // One DTO per stock-up row, with PICKED_QTY set to the quantity still to pick.
            // STOCKUP_QTY 10 and PICKED_QTY 4 give 6, and a null on either side gives 0.
            var generateStockups = new List<ShippingWaveStockupDTO>();
            foreach (shipping_stockup_detail stockup in stockupDetailList)
            {
                var instockup = new ShippingWaveStockupDTO();
                instockup.OWNER_ID = stockup.OWNER_ID;
                instockup.LOC = stockup.LOC;
                instockup.ORDER_LINE_ID = stockup.ORDER_LINE_ID.GetValueOrDefault();
                instockup.PICKED_QTY = (stockup.STOCKUP_QTY - stockup.PICKED_QTY).GetValueOrDefault();
                instockup.SHIPPING_ORDER_ID = stockup.SHIPPING_ORDER_ID;
                instockup.LINE_ID = Convert.ToDecimal(stockup.LINE_ID);

                instockup.SKU_ID = stockup.SKU_ID;
                instockup.LPN_ID = CommonMethod.GetRealString(stockup.LPN_ID);
                instockup.TO_LPN_ID = CommonMethod.GetRealString(stockup.TO_LPN_ID);

                instockup.CASE_ID = CommonMethod.GetRealString(stockup.CASE_ID);


                // Copies every field named in LotAttributeDTO from the stock-up row to the DTO.
                SCM.WMS7.DTO.AutoMapper.Extend(instockup, stockup, "", false, null, typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray());
                generateStockups.Add(instockup);
            }

            return generateStockups;
        }

        /// <summary>
        /// 生成拣货数据
        /// </summary>
        /// <param name="stockups"></param>
        /// <param name="isSetToInv">拣货时设置目标容器</param>
        /// <param name="isDifferentLpn"></param>
        /// <param name="isSetCase"></param>
        /// <param name="moreQty"></param>
        /// <param name="outInvDatas">要输出的库存信息,moreQty>0时有效</param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GeneratePickDetail(List<ShippingWaveStockupDTO> stockups, bool isSetToInv = false, bool isDifferentLpn = true, bool isSetCase = false, decimal moreQty = 0, List<vinventory> outInvDatas = null)
        {
            // Extra quantity beyond the stock-up rows is drawn from the stock collected in
            // outInvDatas, so that list is required.
            if (moreQty > 0 && outInvDatas == null)
            {
                throw new BusinessException($"outInvDatas{C.R("IS_NOT_NULL")}");
            }


            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();

            // A null result means every stock-up row is matched by a database query. A non-null
            // result means the assigned rows are filtered instead.
            var invs = AssignInv?.GetVinventories();
            List<decimal> stockLineIds = stockups.Select(n => n.LINE_ID).ToList();
            // Stored rows of this order line with the requested LINE_IDs and a PICKED_QTY value.
            // Each stored row is paired with the DTOs of the same LINE_ID below.
            var nowStockups = GetNowStockupDatas(stockLineIds);

            var skuId = _detail.SKU_ID;
            if (stockups.Count > 0)
            {
                // The SKU is taken from the first DTO. A SKU different from Detail.SKU_ID switches
                // the pick lines to the replacement-SKU pack and name handling.
                skuId = stockups[0].SKU_ID;
            }
            var skuService = unity.Resolve<ISkuService>();
            var skuPackService = unity.Resolve<ISkuPackService>();
            string rotationSql = string.Empty;
            List<string> trackingNoVerification = new List<string>();
            List<stockup_rule_detail> stockupRuleDetails = null;
            // Rotation order, tracking rule fields and the comma-separated list of fields exempt
            // from verification are needed only when querying the database.
            if (invs == null)
            {
                var rule = skuService.GetValidRule(_detail.SKU_OWNER_ID, _detail.SKU_ID);

                //获取库存明细
                if (!string.IsNullOrEmpty(rule?.ROTATION_RULE_ID))
                {
                    rotationSql = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(rule.ROTATION_RULE_ID, unity));
                }

                stockupRuleDetails = new List<stockup_rule_detail>();
                if (!string.IsNullOrEmpty(rule?.STOCKUP_RULE_ID))
                {
                    stockupRuleDetails = _stockupMasterRepository.GetByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == rule.STOCKUP_RULE_ID && q.IS_STOCKUP_TRACKING == "Y", true, true).ToList();
                    trackingNoVerification = _stockupMasterRepository.GetByID<stockup_rule>(rule.STOCKUP_RULE_ID)?.TRACKING_NO_VERIFICATION?.Split(",")?.ToList() ?? new List<string>();
                }
            }


            // invs is overwritten by each query below. From the second DTO on, the database is
            // queried again only when isCheckRepeat is true, because the DTOs or rows differ in a
            // lot, location, LPN, case or SKU field. Otherwise the else branch filters the
            // previous query's rows.
            bool isCheckRepeat = (invs == null && (CheckStockupDatasIsRepeat(stockups) || CheckStockupDatasIsRepeat(nowStockups)));

            // True when the field is a stock-up tracking field of the SKU's rule. Such a field is
            // constrained even for values that GetRealString does not treat as real.
            Func<string, bool> isNotAllInvExistsField = (field) =>
             {
                 return stockupRuleDetails.Any(x => x.FIELD_ID == field);
             };

            //遍历备货信息
            foreach (shipping_stockup_detail stockup in nowStockups)
            {
                // All DTOs with the same LINE_ID draw on the one stored row, and each becomes its
                // own set of pick lines.
                var childStockups = stockups.Where(n => n.LINE_ID == stockup.LINE_ID).ToList();
                foreach (var childStockup in childStockups.ToList())
                {
                    string lpnId = childStockup.LPN_ID;
                    // A DTO without an LPN inherits the row's LPN. A conflicting LPN throws only
                    // when isDifferentLpn is set.
                    if (string.IsNullOrEmpty(childStockup.LPN_ID))
                    {
                        lpnId = stockup.LPN_ID;
                    }
                    else if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.LPN_ID)) && lpnId != stockup.LPN_ID && isDifferentLpn)
                    {
                        throw new BusinessException(C.R("Processor_000116"));
                    }

                    // Quantity this DTO must place on pick lines, 0 when not given.
                    decimal pickQty = childStockup.PICKED_QTY ?? 0;

                    //非强匹配的情况无法知道用户传入的信息是哪个批属维度。需要这儿组织查询条件
                    if (invs == null || isCheckRepeat)
                    {
                        //获取库存，并过滤掉已分配过的库存
                        List<string> trackingFields = new List<string> { "OWNER_ID", "SKU_ID", "LOC" };

                        //lpn为非强匹配不加入查询条件，避免数据不一致的情况
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(lpnId)) || (lpnId.IsNotNullOrEmpty() && isNotAllInvExistsField("LPN_ID")))
                        {
                            // The stored row's LPN is overwritten so the generated WHERE clause
                            // uses the DTO's value.
                            stockup.LPN_ID = lpnId;
                            trackingFields.Add("LPN_ID");
                        }

                        // With isSetCase the DTO's case replaces the row's case even when empty.
                        // Otherwise it replaces it only when it is real or the case is tracked.
                        if (isSetCase)
                        {
                            stockup.CASE_ID = childStockup.CASE_ID;
                        }
                        else if (!string.IsNullOrEmpty(CommonMethod.GetRealString(childStockup.CASE_ID)) || (childStockup.CASE_ID.IsNotNullOrEmpty() && isNotAllInvExistsField("CASE_ID")))
                        {
                            stockup.CASE_ID = childStockup.CASE_ID;
                        }
                        // The case joins the query fields only when the resulting row case is
                        // real, or when it is tracked and given.
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.CASE_ID)) || (childStockup.CASE_ID.IsNotNullOrEmpty() && isNotAllInvExistsField("CASE_ID")))
                        {
                            trackingFields.Add("CASE_ID");
                        }

                        //传入的批属覆盖备货行的批属
                        if (childStockup.PRODUCE_DATE.HasValue && childStockup.PRODUCE_DATE != stockup.PRODUCE_DATE)
                        {
                            stockup.PRODUCE_DATE = childStockup.PRODUCE_DATE;
                        }
                        if (childStockup.EXPIRE_DATE.HasValue && childStockup.EXPIRE_DATE != stockup.EXPIRE_DATE)
                        {
                            stockup.EXPIRE_DATE = childStockup.EXPIRE_DATE;
                        }
                        // Each lot attribute, vendor, external lot and SKU property from the DTO
                        // overrides the row only when non-empty or having a value. A blank DTO
                        // field leaves the reserved value in the query.
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR01))
                        {
                            stockup.LOT_ATTR01 = childStockup.LOT_ATTR01;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR02))
                        {
                            stockup.LOT_ATTR02 = childStockup.LOT_ATTR02;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR03))
                        {
                            stockup.LOT_ATTR03 = childStockup.LOT_ATTR03;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR04))
                        {
                            stockup.LOT_ATTR04 = childStockup.LOT_ATTR04;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR05))
                        {
                            stockup.LOT_ATTR05 = childStockup.LOT_ATTR05;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR06))
                        {
                            stockup.LOT_ATTR06 = childStockup.LOT_ATTR06;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR07))
                        {
                            stockup.LOT_ATTR07 = childStockup.LOT_ATTR07;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR08))
                        {
                            stockup.LOT_ATTR08 = childStockup.LOT_ATTR08;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR09))
                        {
                            stockup.LOT_ATTR09 = childStockup.LOT_ATTR09;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR10))
                        {
                            stockup.LOT_ATTR10 = childStockup.LOT_ATTR10;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR11))
                        {
                            stockup.LOT_ATTR11 = childStockup.LOT_ATTR11;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR12))
                        {
                            stockup.LOT_ATTR12 = childStockup.LOT_ATTR12;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR13))
                        {
                            stockup.LOT_ATTR13 = childStockup.LOT_ATTR13;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR14))
                        {
                            stockup.LOT_ATTR14 = childStockup.LOT_ATTR14;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR15))
                        {
                            stockup.LOT_ATTR15 = childStockup.LOT_ATTR15;
                        }
                        if (!string.IsNullOrEmpty(childStockup.VENDOR_ID))
                        {
                            stockup.VENDOR_ID = childStockup.VENDOR_ID;
                        }
                        if (!string.IsNullOrEmpty(childStockup.EXTERNAL_LOT))
                        {
                            stockup.EXTERNAL_LOT = childStockup.EXTERNAL_LOT;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR16))
                        {
                            stockup.LOT_ATTR16 = childStockup.LOT_ATTR16;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR17))
                        {
                            stockup.LOT_ATTR17 = childStockup.LOT_ATTR17;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR18))
                        {
                            stockup.LOT_ATTR18 = childStockup.LOT_ATTR18;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR19))
                        {
                            stockup.LOT_ATTR19 = childStockup.LOT_ATTR19;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR20))
                        {
                            stockup.LOT_ATTR20 = childStockup.LOT_ATTR20;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR21))
                        {
                            stockup.LOT_ATTR21 = childStockup.LOT_ATTR21;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR22))
                        {
                            stockup.LOT_ATTR22 = childStockup.LOT_ATTR22;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR23))
                        {
                            stockup.LOT_ATTR23 = childStockup.LOT_ATTR23;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR24))
                        {
                            stockup.LOT_ATTR24 = childStockup.LOT_ATTR24;
                        }
                        if (!string.IsNullOrEmpty(childStockup.LOT_ATTR25))
                        {
                            stockup.LOT_ATTR25 = childStockup.LOT_ATTR25;
                        }
                        if (childStockup.LOT_ATTR26.HasValue)
                        {
                            stockup.LOT_ATTR26 = childStockup.LOT_ATTR26;
                        }
                        if (childStockup.LOT_ATTR27.HasValue)
                        {
                            stockup.LOT_ATTR27 = childStockup.LOT_ATTR27;
                        }
                        if (childStockup.LOT_ATTR28.HasValue)
                        {
                            stockup.LOT_ATTR28 = childStockup.LOT_ATTR28;
                        }
                        if (childStockup.LOT_ATTR29.HasValue)
                        {
                            stockup.LOT_ATTR29 = childStockup.LOT_ATTR29;
                        }
                        if (childStockup.LOT_ATTR30.HasValue)
                        {
                            stockup.LOT_ATTR30 = childStockup.LOT_ATTR30;
                        }
                        if (!string.IsNullOrEmpty(childStockup.SKU_PROPERTY))
                        {
                            stockup.SKU_PROPERTY = childStockup.SKU_PROPERTY;
                        }

                        // The WHERE clause starts from the row's values for owner, SKU and
                        // location plus the LPN and case added above.
                        string sql = CommonMethod.GetDtoToSearchSqlWhere<shipping_stockup_detail, inv_lot_loc_lpn_case>(stockup, null, false, trackingFields.ToArray());

                        // Lot attribute values of the row are then matched against LOT_ATTRIBUTE.
                        sql += CommonMethod.GetDtoToSearchSqlWhere<shipping_stockup_detail, LotAttributeDTO>(stockup, null, "LOT_ATTRIBUTE", false, null);

                        // Only stock rows with positive on-hand quantity are read.
                        sql += " AND INV_LOT_LOC_LPN_CASE.INV_QTY > 0";

                        // For tracked fields other than location, SKU, LPN and case, a blank row
                        // value adds an IS NULL condition. Blank then means stock without that
                        // attribute, not any stock. Fields listed as exempt from verification are
                        // skipped here.
                        if (stockupRuleDetails.Any())
                        {
                            //生产日期要指定到Lot的
                            var ss = typeof(shipping_stockup_detail).GetProperties();
                            List<string> trackingFields2 = new List<string> { "LOC", "SKU_ID", "LPN_ID", "CASE_ID" };

                            foreach (var ritem in stockupRuleDetails.Where(x => !trackingFields2.Contains(x.FIELD_ID)))
                            {
                                if (!trackingNoVerification.Contains(ritem.FIELD_ID))
                                {
                                    var firstProp = ss.FirstOrDefault(f => f.Name == ritem.FIELD_ID);
                                    sql += BuildSqlByProperty(stockup, firstProp);
                                }
                            }
                        }
                        //不校验的维度按传入的值过滤
                        if (trackingNoVerification.Any())
                        {
                            // For exempt fields the blank test uses the value passed in the DTO
                            // instead of the stored row.
                            foreach (var prop in typeof(ShippingWaveStockupDTO).GetProperties().Where(n => trackingNoVerification.Contains(n.Name)).ToList())
                            {
                                sql += BuildSqlByProperty(childStockup, prop);
                            }
                        }
                        // AVAILABLE_QTY is on-hand minus allocated, picked, put-away, held and
                        // taken-up quantities. For example, 100-20-10-0-5-0 gives 65. Rows are
                        // ordered by the rotation SQL.
                        sql = DBSql.BuildModelSql<vinventory>(new Dictionary<string, string>
                            {
                                        { "AVAILABLE_QTY", "INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY" }
                            }, sql, rotationSql, typeof(inv_lot_loc_lpn_case), new Dictionary<Type, List<string>>
                            {
                                        { typeof(lot_attribute), new List<string> { "LOT" } },
                                        { typeof(location), new List<string> { "LOC" } },
                                        { typeof(lpn), new List<string> { "LPN_ID" } },
                            }, new List<Type>() { typeof(lpn) });

                        LogEx.LogInfo($"库存查询脚本：{sql}");
                        // The result replaces invs, which later DTOs of the loop may reuse.
                        invs = CommonMethod.GetDataObjectList<vinventory>(_unitOfWork.DataContext, sql);



                        // When neither LPN nor case is fixed, rows with an LPN_ID or CASE_ID of
                        // "N/A" are placed first. The rotation order is kept inside each part.
                        if (invs.Any() && !trackingFields.Contains("LPN_ID") && !trackingFields.Contains("CASE_ID"))
                        {
                            List<vinventory> sortInvs = new List<vinventory>();
                            sortInvs.AddRange(invs.Where(w => w.LPN_ID == "N/A" || w.CASE_ID == "N/A"));
                            sortInvs.AddRange(invs.Where(w => w.LPN_ID != "N/A" && w.CASE_ID != "N/A"));
                            invs = sortInvs;
                        }
                    }
                    else
                    {
                        //传入的是和分配一样的结果
                        SearchParameters searchParameters = new SearchParameters();
                        // The caller's NotSearchFeilds list itself gets SKU_NAME and PACK_ID
                        // appended, so it grows with every call that reaches this branch.
                        List<string> notSearchFeilds = _options == null || _options.NotSearchFeilds == null || !_options.NotSearchFeilds.Any() ? null : _options.NotSearchFeilds;
                        if (notSearchFeilds == null)
                        {
                            notSearchFeilds = new List<string>() { "SKU_NAME", "PACK_ID" };
                        }
                        else
                        {
                            notSearchFeilds.AddRange(new List<string>() { "SKU_NAME", "PACK_ID" });
                        }
                        CommonMethod.GetSqlWhereByModel<ShippingWaveStockupDTO, vinventory>(searchParameters, childStockup, "", false, false, false, false, notSearchFeilds, false);
                        // Assigned stock is filtered when present and non-empty. Otherwise the
                        // rows of the previous query are filtered.
                        invs = AssignInv?.GetVinventories() == null || !AssignInv.GetVinventories().Any() ?
                            invs.AsQueryable().Where(searchParameters.QueryModel).ToList()
                            : AssignInv.GetVinventories().AsQueryable().Where(searchParameters.QueryModel).ToList();
                    }


                    if (outInvDatas != null)
                    {
                        // Rows read for this DTO replace rows with the same lot, location, LPN and
                        // case in outInvDatas, and the extra quantity draws from them at the end.
                        AddInvDatas(outInvDatas, invs);
                    }

                    //重新组织数据
                    List<vinventory> pickInvs = WmsAutoMapper.Mapper.Map<List<vinventory>, List<vinventory>>(invs, new List<vinventory>());
                    // Quantities already put on pick lines for this SKU are subtracted, and rows
                    // reduced to zero are removed. This covers earlier DTOs of this call too.
                    FilterAllocatedInvs(pickInvs);

                    List<ShippingPickDetailQueryDTO> pickDetailList = new List<ShippingPickDetailQueryDTO>();
                    foreach (var invTemp in pickInvs)
                    {
                        // Greedy fill in row order. With 12 to pick and rows of 5 and 10, the pick
                        // lines get 5 and 7.
                        decimal onece = 0;
                        decimal availableQty = invTemp.AVAILABLE_QTY.GetValueOrDefault();
                        if (availableQty <= 0)
                        {
                            continue;
                        }
                        if (availableQty > pickQty)
                        {
                            onece = pickQty;
                            pickQty = 0;
                        }
                        else
                        {
                            onece = availableQty;
                            pickQty -= availableQty;
                        }
                        var pickDetailTemp = new ShippingPickDetailQueryDTO()
                        {
                            WH_ID = Detail.WH_ID,
                            SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = Detail.LINE_ID,
                            ORDER_STATUS_SC = OrderStatus.New.ToString(),
                            OWNER_ID = Detail.OWNER_ID,
                            SKU_ID = skuId,
                            SKU_NAME = Detail.SKU_NAME,
                            PACK_ID = Detail.PACK_ID,
                            PACK_QTY = Detail.PACK_QTY.GetValueOrDefault(),
                            UOM_ID = Detail.UOM_ID,
                            EA_UOM_ID = Detail.EA_UOM_ID,
                            ALLOCATED_QTY = onece,
                            LOC = invTemp.LOC,
                            LOT = invTemp.LOT,
                            KEY_LOT = invTemp.KEY_LOT,
                            LPN_ID = invTemp.LPN_ID,
                            CASE_ID = invTemp.CASE_ID,
                            STOCKUP_LINE_ID = childStockup.LINE_ID
                        };
                        // The DTO's unit wins. Its pack quantity is used when positive; otherwise
                        // it is looked up from Detail's pack by that unit.
                        if (!string.IsNullOrEmpty(childStockup.UOM_ID))
                        {
                            pickDetailTemp.UOM_ID = childStockup.UOM_ID;
                            if (childStockup.PACK_QTY > 0)
                            {
                                pickDetailTemp.PACK_QTY = childStockup.PACK_QTY.GetValueOrDefault();
                            }
                            else
                            {
                                //获取UOM对应的换算PACK_QTY
                                skuPackService.Init(Detail.PACK_ID);
                                pickDetailTemp.PACK_QTY = skuPackService.GetPackByUom(childStockup.UOM_ID).PACK_QTY.GetValueOrDefault();
                            }
                        }
                        //替换货品时走
                        if (skuId != Detail.SKU_ID)
                        {
                            var sku = unity.Resolve<CacheOwnerInfo>().GetSku(Detail.SKU_OWNER_ID ?? Detail.OWNER_ID, skuId, false);
                            if (sku == null)
                            {
                                throw new BusinessException(string.Format(C.R("货品[{0}]不存在或已删除"), skuId));
                            }
                            pickDetailTemp.SKU_NAME = sku.SKU_NAME;
                            pickDetailTemp.PACK_ID = !string.IsNullOrEmpty(stockup.PACK_ID) ? stockup.PACK_ID : sku.PACK_ID;
                            skuPackService.Init(pickDetailTemp.PACK_ID);
                            var packDetail = skuPackService.GetPackByUom(stockup.UOM_ID);
                            if (packDetail == null)
                            {
                                pickDetailTemp.PACK_QTY = 1;
                                pickDetailTemp.UOM_ID = skuPackService.EAPack.UOM_ID;
                            }
                            else
                            {
                                pickDetailTemp.PACK_QTY = packDetail.PACK_QTY.GetValueOrDefault();
                                pickDetailTemp.UOM_ID = packDetail.UOM_ID;
                            }

                            pickDetailTemp.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
                            pickDetailTemp.REPLACE_RATIO_QTY = stockup.REPLACE_RATIO_QTY;
                        }
                        // The target LPN comes from the DTO, else from the stored row. The target
                        // case comes only from the DTO.
                        if (isSetToInv)
                        {
                            if (!string.IsNullOrEmpty(CommonMethod.GetRealString(childStockup.TO_LPN_ID)))
                            {
                                pickDetailTemp.TO_LPN_ID = childStockup.TO_LPN_ID;
                            }
                            else if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.TO_LPN_ID)))
                            {
                                pickDetailTemp.TO_LPN_ID = stockup.TO_LPN_ID;
                            }
                            if (!string.IsNullOrEmpty(CommonMethod.GetRealString(childStockup.TO_CASE_ID)))
                            {
                                pickDetailTemp.TO_CASE_ID = childStockup.TO_CASE_ID;
                            }

                        }
                        if (childStockup.UDF != null)
                        {
                            SCM.WMS7.DTO.AutoMapper.Extend(
                                pickDetailTemp,
                                childStockup.UDF, "PICK_");
                        }
                        if (childStockup.PackDetail != null)
                        {
                            SCM.WMS7.DTO.AutoMapper.Extend(pickDetailTemp, childStockup.PackDetail);
                        }
                        // With IsUsingStockupUpdateInfo, the creator, picker and their dates are
                        // copied from the stock-up row's last update.
                        FullCreatedDateAndCreatedBy(stockup, pickDetailTemp);

                        pickDetailList.Add(pickDetailTemp);
                        if (pickQty == 0)
                        {
                            break;
                        }
                    }

                    // Stock ran out before this DTO's quantity was placed. The message differs
                    // when a real LPN (not "N/A") was requested.
                    if (pickQty > 0)
                    {
                        LogEx.LogInfo($"传入备货信息：{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(stockups, false)}");

                        if (!string.IsNullOrEmpty(lpnId) && lpnId != "N/A")
                        {
                            throw new BusinessException(C.R("Processor_000117"));
                        }
                        else
                        {
                            throw new BusinessException(C.R("Processor_000118"));
                        }
                    }
                    // Recorded per DTO, so the next DTO's FilterAllocatedInvs already sees these
                    // quantities as used.
                    RecordAlreadyAllocateInvs(pickDetailList);
                    pickDetails.AddRange(pickDetailList);
                }
            }

            if (moreQty > 0)
            {
                // Extra quantity is placed only after every stock-up row, from the rows gathered
                // in outInvDatas, and is recorded in the same way.
                var morePickDetails = AddMorePickDetail(outInvDatas, moreQty);
                RecordAlreadyAllocateInvs(morePickDetails);
                pickDetails.AddRange(morePickDetails);
            }

            return pickDetails;
        }


        private string BuildSqlByProperty(object s, PropertyInfo prop)
        {
            // Only blank values produce a condition. A blank string gives IS NULL or empty, a null
            // or DateTime.MinValue date gives IS NULL, and any real value returns an empty string.
            string SqlWhere = string.Empty;
            if (prop.PropertyType == typeof(string))
            {
                if (prop.GetValue(s) == null || prop.GetValue(s)?.ToString() == string.Empty)
                {
                    SqlWhere = string.Format(
                            " AND (LOT_ATTRIBUTE.{0} IS NULL OR LOT_ATTRIBUTE.{0} = '')", prop.Name);
                    return SqlWhere;
                }
            }

            if (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?))
            {
                if (prop.GetValue(s) == null || (DateTime)prop.GetValue(s) == DateTime.MinValue)
                {
                    SqlWhere = string.Format(" AND LOT_ATTRIBUTE.{0} IS NULL", prop.Name);
                }
            }

            return SqlWhere;
        }

        private void FullCreatedDateAndCreatedBy(shipping_stockup_detail stockup, ShippingPickDetailQueryDTO shippingPick)
        {
            // Without this option the pick line keeps the created and picked values it was built
            // with.
            if (_options != null && _options.IsUsingStockupUpdateInfo)
            {

                shippingPick.CREATED_BY = stockup.UPDATED_BY;
                shippingPick.CREATED_DATE = stockup.UPDATED_DATE;
                shippingPick.PICKED_BY = stockup.UPDATED_BY;
                shippingPick.PICKED_DATE = stockup.UPDATED_DATE;

            }


        }

        private void AddInvDatas(List<vinventory> orgInvDatas, List<vinventory> newInvDatas)
        {
            // Rows equal in LOT, LOC, LPN_ID and CASE_ID are replaced by the newer read, so each
            // stock position appears once with its latest quantity.
            orgInvDatas.RemoveAll(r => newInvDatas.Any(a => a.LOT == r.LOT && a.LOC == r.LOC && a.LPN_ID == r.LPN_ID && a.CASE_ID == r.CASE_ID));
            orgInvDatas.AddRange(newInvDatas);
        }

        private bool CheckStockupDatasIsRepeat<T>(List<T> datas) where T : class
        {
            // True when any lot attribute, SKU, location, LPN or case property shows more than one
            // distinct value. Rows at locations A and B give true; an empty or one-row list gives
            // false.
            List<string> checkProps = typeof(LotAttributeDTO).GetProperties().Select(s => s.Name).ToList();
            checkProps.AddRange(new List<string>() { "SKU_ID", "LOC", "LPN_ID", "CASE_ID" });

            foreach (var item in typeof(T).GetProperties().Where(w => checkProps.Contains(w.Name)).ToList())
            {
                if (datas.GroupBy(g => CommonMethod.GenerateUniqueKey<T>(g, item.Name)).Select(s => s.Key).Distinct().ToList().Count > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 补发库存
        /// </summary>
        /// <param name="inventory"></param>
        /// <param name="moreQty"></param>
        public List<ShippingPickDetailQueryDTO> AddMorePickDetail(List<vinventory> inventory, decimal moreQty)
        {
            // Stock already on pick lines is subtracted first. The extra quantity is then filled
            // greedily, so 5 extra over rows of 3 and 4 gives 3 and 2.
            FilterAllocatedInvs(inventory);
            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();
            foreach (vinventory inv in inventory)
            {
                decimal onece = 0;
                if (inv.AVAILABLE_QTY.GetValueOrDefault() <= 0)
                {
                    continue;
                }

                if (inv.AVAILABLE_QTY > moreQty)
                {
                    onece = moreQty;
                    moreQty = 0;
                }
                else
                {
                    onece = inv.AVAILABLE_QTY.GetValueOrDefault();
                    moreQty -= inv.AVAILABLE_QTY.GetValueOrDefault();
                }
                var pickDetail = new ShippingPickDetailQueryDTO()
                {
                    WH_ID = Detail.WH_ID,
                    SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID,
                    ORDER_LINE_ID = Detail.LINE_ID,
                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                    OWNER_ID = Detail.OWNER_ID,
                    SKU_ID = Detail.SKU_ID,
                    SKU_NAME = Detail.SKU_NAME,
                    PACK_ID = Detail.PACK_ID,
                    PACK_QTY = Detail.PACK_QTY.GetValueOrDefault(),
                    UOM_ID = Detail.UOM_ID,
                    EA_UOM_ID = Detail.EA_UOM_ID,
                    ALLOCATED_QTY = onece,
                    LOC = inv.LOC,
                    LOT = inv.LOT,
                    KEY_LOT = inv.KEY_LOT,
                    LPN_ID = inv.LPN_ID,
                    CASE_ID = inv.CASE_ID
                };
                pickDetails.Add(pickDetail);

                if (moreQty == 0)
                {
                    break;
                }
            }

            if (moreQty > 0)
            {
                // Any extra quantity left unplaced throws. Recording what was placed is left to
                // the caller.
                throw new BusinessException(C.R("Processor_000118"));
            }

            return pickDetails;
        }
        /// <summary>
        /// 生成拣货数据
        /// </summary>
        /// <param name="stockups">备货信息</param>
        /// <param name="isSetToInv">是否设置拣货时目标容器</param>
        /// <returns>拣货信息</returns>
        public List<ShippingPickDetailQueryDTO> GeneratePickDetail(List<shipping_stockup_detail> stockups, bool isSetToInv = false, SCM.WMS7.Service.Common.Cache.CacheRuleInfo allocateRuleInfo = null)
        {
            // locInvKeyValues counts what this call takes from each lot, location, LPN and case.
            // Each stock-up row re-reads the database, whose AVAILABLE_QTY does not yet reflect
            // these unsaved picks.
            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();
            //保存已获取过的储位库存的数量最大
            Dictionary<string, decimal> locInvKeyValues = new Dictionary<string, decimal>();
            var skuService = unity.Resolve<ISkuService>();
            var rule = skuService.GetValidRule(_detail.SKU_OWNER_ID, _detail.SKU_ID);

            //获取库存明细
            string sql = string.Empty;
            string rotationSql = string.Empty;
            if (!string.IsNullOrEmpty(rule?.ROTATION_RULE_ID))
            {
                List<rotation_rule_detail> rotationRuleDetails = null;
                if (allocateRuleInfo != null)
                {
                    // Rotation details from allocateRuleInfo are limited to active rows. Those
                    // from the cache are used as they are.
                    rotationRuleDetails = allocateRuleInfo.GetRatationRuleDetails(rule.ROTATION_RULE_ID).Where(n => n.IS_ACTIVE == "Y").ToList();
                }
                else
                {
                    rotationRuleDetails = CacheMethod.GetRotationRuleDetailList(rule.ROTATION_RULE_ID, unity);
                }

                rotationSql = CommonMethod.RotationRuleList2Sql(rotationRuleDetails);
            }
            // Location, SKU, LPN and case are handled through the query fields, so they are
            // excluded from the rule's extra conditions.
            var notTrakcingFields = new List<string>() { "LOC", "SKU_ID", "LPN_ID", "CASE_ID" };
            var stockupRuleDetails = new List<stockup_rule_detail>();
            if (!string.IsNullOrEmpty(rule?.STOCKUP_RULE_ID))
            {
                if (allocateRuleInfo != null)
                {

                    stockupRuleDetails = allocateRuleInfo.GetStockupRuleDetails(rule.STOCKUP_RULE_ID).Where(
                        q => q.IS_STOCKUP_TRACKING == "Y" && !notTrakcingFields.Contains(q.FIELD_ID)
                        ).ToList();
                }
                else
                {
                    stockupRuleDetails = _stockupMasterRepository.GetByQuery<stockup_rule_detail>(
                         q => q.STOCKUP_RULE_ID == rule.STOCKUP_RULE_ID && q.IS_STOCKUP_TRACKING == "Y" && !notTrakcingFields.Contains(q.FIELD_ID), true, false
                         ).ToList();
                }
            }
            //循环备货数据
            foreach (shipping_stockup_detail stockup in stockups)
            {
                //获取库存，并过滤掉已分配过的库存
                List<string> trackingFields = new List<string> { "OWNER_ID", "SKU_ID", "LOC" };
                string lpnId = stockup.LPN_ID;
                if (!string.IsNullOrEmpty(CommonMethod.GetRealString(lpnId)))
                {
                    stockup.LPN_ID = lpnId;
                    trackingFields.Add("LPN_ID");
                }
                if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.CASE_ID)))
                {
                    trackingFields.Add("CASE_ID");
                }
                // Owner, SKU and location always join the WHERE clause. LPN and case join only
                // when the row holds a real value.
                sql = CommonMethod.GetDtoToSearchSqlWhere<shipping_stockup_detail, inv_lot_loc_lpn_case>(stockup, null, true, trackingFields.ToArray());
                sql += CommonMethod.GetDtoToSearchSqlWhere<shipping_stockup_detail, LotAttributeDTO>(stockup, null, "LOT_ATTRIBUTE", false, null);
                sql += " AND INV_LOT_LOC_LPN_CASE.INV_QTY > 0";

                if (stockupRuleDetails.Any())
                {
                    //生产日期要指定到Lot的
                    var ss = typeof(shipping_stockup_detail).GetProperties();
                    foreach (var ritem in stockupRuleDetails)
                    {
                        var firstProp = ss.FirstOrDefault(f => f.Name == ritem.FIELD_ID);

                        // For tracked string fields, a blank row value requires stock without that
                        // attribute, and the field is then skipped. Fields with no matching
                        // property are ignored.
                        if (firstProp != null && firstProp.PropertyType == typeof(string))
                        {
                            if (firstProp.GetValue(stockup) == null || firstProp.GetValue(stockup)?.ToString() == string.Empty)
                            {
                                sql += $" AND (LOT_ATTRIBUTE.{ritem.FIELD_ID} IS NULL OR LOT_ATTRIBUTE.{ritem.FIELD_ID} = '')";

                                continue;
                            }
                        }

                        if (firstProp != null)
                        {
                            if (firstProp.PropertyType == typeof(DateTime) || firstProp.PropertyType == typeof(DateTime?))
                            {
                                if (firstProp.GetValue(stockup) == null || (DateTime)firstProp.GetValue(stockup) == DateTime.MinValue)
                                {
                                    sql += $" AND LOT_ATTRIBUTE.{ritem.FIELD_ID} IS NULL";
                                }
                            }
                        }


                    }
                }

                sql = DBSql.BuildModelSql<vinventory>(new Dictionary<string, string>
                    {
                                { "AVAILABLE_QTY", "INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY" }
                    }, sql, rotationSql, typeof(inv_lot_loc_lpn_case), new Dictionary<Type, List<string>>
                    {
                                { typeof(lot_attribute), new List<string> { "LOT" } },
                                { typeof(location), new List<string> { "LOC" } },
                                { typeof(lpn), new List<string> { "LPN_ID" } },
                    }, new List<Type>() { typeof(lpn) });


                var invs = CommonMethod.GetDataObjectList<vinventory>(_unitOfWork.DataContext, sql);

                // With LPN and case unconstrained, rows with an "N/A" LPN or case are taken first,
                // in rotation order.
                if (invs.Any() && !trackingFields.Contains("LPN_ID") && !trackingFields.Contains("CASE_ID"))
                {
                    List<vinventory> sortInvs = new List<vinventory>();
                    sortInvs.AddRange(invs.Where(w => w.LPN_ID == "N/A" || w.CASE_ID == "N/A"));
                    sortInvs.AddRange(invs.Where(w => w.LPN_ID != "N/A" && w.CASE_ID != "N/A"));
                    invs = sortInvs;
                }
                // Subtracts what earlier calls recorded. This call's own picks are tracked in
                // locInvKeyValues and recorded only at the end.
                FilterAllocatedInvs(invs);
                //需要分配的数量
                decimal stockupQty = (stockup.STOCKUP_QTY - stockup.PICKED_QTY).GetValueOrDefault();
                //已分配数量 
                decimal pickQty = stockupQty;
                foreach (var inv in invs)
                {
                    decimal onece = 0;
                    decimal invQty = inv.AVAILABLE_QTY.GetValueOrDefault();

                    var key = string.Join("|,|", inv.LOT, inv.LOC, inv.LPN_ID, inv.CASE_ID);
                    decimal locAllocateQtys = 0;
                    if (locInvKeyValues.ContainsKey(key))
                    {
                        locAllocateQtys = locInvKeyValues[key];
                    }
                    else
                    {
                        locInvKeyValues.Add(key, 0);
                    }


                    // For example, 10 available with 4 already taken by an earlier row of this
                    // call leaves 6.
                    invQty = invQty - locAllocateQtys;
                    if (invQty <= 0)
                    {
                        continue;
                    }
                    if (invQty > pickQty)
                    {
                        onece = pickQty;
                        pickQty = 0;
                    }
                    else
                    {
                        onece = invQty;
                        pickQty -= invQty;
                    }
                    locInvKeyValues[key] += onece;

                    var pickDetail = new ShippingPickDetailQueryDTO()
                    {
                        WH_ID = Detail.WH_ID,
                        SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = Detail.LINE_ID,
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        OWNER_ID = Detail.OWNER_ID,
                        SKU_ID = Detail.SKU_ID,
                        SKU_NAME = Detail.SKU_NAME,
                        PACK_ID = Detail.PACK_ID,
                        PACK_QTY = Detail.PACK_QTY.GetValueOrDefault(),
                        UOM_ID = Detail.UOM_ID,
                        EA_UOM_ID = Detail.EA_UOM_ID,
                        ALLOCATED_QTY = onece,
                        LOC = inv.LOC,
                        LOT = inv.LOT,
                        KEY_LOT = inv.KEY_LOT,
                        LPN_ID = inv.LPN_ID,
                        CASE_ID = inv.CASE_ID,
                        STOCKUP_LINE_ID = stockup.LINE_ID
                    };
                    if (isSetToInv)
                    {
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.TO_LPN_ID)))
                        {
                            pickDetail.TO_LPN_ID = stockup.TO_LPN_ID;
                        }
                    }

                    pickDetails.Add(pickDetail);
                    if (pickQty == 0)
                    {
                        break;
                    }
                }

                if (pickQty > 0)
                {
                    if (!string.IsNullOrEmpty(lpnId) && lpnId != "N/A")
                    {
                        throw new BusinessException(C.R("Processor_000117"));
                    }
                    else
                    {
                        throw new BusinessException(C.R("Processor_000118"));
                    }
                }

            }
            // Everything from this call is recorded at once, so the next call's
            // FilterAllocatedInvs subtracts it.
            RecordAlreadyAllocateInvs(pickDetails);
            return pickDetails;
        }

        private void RecordAlreadyAllocateInvs(List<ShippingPickDetailQueryDTO> pickDetails)
        {
            // The ledger is keyed by Detail's SKU, even for pick lines that carry a replacement
            // SKU.
            if (!SkuAllocatedInvs.ContainsKey(_detail.SKU_ID))
            {
                SkuAllocatedInvs.Add(_detail.SKU_ID, new Dictionary<string, decimal>());
            }
            var invUsed = SkuAllocatedInvs[_detail.SKU_ID];
            foreach (var skuPick in pickDetails.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)))
            {
                if (!invUsed.ContainsKey(skuPick.Key))
                {
                    invUsed.Add(skuPick.Key, 0);
                }
                // Pick lines on the same position add up. Lines of 3 and 2 raise that key by 5.
                invUsed[skuPick.Key] += skuPick.Sum(n => n.ALLOCATED_QTY ?? 0);
            }
        }

        /// <summary>
        /// 过滤已分配的库存
        /// </summary>
        /// <param name="invs"></param>
        public void FilterAllocatedInvs(List<vinventory> invs)
        {
            // The used quantities are consumed on a copy, so the recorded totals stay intact. Rows
            // with the same key share the used quantity in list order.
            if (SkuAllocatedInvs.ContainsKey(_detail.SKU_ID))
            {
                //库存已使用
                var skuInvUsed = SkuAllocatedInvs[_detail.SKU_ID].ToDictionary(n => n.Key, n => n.Value);
                List<vinventory> removeList = new List<vinventory>();
                foreach (vinventory invf in invs)
                {
                    var key = CommonMethod.GenerateUniqueKey(invf.LOT, invf.LOC, invf.LPN_ID, invf.CASE_ID);
                    if (skuInvUsed.ContainsKey(key))
                    {
                        var usedQty = skuInvUsed[key];
                        // Used 8 against rows of 5 and 6 with the same key leaves 0, which is
                        // removed, and 3.
                        var allocated = Math.Min(usedQty, invf.AVAILABLE_QTY.GetValueOrDefault());
                        invf.AVAILABLE_QTY = invf.AVAILABLE_QTY - allocated;
                        //已使用量减少
                        skuInvUsed[key] -= allocated;
                        if (skuInvUsed[key] == 0)
                        {
                            skuInvUsed.Remove(key);
                        }
                        if (invf.AVAILABLE_QTY.GetValueOrDefault() == 0)
                        {
                            removeList.Add(invf);
                        }
                    }
                }
                IListExtensions.RemoveAll(invs, removeList);
            }
        }

        /// <summary>
        /// 获取备货库存使用
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="otherStockups"></param>
        /// <param name="ruleDetails"></param>
        /// <returns></returns>
        public List<StockupUsedInfo> GetStockupUsedInfo(List<vinventory> invs, List<shipping_stockup_detail> otherStockups, List<stockup_rule_detail> ruleDetails)
        {
            //预先生成库存。再消耗备货的库存
            Dictionary<string, decimal> locAcculateQty = new Dictionary<string, decimal>();

            //生成备货维度
            string[] stockupTrackFields = GetTrackFields(ruleDetails);
            //初始化备货库存
            Dictionary<string, Dictionary<vinventory, decimal>> stockupSumdata = new Dictionary<string, Dictionary<vinventory, decimal>>();
            //库存
            foreach (vinventory inv in invs)
            {
                // Stock rows only decide which keys exist. The quantities in the groups are never
                // reduced here.
                var key = CommonMethod.GenerateUniqueKey(inv, stockupTrackFields);
                if (!stockupSumdata.ContainsKey(key))
                {
                    stockupSumdata.Add(key, new Dictionary<vinventory, decimal>());
                }
                stockupSumdata[key].Add(inv, inv.AVAILABLE_QTY.Value);
            }
            //备货信息
            foreach (shipping_stockup_detail otherStockup in otherStockups)
            {
                // Rows without a location cannot be attributed and are skipped. Only rows whose
                // key exactly matches a stock group count.
                if (!string.IsNullOrEmpty(otherStockup.LOC))
                {
                    string key = CommonMethod.GenerateUniqueKey(otherStockup, stockupTrackFields);
                    if (stockupSumdata.ContainsKey(key))
                    {
                        if (!locAcculateQty.ContainsKey(otherStockup.LOC))
                        {
                            locAcculateQty.Add(otherStockup.LOC, 0);
                        }
                        // Result per location: the total outstanding quantity (STOCKUP_QTY minus
                        // PICKED_QTY) of those rows.
                        decimal stockupQty = CommonMethod.GetDecReduce(new[] { otherStockup.STOCKUP_QTY, otherStockup.PICKED_QTY });
                        locAcculateQty[otherStockup.LOC] += stockupQty;
                    }
                }
            }
            return locAcculateQty.Select(n => new StockupUsedInfo() { LOC = n.Key, STOCKUP_QTY = n.Value }).ToList();
        }

        /// <summary>
        /// 获取备货维度
        /// </summary>
        /// <param name="ruleDetails">备货规则明细</param>
        /// <returns></returns>
        private static string[] GetTrackFields(List<stockup_rule_detail> ruleDetails)
        {
            // Only rule lines marked IS_STOCKUP_TRACKING "Y" become tracking fields. The order of
            // the fields follows the list, and the unique keys are built in that order.
            return ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();
        }

        /// <summary>
        /// 生成库存
        /// </summary>
        /// <param name="invs">库存</param>
        /// <returns>按备货维度分组的库存</returns>
        public Dictionary<string, Dictionary<vinventory, decimal>> BuildInvGroups(List<vinventory> invs, List<shipping_stockup_detail> otherStockups, List<stockup_rule_detail> ruleDetails)
        {
            //生成备货维度
            string[] stockupTrackFields = ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();

            // Works like GenerateInvSumData followed by ReduceInvByOtherStockups, but with exact
            // key matches and the given lists instead of the processor's caches.
            Dictionary<string, Dictionary<vinventory, decimal>> stockupSum = new Dictionary<string, Dictionary<vinventory, decimal>>();
            //库存
            foreach (vinventory inv in invs)
            {
                var key = CommonMethod.GenerateUniqueKey(inv, stockupTrackFields);
                if (!stockupSum.ContainsKey(key))
                {
                    stockupSum.Add(key, new Dictionary<vinventory, decimal>());
                }
                stockupSum[key].Add(inv, inv.AVAILABLE_QTY.Value);
            }
            //备货信息
            foreach (shipping_stockup_detail otherStockup in otherStockups)
            {
                string key = CommonMethod.GenerateUniqueKey(otherStockup, stockupTrackFields);
                if (stockupSum.ContainsKey(key))
                {
                    //减去占用量
                    decimal stockupQty = CommonMethod.GetDecReduce(new[] { otherStockup.STOCKUP_QTY, otherStockup.PICKED_QTY });

                    var stockupInvs = stockupSum[key];

                    List<vinventory> remvoeKeys = new List<vinventory>();
                    foreach (var invKey in stockupInvs.Keys.ToList())
                    {
                        decimal onece = stockupInvs[invKey];
                        // Outstanding quantity is removed from the group's rows in order. Rows
                        // reaching zero are dropped after the scan.
                        if (onece > stockupQty)
                        {
                            stockupInvs[invKey] -= stockupQty;
                            stockupQty = 0;
                        }
                        else
                        {
                            stockupInvs[invKey] = 0;
                            remvoeKeys.Add(invKey);
                            stockupQty -= onece;
                        }
                        if (stockupQty == 0)
                        {
                            break;
                        }
                    }

                    foreach (var rkey in remvoeKeys)
                    {
                        stockupInvs.Remove(rkey);
                    }
                }
            }
            return stockupSum;
        }
        public List<ShippingPickDetailQueryDTO> GeneratePickDetailBySku(List<shipping_stockup_detail> stockupList, List<vinventory> Allinventory, bool isForceMatching = false, List<string> ignoreFields = null)
        {
            // Each stock-up row is matched against the preloaded stock on its tracking fields
            // only. ignoreFields drops some of them, and every other property is excluded from the
            // filter.
            var stockupRuleDetails = GetStockupRuleDetail();

            if (stockupRuleDetails.Count == 0)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001244"));
            }
            //备货信息维度
            string[] stockupTrackFields = GetTrackFields(stockupRuleDetails);

            if (!StringHelper.IsEmpty(ignoreFields))
            {
                stockupTrackFields = stockupTrackFields.Where(x => !ignoreFields.Contains(x)).ToArray();
            }
            var notinvFields = typeof(shipping_stockup_detail).GetProperties().Where(n => !stockupTrackFields.Contains(n.Name)).Select(n => n.Name).ToList();

            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();

            foreach (shipping_stockup_detail stockup in stockupList)
            {
                // IsIgnoreLpnId clears the LPN on the passed row itself, so the caller's object
                // loses it.
                if (_options != null && _options.IsIgnoreLpnId)
                {
                    stockup.LPN_ID = null;
                }
                SearchParameters invSearchParameters = new SearchParameters();


                CommonMethod.GetSqlWhereByModel<shipping_stockup_detail, vinventory>(
                   invSearchParameters, stockup, "", false, true, isForceMatching, true, notinvFields, true);

                invSearchParameters.QueryModel.Items = invSearchParameters.QueryModel.Items.Where(w => !new[] { "SKU_NAME", "PACK_ID" }.Contains(w.Field)).ToList();


                // Matching rows are filtered in the order Allinventory holds them.
                var invs = Allinventory.AsQueryable().Where(invSearchParameters.QueryModel).ToList();

                //需要分配的数量
                var stockupQty = stockup.STOCKUP_QTY.Value;

                // AVAILABLE_QTY of the shared stock rows is reduced in place, so later rows and
                // later calls see the remainder. The full STOCKUP_QTY is placed, not only the
                // unpicked part.
                foreach (vinventory inv in invs)
                {
                    decimal onece = 0;
                    if (inv.AVAILABLE_QTY <= 0)
                    {
                        continue;
                    }
                    if (inv.AVAILABLE_QTY > stockupQty)
                    {
                        onece = stockupQty;
                        inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - stockupQty;
                        stockupQty = 0;
                    }
                    else
                    {
                        onece = inv.AVAILABLE_QTY.Value;
                        stockupQty = stockupQty - inv.AVAILABLE_QTY.Value;
                        inv.AVAILABLE_QTY = 0;
                    }

                    var pickDetail = new ShippingPickDetailQueryDTO()
                    {
                        WH_ID = Detail.WH_ID,
                        SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = Detail.LINE_ID,
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        OWNER_ID = Detail.OWNER_ID,
                        SKU_ID = Detail.SKU_ID,
                        SKU_NAME = Detail.SKU_NAME,
                        PACK_ID = Detail.PACK_ID,
                        PACK_QTY = stockup.PACK_QTY > 0 ? stockup.PACK_QTY.GetValueOrDefault() : Detail.PACK_QTY.GetValueOrDefault(),
                        UOM_ID = string.IsNullOrEmpty(stockup.UOM_ID) ? Detail.UOM_ID : stockup.UOM_ID,
                        EA_UOM_ID = Detail.EA_UOM_ID,
                        ALLOCATED_QTY = onece,
                        LOC = inv.LOC,
                        LOT = inv.LOT,
                        KEY_LOT = inv.KEY_LOT,
                        LPN_ID = inv.LPN_ID,
                        CASE_ID = inv.CASE_ID,
                        TO_LPN_ID = CommonMethod.CheckIsNull(stockup.TO_LPN_ID) ? null : stockup.TO_LPN_ID,
                        STOCKUP_LINE_ID = stockup.LINE_ID
                    };

                    pickDetails.Add(pickDetail);
                    if (stockupQty == 0)
                    {
                        break;
                    }
                }
                // When setting SYS-10099 is "Open" (case-insensitive), a shortage returns the
                // partial pick lines without an error.
                var owSetting = _sysSetting.Get("SYS-10099");
                if (owSetting == null || !"Open".Equals(owSetting.VALUE, StringComparison.OrdinalIgnoreCase))
                {
                    if (stockupQty > 0)
                    {
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.LPN_ID)))
                        {
                            // The message names order and stock-up line, and adds the LPN when one
                            // was requested.
                            throw new BusinessException(C.R(string.Format(C.R("Processor_000119"), stockup.SHIPPING_ORDER_ID, stockup.LINE_ID)) + $"LPN:{stockup.LPN_ID}");
                        }
                        else
                        {
                            throw new BusinessException(C.R(string.Format(C.R("Processor_000120"), stockup.SHIPPING_ORDER_ID, stockup.LINE_ID)));
                        }
                    }
                }

            }

            return pickDetails;
        }

        /// <summary>
        /// 释放库存
        /// </summary>
        public void ClearInventoryCache()
        {
            // Reloads every distinct stock row read by CreateDetails, so the next order line sees
            // current quantities, then empties the list.
            if (_inventory != null)
            {
                foreach (vinventory inv in _inventory.Distinct())
                {
                    //重新加载库存
                    _stockupMasterRepository.Reload(inv);
                }
                _inventory.Clear();
            }
        }

        /// <summary>
        /// 校验备货量
        /// </summary>
        /// <param name="stockups">备货行</param>
        private void CheckQty(List<shipping_stockup_detail> stockups)
        {
            // FilterCanExceed may empty the list, and an empty list always passes.
            stockups = FilterCanExceed(stockups);
            //校验向后走的备货量
            if (stockups.Any(n => n.PICKED_QTY > n.STOCKUP_QTY))
            {
                throw new BusinessException(C.R("Processor_000121"));
            }
        }

        /// <summary>
        /// 过滤需要校验的数据，可以超过的数据不参与校验
        /// </summary>
        /// <param name="stockups"></param>
        /// <returns></returns>
        private List<shipping_stockup_detail> FilterCanExceed(List<shipping_stockup_detail> stockups)
        {
            // With no setting, or any value other than "Close" and "IsWeighted", nothing is
            // checked. "Close" checks every row. "IsWeighted" checks rows only when the SKU rule
            // is not weighted.
            var owSetting = _sysSetting.Get("SYS-10099");
            if (owSetting == null || !"Close".Equals(owSetting.VALUE, StringComparison.OrdinalIgnoreCase))
            {
                if (owSetting == null || !"IsWeighted".Equals(owSetting.VALUE, StringComparison.OrdinalIgnoreCase) || DetailSkuRule.IS_WEIGHTED == "Y")
                {
                    stockups = new List<shipping_stockup_detail>();
                }
            }

            return stockups;
        }

        /// <summary>
        /// 更新备货状态
        /// </summary>
        /// <param name="stockup">备货</param>
        private void UpdateStockupStatus(shipping_stockup_detail stockup)
        {
            // A null PICKED_QTY equals neither 0 nor any limit, so it yields PartStockup.
            if (stockup.PICKED_QTY == 0)
            {
                stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            }
            else
            {
                stockup.STOCKUP_STATUS_SC = stockup.PICKED_QTY >= stockup.STOCKUP_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
            }
        }

        /// <summary>
        /// 获取最大行ID
        /// </summary>
        /// <returns>行ID</returns>
        public decimal GetLineId()
        {
            decimal lineId = _relatedData.GetStockupMaxLineId(Detail.LINE_ID);

            if (lineId == 0)
            {
                lineId = Detail.LINE_ID * 10000;
            }
            lineId++;

            _relatedData.SetStockupMaxLineId(Detail.LINE_ID, lineId);
            return lineId;
        }

        /// <summary>
        /// New stock-up lines of the current order line (Detail) for qty from the given stock rows,
        /// in list order (as AllocationProcessor.MatchInventory matches picks): each row gives at
        /// most its available quantity, its location, lot, LPN, case and lot attributes; the pack
        /// (when given) sets unit and pack level. The lines are returned, not saved.
        /// </summary>
        public List<shipping_stockup_detail> GenerateStockups(List<vinventory> invs, decimal qty, pack_detail packDetail, string wholeCaseFlag, string cartonId, string isCreateDeviceTask)
        {
            // Copied from the stock row: the lot attribute fields of the edit DTO plus location,
            // lot, LPN and case.
            var fields = typeof(SCM.WMS7.DTO.Edit.LotAttributeStockupDetailEditDTO).GetProperties().Select(n => n.Name)
                .Concat(new[] { nameof(vinventory.LOC), nameof(vinventory.LOT), nameof(vinventory.LPN_ID), nameof(vinventory.CASE_ID) }).Distinct().ToArray();
            var stockups = new List<shipping_stockup_detail>();
            foreach (var inv in invs)
            {
                if (qty <= 0)
                {
                    break;
                }
                // Each row gives at most its available quantity. 10 over rows of 4, 0 and 8 gives
                // lines of 4 and 6, and the row with 0 is skipped.
                var stockupQty = Math.Min(qty, inv.AVAILABLE_QTY.GetValueOrDefault());
                if (stockupQty <= 0)
                {
                    continue;
                }
                qty -= stockupQty;
                var stockup = new shipping_stockup_detail();
                SCM.WMS7.DTO.AutoMapper.Extend(stockup, inv, null, false, null, fields);
                stockup.WH_ID = Detail.WH_ID;
                stockup.OWNER_ID = Detail.OWNER_ID;
                stockup.SKU_OWNER_ID = Detail.SKU_OWNER_ID ?? Detail.OWNER_ID;
                stockup.SKU_ID = Detail.SKU_ID;
                stockup.SKU_NAME = Detail.SKU_NAME;
                stockup.SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID;
                stockup.ORDER_LINE_ID = Detail.LINE_ID;
                stockup.LINE_ID = GetLineId();
                stockup.PACK_ID = Detail.PACK_ID;
                stockup.UOM_ID = packDetail?.UOM_ID ?? Detail.UOM_ID;
                stockup.PACK_QTY = packDetail?.PACK_QTY ?? Detail.PACK_QTY;
                stockup.PACK_LEVEL = packDetail?.PACK_LEVEL;
                stockup.EA_UOM_ID = Detail.EA_UOM_ID;
                stockup.STOCKUP_QTY = stockupQty;
                stockup.PICKED_QTY = 0;
                stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                // Every new line starts with release status "10".
                stockup.RELEASE_STATUS = "10";
                stockup.FCL_LOGO = wholeCaseFlag;
                stockup.CARTON_ID = cartonId;
                stockup.IS_CREATE_DEVICE_TASK = isCreateDeviceTask;
                CommonMethod.AutoFillModelData(stockup, unity, true, true, null);
                stockups.Add(stockup);
            }
            return stockups;
        }

        /// <summary>
        /// 按接收的备货数据生成备货明细：每条数据的拣货量加到同行号的备货行上
        /// </summary>
        /// <param name="stockups">接收的备货数据</param>
        /// <returns>备货明细</returns>
        private List<shipping_stockup_detail> GenerateStockups(List<ShippingWaveStockupDTO> stockups)
        {
            // LINE_IDs in the DTOs with no stored row of this order line are ignored.
            var lineIds = stockups.Select(n => n.LINE_ID).Distinct().ToList();
            var stockupss = _stockupMasterRepository.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == Detail.LINE_ID && lineIds.Contains(q.LINE_ID), true, false).ToList();
            foreach (shipping_stockup_detail stockup in stockupss)
            {
                // All DTOs of one LINE_ID add up. DTOs of 2 and 3 raise that row's PICKED_QTY by
                // 5.
                stockup.PICKED_QTY = CommonMethod.GetDecPlus(stockup.PICKED_QTY, stockups.Where(n => n.LINE_ID == stockup.LINE_ID).Sum(n => n.PICKED_QTY ?? 0));
            }
            return stockupss;
        }

        /// <summary>
        /// 生成备货明细
        /// </summary>
        /// <param name="pickQty">要备货的数量</param>
        /// <returns>备货明细</returns>
        private List<shipping_stockup_detail> GenerateStockups(decimal pickQty)
        {
            //访问备货集合
            var stockupss = _stockupMasterRepository.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == Detail.LINE_ID && new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup }.Contains(q.STOCKUP_STATUS_SC), true, false
                  ).ToList();
            // With no open rows an empty list is returned before the quantity check, so nothing is
            // picked and nothing throws.
            if (stockupss.Count == 0)
            {
                return stockupss;
            }
            foreach (shipping_stockup_detail stockup in stockupss)
            {
                decimal? allocatedQty = (stockup.STOCKUP_QTY - stockup.PICKED_QTY);
                if (_ismulexecSql == false || _ismulexecDetailSql == false)
                {
                    // In-memory fill in row order. 7 over open rows of 5 and 4 makes the first
                    // fully picked, and the second gets 2 added before the loop stops.
                    if (allocatedQty > pickQty)
                    {
                        stockup.PICKED_QTY = CommonMethod.GetDecPlus(stockup.PICKED_QTY, pickQty);
                        pickQty = 0;
                        break;
                    }
                    else
                    {
                        stockup.PICKED_QTY = CommonMethod.GetDecPlus(stockup.PICKED_QTY, allocatedQty);
                        pickQty = CommonMethod.GetDecReduce(new[] { pickQty, allocatedQty });
                    }
                }
                else
                {
                    // In this branch the database row is changed with a guarded SQL update instead
                    // of in memory.
                    decimal dpickqty = 0;
                    if (allocatedQty > pickQty)
                    {
                        dpickqty = CommonMethod.GetDecPlus(stockup.PICKED_QTY, pickQty);
                        pickQty = 0;
                        break;
                    }
                    else
                    {
                        dpickqty = allocatedQty.GetValueOrDefault();
                        pickQty = CommonMethod.GetDecReduce(new[] { pickQty, allocatedQty });
                    }
                    Dictionary<string, decimal> UpdateQtyUp = new Dictionary<string, decimal>();
                    UpdateQtyUp.Add("PICKED_QTY", dpickqty);
                    List<string> updateParamList = new List<string>();
                    // The status is recomputed in SQL from the quantities after the increment.
                    updateParamList.Add("STOCKUP_STATUS_SC = CASE WHEN STOCKUP_QTY - PICKED_QTY = 0 THEN 30 WHEN STOCKUP_QTY - PICKED_QTY > 0 THEN 20 ELSE 10 END");
                    // Single quotes are doubled so the user ID stays inside the SQL string
                    // literal.
                    string userId = LoginUser.UserID?.Replace("'", "''");
                    // Only MySQL and Oracle get the picker and update stamps. For other database
                    // types only quantity and status change.
                    if (whModel.WH_DATABASE_TYPE.ToUpper() == "MYSQL")
                    {
                        updateParamList.Add(string.Format("PICKED_BY='{0}',PICKED_DATE=NOW()", userId));
                        updateParamList.Add(string.Format("UPDATED_BY='{0}',UPDATED_DATE=NOW()", userId));
                    }
                    else if (whModel.WH_DATABASE_TYPE.ToUpper() == "ORACLE")
                    {
                        updateParamList.Add(string.Format("PICKED_BY='{0}',PICKED_DATE=SYSDATE", userId));
                        updateParamList.Add(string.Format("UPDATED_BY='{0}',UPDATED_DATE=SYSDATE", userId));
                    }
                    List<string> updateDisParamList = new List<string>();
                    // The increment applies only while it keeps PICKED_QTY within STOCKUP_QTY. Any
                    // row count other than 1 throws.
                    updateDisParamList.Add(string.Format(" STOCKUP_QTY > 0 AND STOCKUP_QTY >= PICKED_QTY + {0} ", dpickqty));
                    if (CommonMethod.ExecuteUpdateQtySqlCommand(_unitOfWork, "shipping_stockup_detail", UpdateQtyUp, new Dictionary<string, string>
                            {
                                          { "SHIPPING_ORDER_ID", stockup.SHIPPING_ORDER_ID },
                                          { "LINE_ID",stockup.LINE_ID.ToString() }
                            }, "+", null, updateParamList, updateDisParamList) != 1)
                    {
                        throw new BusinessException(C.R("Processor_000122"));
                    }
                    // Reloaded so the entity shows the database's new quantity and status.
                    _stockupMasterRepository.Reload(stockup);
                }

            }


            // With setting SYS-10099 set to "Open", a leftover quantity is accepted. Otherwise it
            // throws.
            var owSetting = _sysSetting.Get("SYS-10099");
            if (owSetting != null && "Open".Equals(owSetting.VALUE, StringComparison.OrdinalIgnoreCase))
            {
                return stockupss;
            }
            if (pickQty > 0)
            {
                throw new BusinessException(C.R("Processor_000121"));
            }

            return stockupss;
        }
        /// <summary>
        /// 设置操作记录时间戳
        /// </summary>
        /// <param name="stockup">备货</param>
        private void SetTS(shipping_stockup_detail stockup)
        {
        }

        /// <summary>
        /// 重置
        /// </summary>
        protected override void Reset()
        {
            // Only the per-line caches are cleared. _inventory, SkuAllocatedInvs, the thread rows,
            // the options and the generator function carry over to the next line.
            _stockups2 = null;
            _stockups = null;
            _stockupeds = null;
            _skuStockupeds = null;
            _stockupUsedInvQtys = null;
            allInvUsed = null;
            vshippdetail = null;
        }

        /// <summary>
        /// 更新任务头数据
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            //需要备货总量
            var stockupQty = _stockups2.Sum(n => n.STOCKUP_QTY);
            // Sums STOCKUP_QTY over _stockups2, with nulls treated as 0.
            UpdateOrderInfo(stockupQty.GetValueOrDefault());
        }

        /// <summary>
        /// 更新备货量至主单
        /// </summary>
        /// <param name="totalQty"></param>
        public void UpdateOrderInfo(decimal totalQty)
        {
            // Cancel (IsForward true) subtracts from the order header, and stock-up adds to it.
            if (IsForward == false)
            {
                Order.TOTAL_STOCKUP_QTY = Order.TOTAL_STOCKUP_QTY.GetValueOrDefault() + totalQty;
            }
            else
            {
                Order.TOTAL_STOCKUP_QTY = Order.TOTAL_STOCKUP_QTY.GetValueOrDefault() - totalQty;
            }
        }

        /// <summary>
        /// 更新任务头据状态
        /// </summary>
        public override void UpdateOrderStatus()
        {
            // The stock-up status must be set before the base status update runs.
            UpdateStockupStatus();
            base.UpdateOrderStatus();
        }

        public void UpdateStockupStatus()
        {
            // Zero means New. Reaching TOTAL_ORDER_QTY means Stockup, for example 10 of 10, and
            // anything less (such as 6 of 10) is PartStockup.
            if (Order.TOTAL_STOCKUP_QTY.GetValueOrDefault() == 0)
            {
                Order.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            }
            else
            {
                Order.STOCKUP_STATUS_SC = Order.TOTAL_STOCKUP_QTY.GetValueOrDefault() >= Order.TOTAL_ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
            }
        }

        /// <summary>
        /// 取消全部数据
        /// </summary>
        public override void CancelAll()
        {
            // Always throws, for any input.
            throw new NotImplementedException(C.R("Processor_000123"));
        }

        /// <summary>
        /// 生成当前任务使用的系统参数Id
        /// </summary>
        /// <returns></returns>
        protected override string[] GenerateSysIds()
        {
            // Adds SYS-10099, the setting read by FilterCanExceed, GenerateStockups(decimal) and
            // GeneratePickDetailBySku, to the base list of setting IDs.
            var ids1 = base.GenerateSysIds();
            var ids2 = new string[ids1.Length + 1];
            ids1.CopyTo(ids2, 0);
            ids2[ids1.Length] = "SYS-10099";
            return ids2;
        }

        /// <summary>
        /// 设置生成备货方法
        /// </summary>
        /// <param name="generateStockupDetails"></param>
        public void SetGenerateDetail(Func<shipping_order_detail, List<shipping_stockup_detail>> generateStockupDetails)
        {
            // A null argument restores automatic or preset generation.
            generateDetailFunc = generateStockupDetails;
        }

        public List<stockup_rule_detail> GetStockupRuleDetail()
        {
            string ruleId = null;

            // Priority: the option's rule ID, then the SKU rule, then the cached SKU owner, then
            // the order owner. Without one it throws.
            var owner = _cacheOwnerInfo.GetOwner(Detail.SKU_OWNER_ID ?? Detail.OWNER_ID, false);
            //备货配置优先级最高
            if (_stockupOptions != null && !string.IsNullOrWhiteSpace(_stockupOptions.StockupRuleId))
            {
                ruleId = _stockupOptions.StockupRuleId;
            }
            else if (DetailSkuRule != null && !string.IsNullOrEmpty(DetailSkuRule.STOCKUP_RULE_ID))
            {
                ruleId = DetailSkuRule.STOCKUP_RULE_ID;
            }
            else if (owner != null && !string.IsNullOrEmpty(owner.STOCKUP_RULE_ID))
            {
                ruleId = owner.STOCKUP_RULE_ID;
            }
            else if (Owner != null && !string.IsNullOrEmpty(Owner.STOCKUP_RULE_ID))
            {
                ruleId = Owner.STOCKUP_RULE_ID;
            }
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(C.R("Outbound_000198"));
            }
            // The rule is also kept in the rule field, whose IS_GENERATE_DEVICE_TASK CreateDetails
            // copies to new rows, so this must run before rows are built.
            rule = CacheRuleInfo.GetStockupRule(ruleId);
            if (rule == null)
            {
                return new List<stockup_rule_detail>();
            }
            stockupRuleDetails = CacheRuleInfo.GetStockupRuleDetails(ruleId);
            return stockupRuleDetails;
        }

        public decimal GetCanStockupQty()
        {
            return GetCanStockupQty(Stockupeds);
        }

        public void SetStockupQty(decimal detailStockupQty)
        {
            _nowStockupQty = detailStockupQty;
        }

        public decimal GetCanStockupQty(List<shipping_stockup_detail> currentStockups)
        {
            // By default the quantity is ORDER_QTY minus PICKED_QTY minus SHIPPED_QTY, and a null
            // in any of them gives 0. A positive value from SetStockupQty replaces it.
            decimal stockupQty = _nowStockupQty <= 0 ?
                ((Detail.ORDER_QTY - Detail.PICKED_QTY) - Detail.SHIPPED_QTY).GetValueOrDefault() :
                _nowStockupQty;

            if (currentStockups == null)
            {
                return stockupQty;
            }
            if (currentStockups.Count > 0)
            {
                // Outstanding reservations are subtracted. For example, 10-2-1 leaves 7, and
                // existing rows of 5 with 2 picked cut that to 4.
                stockupQty -= currentStockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY).GetValueOrDefault();
            }

            return stockupQty;
        }

        public void SetAssingData(v_shipping_detail_list vshippingdetaillist)
        {
            // Kept until Reset clears it.
            vshippdetail = vshippingdetaillist;
        }

        public void SetInvAssign(IAssignInv assignInv)
        {
            // Sets the field and the AssignInv property to the same object.
            this.assignInv = assignInv;
            AssignInv = assignInv;
        }

        public void SetOptions(StockupOptions options)
        {
            _stockupOptions = options;
        }


        public partial class InnerPublicAllocate
        {
            //参数定义
            protected readonly IWmsWorkContext unity;
            /// <summary>
            /// Holds one allocation-rule line's SQL. The processor's data context is used to run
            /// it.
            /// </summary>
            private StockupProcessor process;
            private allocate_rule_detail rule;

            private string sql;
            private OutboundCommonMethod commonMethod;

            public InnerPublicAllocate(StockupProcessor process, IWmsWorkContext unity, allocate_rule_detail rule, string sql, OutboundCommonMethod commonMethod)
            {
                this.unity = unity;


                this.process = process;
                this.rule = rule;
                this.sql = sql;
                this.commonMethod = commonMethod;
            }

            /// <summary>
            /// 按分配规则行的查询脚本获取库存
            /// </summary>
            public List<vinventory> GetInvs()
            {
                // Runs the stored SQL each time it is called. GetInvs wraps this call in a Lazy,
                // so it runs at most once.
                return CommonMethod.GetDataObjectList<vinventory>(process._unitOfWork.DataContext, sql);
            }
        }

        /// <summary>
        /// 查询备货的库存: the stock (INV_QTY > 0) of each owner and SKU at its stocked-up locations;
        /// with isMatchLpnCase, also on the given LPN and case (when set).
        /// </summary>
        public List<vinventory> GetInvByStockup(List<StockupSearchInvDTO> searchInvs, bool isMatchLpnCase)
        {
            // For example, owner O, SKU S and locations A and B return all positive stock of S at
            // A or B. With isMatchLpnCase, a given LPN or case narrows the result further.
            var repo = unity.Resolve<CrudRepositoryBase>();
            var result = new List<vinventory>();
            foreach (var search in searchInvs)
            {
                // A search without locations matches no stock.
                var locs = search.LOC ?? new List<string>();
                var query = repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == search.OWNER_ID && n.SKU_ID == search.SKU_ID && locs.Contains(n.LOC) && n.INV_QTY > 0);
                if (isMatchLpnCase && !string.IsNullOrEmpty(search.LPN_ID))
                {
                    query = query.Where(n => n.LPN_ID == search.LPN_ID);
                }
                if (isMatchLpnCase && !string.IsNullOrEmpty(search.CASE_ID))
                {
                    query = query.Where(n => n.CASE_ID == search.CASE_ID);
                }
                result.AddRange(query.ToList());
            }
            return result;
        }

        /// <summary>
        /// 根据订单获取相应的库存：明细分配规则的每一行一个延迟查询，按规则行顺序
        /// </summary>
        public List<Lazy<List<vinventory>>> GetInvs()
        {
            var commonMethod = unity.Resolve<OutboundCommonMethod>();
            // Asks for one query per allocation-rule line, for the quantity still open. The
            // option's rule overrides the line's rule.
            var ruleDetailSqls = commonMethod.PublicAllocateFunc(_stockupOptions?.AllocateRuleId ?? Detail.ALLOCATE_RULE_ID, Detail, GetCanStockupQty(), unity, _unitOfWork, LoginUserId) as Dictionary<allocate_rule_detail, string>;
            if (ruleDetailSqls == null)
            {
                // Any result other than this dictionary type, null included, means no stock
                // batches.
                return new List<Lazy<List<vinventory>>>();
            }
            // Queries are deferred. CreateDetails runs them in dictionary order and stops once the
            // quantity is covered.
            return ruleDetailSqls.Select(n => new Lazy<List<vinventory>>(CreateFunc(n.Key, n.Value, commonMethod))).ToList();
        }

        /// <summary>
        /// 获取库存信息
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="sql"></param>
        /// <param name="commonMethod"></param>
        /// <returns></returns>
        private Func<List<vinventory>> CreateFunc(allocate_rule_detail rule, string sql, OutboundCommonMethod commonMethod)
        {
            // Binds the rule line and its SQL into a function that Lazy can call later.
            InnerPublicAllocate innerPublicAllocate = new InnerPublicAllocate(this, unity, rule, sql, commonMethod);

            Func<List<vinventory>> invsFunc = innerPublicAllocate.GetInvs;

            return invsFunc;
        }

        /// <summary>
        /// 取消
        /// </summary>
        public void Cancel()
        {
            // IsForward true makes UpdateDetail and UpdateOrderInfo subtract instead of add.
            IsForward = true;
            //检查订单是否存在
            CheckExist();
            //检查单据任务状态
            CheckShippingOrderStatus(IsForward);

            // Cancelling needs rows in _stockups2, and those rows are deleted.
            CheckHasProcessData();

            //删除备货单
            _unitOfWorkWrap.Delete(_stockups2);

            //更新明细信息
            UpdateDetail();

            //更新明细状态
            UpdateDetailStatus();
            //自定义更新主单备货量
            if (_options != null && _options.IsNewUpdateOrder)
            {
                // With IsNewUpdateOrder, the header quantity and status are left for the caller to
                // update.
                return;
            }
            //更新主单备货信息
            UpdateOrderInfo();
            //更新主单状态
            UpdateOrderStatus();
        }

        /// <summary>
        /// 更新当前状态下数据
        /// </summary>
        public void UpdateAndCancel()
        {
            // Rows already Stockup stay as they are, partial rows are closed, and New rows are
            // deleted.
            IsForward = true;
            //检查订单是否存在
            CheckExist();
            CheckHasProcessData();
            //先更改当前正在备货中数据状态。再处理已经备货
            foreach (var stockup in _stockups2)
            {
                if (stockup.STOCKUP_STATUS_SC == OrderStockupStatus.PartStockup)
                {
                    // A row of 10 with 4 picked gets STOCKUP_QTY 6, and that 6 is what
                    // UpdateDetail subtracts. ChangeStockup later sets it to 4.
                    stockup.STOCKUP_QTY = stockup.STOCKUP_QTY - stockup.PICKED_QTY;
                    stockup.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
                else if (stockup.STOCKUP_STATUS_SC == OrderStockupStatus.New)
                {
                    // Deleted rows stay in _stockups2, so their quantity is still subtracted from
                    // the detail and the order.
                    _unitOfWorkWrap.Delete(stockup);
                }
            }
            //更新明细信息
            UpdateDetail();
            //更新明细状态
            UpdateDetailStatus();
            //更新主单备货信息
            UpdateOrderInfo();
            //更新状态
            UpdateOrderStatus();
            //处理完备货单后。更新数据
            ChangeStockup();
        }

        public void ChangeStockup()
        {
            // After the quantities have been subtracted, each row marked Stockup is set equal to
            // its picked quantity.
            foreach (var item in _stockups2)
            {
                //如果已备货的，则备货量和已拣货量一样
                if (item.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup)
                {
                    item.STOCKUP_QTY = item.PICKED_QTY;
                }
            }
        }

        private void CheckHasProcessData()
        {
            // Raised before anything is deleted or subtracted.
            if (_stockups2 == null || _stockups2.Count == 0)
            {
                throw new BusinessException(C.R("没有要取消的备货数据"));
            }
        }

        public void CancelPick(shipping_pick_detail pick, decimal pickQty)
        {
            // Only picks tied to a stock-up line reduce stock-up rows, and a pick without one
            // changes nothing.
            if (pick.STOCKUP_LINE_ID > 0)
            {
                CancelPickProcessStockupDetail(pick, pickQty);
            }
        }

        public void CancelPickProcessStockupDetail(shipping_pick_detail pick, decimal pickQty)
        {
            // Rows come from the SKU cache of this order line. With no rows the call returns
            // before saving or committing.
            var stockupTemps = SkuStockupeds.Where(n => n.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID
                        && n.ORDER_LINE_ID == Detail.LINE_ID
                        ).ToList();
            if (stockupTemps == null || !stockupTemps.Any())
            {
                return;
            }

            List<shipping_stockup_detail> pickupTemps = null;
            if (pick.STOCKUP_LINE_ID > 0)
            {
                pickupTemps = stockupTemps.Where(w => w.LINE_ID == pick.STOCKUP_LINE_ID).ToList();
            }
            else
            {
                // Picks without a stock-up line are matched by comparing the pick's tracking-field
                // key with each row's key.
                var stockupRuleDetails = GetStockupRuleDetail();

                if (stockupRuleDetails.Count == 0)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001244"));
                }
                var invDto = _stockupMasterRepository.Get<v_shipping_pick_list>(n => n.PICK_ID == pick.PICK_ID, false);

                var stockupTrackFields = GetTrackFields(stockupRuleDetails);

                var infoKey = CommonMethod.GenerateUniqueKey(invDto, stockupTrackFields);
                pickupTemps = stockupTemps.Where(q => CommonMethod.GenerateUniqueKey(q, stockupTrackFields) == infoKey).ToList();
            }
            foreach (var stockup in pickupTemps)
            {
                // The returned quantity is taken from the rows in order. Returning 7 over rows
                // with 5 and 4 picked gives 0 (New) and 2 (PartStockup).
                if (stockup.PICKED_QTY >= pickQty)
                {
                    stockup.PICKED_QTY = stockup.PICKED_QTY - pickQty;
                    pickQty = 0;
                }
                else
                {
                    var assign = pickQty - stockup.PICKED_QTY.GetValueOrDefault();
                    pickQty = assign;
                    stockup.PICKED_QTY = 0;
                }
                if (stockup.PICKED_QTY == 0)
                {
                    stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                }
                else
                {
                    stockup.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                }
                this.AutoFillModelData(stockup);
                // With the unit-of-work wrapper enabled, the changed entities are saved through it
                // instead of here.
                if (!_isEnableUnitWorkWrap)
                {
                    _stockupMasterRepository.Update(stockup);
                }
                if (pickQty <= 0)
                {
                    break;
                }
            }
            if (_isAutoCommit)
            {
                _unitOfWork.Commit();
            }
        }
        public List<SyncResult> GetGeneratePickDetailBySkuResult()
        {
            // Shortages collected while isExceptionInvShortage is off. Reset does not clear them,
            // so they accumulate across calls.
            return generatePickDetailBySkuResult == null ? new List<SyncResult>() : generatePickDetailBySkuResult;
        }
        public List<ShippingPickDetailQueryDTO> GeneratePickDetailBySku(List<shipping_stockup_detail> stockupList, List<ShippingWaveStockupDTO> waveStockups, List<vinventory> Allinventory, bool isForceMatching = false, List<string> ignoreFields = null, bool isExceptionInvShortage = false)
        {
            string errorMsg = string.Empty;

            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();

            // Each wave DTO places its PICKED_QTY on stock matched from Allinventory. Pack and
            // unit come from the stock-up row with the same LINE_ID.
            foreach (var stockup in waveStockups)
            {
                if (_options != null && _options.IsIgnoreLpnId)
                {
                    stockup.LPN_ID = null;
                }
                //从前面的备货数据查询出转换后的实际分配对象，先满足用户的需求
                SearchParameters invSearchParameters = new SearchParameters();

                CommonMethod.GetSqlWhereByModel<ShippingWaveStockupDTO, vinventory>(
                   invSearchParameters, stockup, "", false, true, isForceMatching, true, null, false);
                invSearchParameters.QueryModel.Items = invSearchParameters.QueryModel.Items.Where(w => !new[] { "SKU_NAME", "PACK_ID" }.Contains(w.Field)).ToList();


                // Filtering uses every field the DTO carries except SKU_NAME and PACK_ID.
                var invs = Allinventory.AsQueryable().Where(invSearchParameters.QueryModel).ToList();

                //生成备货信息
                var stockupParam = stockupList.FirstOrDefault(n => n.LINE_ID == stockup.LINE_ID);

                //需要分配的数量
                var stockupQty = stockup.PICKED_QTY ?? 0;

                // AVAILABLE_QTY of the shared rows is reduced in place, so later DTOs draw only on
                // what remains.
                foreach (vinventory inv in invs)
                {
                    decimal onece = 0;
                    if (inv.AVAILABLE_QTY <= 0)
                    {
                        continue;
                    }
                    if (inv.AVAILABLE_QTY > stockupQty)
                    {
                        onece = stockupQty;
                        inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - stockupQty;
                        stockupQty = 0;
                    }
                    else
                    {
                        onece = inv.AVAILABLE_QTY.Value;
                        stockupQty = stockupQty - inv.AVAILABLE_QTY.Value;
                        inv.AVAILABLE_QTY = 0;
                    }

                    var pickDetail = new ShippingPickDetailQueryDTO()
                    {
                        WH_ID = Detail.WH_ID,
                        SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = Detail.LINE_ID,
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        OWNER_ID = Detail.OWNER_ID,
                        SKU_ID = Detail.SKU_ID,
                        SKU_NAME = Detail.SKU_NAME,
                        PACK_ID = Detail.PACK_ID,
                        PACK_QTY = stockupParam.PACK_QTY > 0 ? stockupParam.PACK_QTY.GetValueOrDefault() : Detail.PACK_QTY.GetValueOrDefault(),
                        UOM_ID = string.IsNullOrEmpty(stockupParam.UOM_ID) ? Detail.UOM_ID : stockupParam.UOM_ID,
                        EA_UOM_ID = Detail.EA_UOM_ID,
                        ALLOCATED_QTY = onece,
                        LOC = inv.LOC,
                        LOT = inv.LOT,
                        KEY_LOT = inv.KEY_LOT,
                        LPN_ID = inv.LPN_ID,
                        CASE_ID = inv.CASE_ID,
                        TO_LPN_ID = CommonMethod.CheckIsNull(stockup.TO_LPN_ID) ? null : stockup.TO_LPN_ID,
                        STOCKUP_LINE_ID = stockup.LINE_ID
                    };

                    pickDetails.Add(pickDetail);
                    if (stockupQty == 0)
                    {
                        break;
                    }
                }
                // A shortage either throws with order, line and SKU, or is recorded with the line
                // number in ExcessQty while the partial pick lines are still returned.
                if (stockupQty > 0)
                {
                    if (!string.IsNullOrEmpty(CommonMethod.GetRealString(stockup.LPN_ID)))
                    {
                        errorMsg = $"备货量超过LPN库存量:{stockupQty}";
                    }
                    else
                    {
                        errorMsg = $"备货量超过库存量：{stockupQty}";
                    }
                    if (isExceptionInvShortage)
                    {
                        throw new BusinessException($"{stockup.SHIPPING_ORDER_ID}-{stockup.LINE_ID}-{stockup.SKU_ID}:{errorMsg}");
                    }
                    else
                    {
                        generatePickDetailBySkuResult = generatePickDetailBySkuResult == null ? new List<SyncResult>() : generatePickDetailBySkuResult;

                        generatePickDetailBySkuResult.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = stockup.SHIPPING_ORDER_ID,
                            ExcessQty = stockup.LINE_ID,
                            OTHER_INFO = stockup.SKU_ID,
                            ERROR_MSG = errorMsg,
                        });
                    }
                }

            }

            return pickDetails;
        }

        private List<shipping_stockup_detail> GetNowStockupDatas(List<decimal> lineIds)
        {
            // With _relatedData, all of its stock-up rows are used without the LINE_ID filter. In
            // both cases rows without a PICKED_QTY are dropped before mapping.
            var stockupDatas = (_relatedData != null ? _relatedData.GetStockupDetails() : aiql.DataContext.shipping_stockup_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID &&
            lineIds.Contains(q.LINE_ID) && q.ORDER_LINE_ID == Detail.LINE_ID).ToList()).Where(n => n.PICKED_QTY.HasValue);
            return WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<shipping_stockup_detail>>(stockupDatas.ToList());
        }

        #endregion
    }
}
