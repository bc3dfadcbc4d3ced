using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContextCore;
using SCM.WMS7.DTO.Query.Customization.Jalvovik;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Cache.Customized.Jalvovik;
using SCM.WMS7.Service.OMS;

namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvovik
{
    public class JalvovikService : BaseService
    {
        #region 成员变量

        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private CrudRepositoryBase baseRepository;
        private WHConfigQueryDTO _wh;
        private JalvovikOptions _jalvovikOptions;//请求发来的入参
        private shipping_stockup_detail _shippingStockupDetail;
        private OutboundCommonMethod _outboundCommonMethod; //出库公共服务
       
        private DTO_LOGIN_USER_INFO _user; //登录信息
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private ReceivingProcessor _receivingProcessor;
        private PutawayProcessor _putawayProcessor;
        private InboundFunction _inboundfunction;//入库的公共方法
        private NextNumGenService _nextNumberGenService;//单号生成
        private InboundCommonMethod _incommonmethod;//入库公共方法
        private InboundInfoService _inboundService;
        private OutboundInfoService _outboundService;

        public JalvovikService(IWmsWorkContext unity)
        {
            this.unity = unity;
            unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            baseRepository = unity.Resolve<CrudRepositoryBase>();
            _wh = CommonMethod.GetWh(unity);
            _receivingProcessor = unity.Resolve<ReceivingProcessor>();
            _inboundfunction = unity.Resolve<InboundFunction>();
        }
        #endregion 成员变量


        #region rf备货拣货接口
#if CANNOT_COMPILE // called by nothing (IJalvovikService declares only SerialSaveAndReceiving); reads RESULT/MSG off the List that CrudRepositoryBase.Procedure returns, of a result DTO that has no such columns
        public List<ShippingStockupDetailQueryDTOEx> SearchVShippingStockupDetails(SearchParameters stockupparameters, string packLevel)
        {
            // Sort keys for priority: High sorts first (1), Middle next (2), and Low or any other
            // value last (3).
            int pk = 1, qc = 2, qd = 3;
            var baseInfoService = unity.Resolve<BaseInfoService>();
            #region 使用存储过程分配任务且有库存才能显示备货单
            var parametersForTaskInterlocation = new
            {
                ip_user_id = LoginUser.UserID,
                ip_batch_count = 1,
                ip_wh_id = _wh.WHId
            };
            // The assignment procedure runs before the search so that tasks are allocated to this
            // user first; a result of "N" aborts the whole search with the procedure's message.
            var taskInterlocation = baseRepository.Procedure<
                ImmediatelyTransferResultDTO>("xp_task_task_assign",
                parametersForTaskInterlocation);
            if (taskInterlocation.RESULT == "N")
                throw new BusinessException(taskInterlocation.MSG);
            #endregion
            //查出权限
            UserLisenceMethod.UserLisenceSearch<v_shipping_stockup_assign_task>("PK", stockupparameters, _wh);
            //增加出库单分配人查询条件
            stockupparameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "DESIGNATE_BY",
                Value = LoginUser.UserID
            });
            CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_stockup_assign_task>(stockupparameters,_wh);
            var listShippingStockupDetail = baseRepository.GetByPage<v_shipping_stockup_assign_task>(
                stockupparameters, "").ToList();

            var shippingStockupDetails = WmsAutoMapper.Mapper.Map<List<v_shipping_stockup_assign_task>,List<ShippingStockupDetailQueryDTOEx>>(listShippingStockupDetail);
            if (shippingStockupDetails == null || !shippingStockupDetails.Any())
            {
                return new List<ShippingStockupDetailQueryDTOEx>();
            }

            #region 获取包装
            var shippingOrderIdList = shippingStockupDetails.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var shippingOrderDetails = baseRepository.GetByQuery<shipping_order_detail>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));


            var ownerIdList = shippingStockupDetails.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuIdsList = shippingStockupDetails.Select(s => s.SKU_ID).Distinct().ToList();
            var cacheOwnerInfo = new CacheOwnerInfo(unity);
            cacheOwnerInfo.AddOwners(ownerIdList.ToArray(), false);

            var prioritySetting = new SysCodeSetting(SysCodeSetting.PRIORITY, unity);
            var skuProcessStatusSetting = new SysCodeSetting(SysCodeSetting.STOCKUP_STATUS, unity);
            var stockupStatusSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, unity);

            foreach (var item in shippingStockupDetails.GroupBy(g => g.OWNER_ID))
            {
                cacheOwnerInfo.AddSkus(item.Key, item.Select(p => p.SKU_ID).Distinct().ToArray());
                cacheOwnerInfo.AddSkuRules(item.Key, item.Select(p => p.SKU_ID).Distinct().ToArray());

                var v = item.ToList();
                foreach (var skuItem in v)
                {

                    var skuData = cacheOwnerInfo.GetSku(item.Key, skuItem.SKU_ID, false);
                    // Pack data is applied only when the caller asks for a pack level; otherwise
                    // the pack fields come from the view mapping.
                    if (!string.IsNullOrEmpty(packLevel))
                    {
                        var packDetail = baseInfoService.GetPackDetail(skuData.PACK_ID, packLevel);
                        baseInfoService.SetPackInfo(new List<ShippingStockupDetailQueryDTOEx>() { skuItem }, packDetail, null, unity);
                    }
                    skuItem.SKU_NAME = cacheOwnerInfo.GetSku(skuItem.OWNER_ID, skuItem.SKU_ID, false)?.SKU_NAME;
                    skuItem.IS_SERIAL = cacheOwnerInfo.GetSkuRule(skuItem.OWNER_ID, skuItem.SKU_ID)?.IS_SERIAL;
                    if (skuItem.PRIORITY == "High")
                    {
                        skuItem.PRIORITY_SORT = pk;
                    }
                    else if (skuItem.PRIORITY == "Middle")
                    {
                        skuItem.PRIORITY_SORT = qc;
                    }
                    else if (skuItem.PRIORITY == "Low")
                    {
                        skuItem.PRIORITY_SORT = qd;
                    }
                    else
                    {
                        skuItem.PRIORITY_SORT = qd;
                    }
                    skuItem.PRIORITY_NAME = prioritySetting.GetDetailName(skuItem.PRIORITY);
                    skuItem.STOCKUP_STATUS_CODE = skuProcessStatusSetting.GetDetailName(skuItem.STOCKUP_STATUS_SC);
                    skuItem.ORDER_STATUS_SC_NAME = stockupStatusSetting.GetDetailName(skuItem.ORDER_STATUS_SC.ToString());

                    // Quantities still to pick are split into whole packs and loose units. With
                    // STOCKUP_QTY 25, PICKED_QTY 7 and PACK_QTY 6, the remaining 18 gives 3 packs
                    // and 0 loose. A PACK_QTY of 0 puts everything into the loose count and avoids
                    // dividing by zero.
                    skuItem.WAITING_PICK_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(CommonMethod.GetDecReduce(skuItem.STOCKUP_QTY,skuItem.PICKED_QTY),skuItem.PACK_QTY));
                    skuItem.WAITING_PICK_ZERO_QTY = skuItem.PACK_QTY == 0 ? CommonMethod.GetDecReduce(skuItem.STOCKUP_QTY,skuItem.PICKED_QTY) : CommonMethod.GetDecReduce(skuItem.STOCKUP_QTY,skuItem.PICKED_QTY) % skuItem.PACK_QTY;
                    skuItem.PICK_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(skuItem.PICKED_QTY,skuItem.PACK_QTY));
                    skuItem.PICK_ZERO_QTY = skuItem.PACK_QTY == 0 ? skuItem.PICKED_QTY : skuItem.PICKED_QTY % skuItem.PACK_QTY;
                    // Picked quantity is summed across every order line of the same order and SKU,
                    // so it can be larger than this stock-up line's own PICKED_QTY.
                    var qty = shippingOrderDetails.Where(p => p.SHIPPING_ORDER_ID == skuItem.SHIPPING_ORDER_ID && p.SKU_ID == skuItem.SKU_ID)
                        .Sum(s => s.PICKED_QTY);
                    skuItem.ORDER_SKU_PICK_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(qty,skuItem.PACK_QTY));
                    skuItem.ORDER_SKU_PICK_ZERO_QTY = skuItem.PACK_QTY == 0 ? qty : qty % skuItem.PACK_QTY;

                    skuItem.STOCKUP_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(skuItem.STOCKUP_QTY,skuItem.PACK_QTY));
                    skuItem.STOCKUP_ZERO_QTY = skuItem.PACK_QTY == 0 ? skuItem.STOCKUP_QTY : skuItem.STOCKUP_QTY % skuItem.PACK_QTY;

                }

            }

            #endregion
            // Results are ordered by priority and then by pick location, so this order is what the
            // handheld works through.
            return shippingStockupDetails.OrderBy(p=>p.PRIORITY_SORT).ThenBy(k=>k.PK_LOGICAL_LOC).ToList();
        }
#endif


        /// <summary>
        /// 设置使用的CISEN参数
        /// </summary>
        /// <param name="jalvovikOptions"></param>
        public void SetJalvovikOptions(JalvovikOptions jalvovikOptions)
        {
            _jalvovikOptions = jalvovikOptions;
        }

#if CANNOT_COMPILE // called by nothing (IJalvovikService declares only SerialSaveAndReceiving); StockupProcessor.SetProcessData has no isPickSave/updatePickStatus flags anywhere
        /// <summary>
        /// 备货下架
        /// </summary>
        public ShippingStockupDetailQueryDTOEx StockupPick()
        {
            // Only lines still New or PartStockup qualify. A finished or missing line leaves the
            // field null, which the existence check below rejects.
            _shippingStockupDetail = baseRepository.Get<shipping_stockup_detail>(p =>
                p.SHIPPING_ORDER_ID == _jalvovikOptions.SHIPPING_ORDER_ID
                && p.LINE_ID == _jalvovikOptions.STOCK_LINE_ID
                && new List<int>()
                {
                    OrderStockupStatus.New,
                    OrderStockupStatus.PartStockup
                }.Contains(p.STOCKUP_STATUS_SC));

            //验证备货明细是否存在
            CheckStockupDetailExist();
            //验证拣货数量
            CheckPickQty(_jalvovikOptions.PICK_QTY, _shippingStockupDetail.STOCKUP_QTY.Value - _shippingStockupDetail.PICKED_QTY.Value);
            var outboundStockupProcessor = unity.Resolve<StockupProcessor>();
            var outboundAllocationProcessor =
                unity.Resolve<AllocationProcessor>();
            var outboundPickProcessor = unity.Resolve<PickProcessor>();
            // Allocation, pick, stock-up update, converge location and serial linking all run
            // inside this one transaction, so a failure anywhere rolls back every step.
            var tran = unitOfWork.DataContext.Database.BeginTransaction();
            var committed = false;
            try
            {
                decimal stockupPickedQty = 0;
                decimal pickPickedQty = 0;
                //生成分配记录
                var pickDetails = new List<shipping_pick_detail>();
                outboundAllocationProcessor.SetProcessData(_shippingStockupDetail.SHIPPING_ORDER_ID,
                    _shippingStockupDetail.ORDER_LINE_ID.GetValueOrDefault());
                outboundStockupProcessor.SetProcessData(outboundAllocationProcessor.Detail,
                    true, true);
                var shippingWaveStockupDto = new ShippingWaveStockupDTO()
                {
                    LINE_ID =_shippingStockupDetail.LINE_ID ,
                    LOC = _jalvovikOptions.LOC,
                    LPN_ID = _jalvovikOptions.LPN_ID,
                    ORDER_LINE_ID = _shippingStockupDetail.ORDER_LINE_ID.GetValueOrDefault(),
                    OWNER_ID = _shippingStockupDetail.OWNER_ID,
                    PICKED_QTY = _jalvovikOptions.PICK_QTY,
                    SHIPPING_ORDER_ID = _shippingStockupDetail.SHIPPING_ORDER_ID,
                    SKU_ID = _shippingStockupDetail.SKU_ID
                };
               {
                    var listDetailStockups = new List<ShippingWaveStockupDTO>() { shippingWaveStockupDto };
                    // Allocation is built from the scanned location and LPN, not by automatic
                    // allocation, so stock is taken from where the operator actually picked.
                    var allocationData = outboundStockupProcessor.GeneratePickDetail(listDetailStockups);
                    outboundAllocationProcessor.ManualExceute(allocationData);
                    stockupPickedQty += outboundAllocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                }
                // The pick processor skips its status checks and does not update stock-up itself;
                // the stock-up processor is updated separately below with the real picked
                // quantity.
                outboundPickProcessor.IgnoreStatus();
                outboundPickProcessor.SetProcessData(outboundAllocationProcessor.Detail);
                outboundPickProcessor.HasStockup = false;
                outboundPickProcessor.ManualExceute(outboundAllocationProcessor.PickDetails);
                pickDetails.AddRange(outboundPickProcessor.PickDetails);
                {
                    var pickQty = outboundPickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                    pickPickedQty += pickQty;
                }

                outboundStockupProcessor.SetProcessData(outboundPickProcessor.Detail, isPickSave: true,
                    updatePickStatus: true);
                var curPickedQty = _shippingStockupDetail.PICKED_QTY.Value;
                // PICKED_QTY is overwritten with this scan's quantity before mapping, so the
                // stock-up processor receives the quantity of this pick alone, not a running
                // total.
                _shippingStockupDetail.PICKED_QTY = _jalvovikOptions.PICK_QTY;
                outboundStockupProcessor.SetStockup(WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>,
                    List<ShippingWaveStockupDTO>>(
                    new List<shipping_stockup_detail>() { _shippingStockupDetail }));
                outboundStockupProcessor.Exceute(pickPickedQty);
                outboundStockupProcessor.ClearInventoryCache();

                // Order totals are updated with the allocated quantity and then with the picked
                // quantity; each processor's raw SQL is run only when it produced any.
                outboundAllocationProcessor.UpdateOrderInfo(stockupPickedQty);
                if (!string.IsNullOrEmpty(outboundAllocationProcessor.ExecSqlStr))
                {
                    unitOfWork.DataContext.Database.ExecuteSqlRaw(outboundAllocationProcessor.ExecSqlStr);
                }
                //拣货剩余的数量
                if (pickPickedQty > 0)
                {
                    outboundPickProcessor.UpdateOrderInfo(pickPickedQty);
                    if (!string.IsNullOrEmpty(outboundPickProcessor.ExecSqlStr))
                    {
                        unitOfWork.DataContext.Database.ExecuteSqlRaw(outboundPickProcessor.ExecSqlStr);
                    }
                }

                if (pickDetails.Any())
                {
                    unitOfWork.DataContext.shipping_pick_detail.AddRange(pickDetails);
                }

                // Several commits happen inside the open transaction. They flush changes in stages
                // but still depend on tran.Commit for durability.
                unitOfWork.Commit();

                //更新订单状态
                outboundAllocationProcessor.UpdateOrderStatus();
                if (outboundAllocationProcessor.ShppingOperations != null && outboundAllocationProcessor.ShppingOperations.Any())
                {
                    unitOfWork.DataContext.shipping_operation.AddRange(outboundAllocationProcessor.ShppingOperations);
                }
                //在这里统一保存下关联操作,下面不保存
                unitOfWork.Commit();
                outboundAllocationProcessor.SendMessageToOMS();
                // Converge location and serial linking run after the pick is saved, but still
                // inside the transaction.
                UpdateShippingOrderLocConverge(_shippingStockupDetail.SHIPPING_ORDER_ID,_jalvovikOptions.LOC_CONVERGE);
                UpdateSkuSerial(_jalvovikOptions.DRUG_ADMINISTRATION_CODE,_shippingStockupDetail.SHIPPING_ORDER_ID);
                unitOfWork.Commit();
                tran.Commit();
                committed = true;
                TaskContext task = new TaskContext();
                // The child container needs the warehouse config passed along, because the new
                // scope does not inherit it.
                var wh = unity.Resolve<WHConfigQueryDTO>();//重开子工作空间，需要传递仓库ID
                // Wave status is updated on a separate scoped task with its own container after
                // the commit. Failures there are swallowed, so the pick result never depends on
                // it.
                var schedule = new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    using (var c = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var scopeWorkContext = c.WorkContext as IWmsWorkContext;
                        //更新波次备货完成状态
                        try
                        {
                            scopeWorkContext.Resolve<OutboundCommonMethod>().UpdateWaveStatus(_shippingStockupDetail.SHIPPING_ORDER_ID,null,null, scopeWorkContext, true);
                        }
                        catch (Exception e)
                        {
                        }
                    }
                });
                schedule.Start();
                // The line is read back through the normal search, so the response carries the
                // same derived pack, loose and priority fields as the list screen.
                var parameters = new SearchParameters();
                parameters.PageInfo.CurrentPage = 1;
                parameters.PageInfo.PageSize = 1;
                parameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Value = _shippingStockupDetail.SHIPPING_ORDER_ID
                });
                parameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LINE_ID",
                    Value = _shippingStockupDetail.LINE_ID
                });
                return SearchVShippingStockupDetails(parameters, _jalvovikOptions.PACK_LEVEL).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (!committed)
                {
                    tran.Rollback();
                }
                throw ex;
            }
            finally
            {
                tran?.Dispose();
            }


        }
#endif

        /// <summary>
        /// Links scanned traced codes to the order. A 20-character code is treated as a case ID, a
        /// code matching an existing LPN as a pallet, and anything else as a single serial. Every
        /// matching inv_serial row gets the order ID, and an empty code does nothing.
        /// </summary>
        private void UpdateSkuSerial(string drugAdministrationCode, string orderId)
        {
            if (string.IsNullOrEmpty(drugAdministrationCode))
            {
                return;
            }

            QueryModel queryModel = new QueryModel();
            if (drugAdministrationCode.Length == 20)
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = "CASE_ID",
                    Value = drugAdministrationCode

                });
            }
            else if(baseRepository.Get<lpn>(p=>p.LPN_ID == drugAdministrationCode)!= null)
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = "LPN_ID",
                    Value = drugAdministrationCode

                });
            }
            else
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = "SERIAL_NO",
                    Value = drugAdministrationCode

                });
            }
            var invSerialList = 
                baseRepository.GetQueryableByQuery<inv_serial>(p=>true)
                    .Where(queryModel).ToList();
            if (invSerialList == null ||!invSerialList.Any())
            {
                return;
            }

            foreach (var item in invSerialList)
            {
                item.SHIPPING_ORDER_ID = orderId;
                baseRepository.Update<inv_serial>(item);
            }

        }

        /// <summary>
        /// 将同一装车号下要求发货时间不晚于截止时间的未拣完订单更新为指定集货位
        /// </summary>
        private void UpdateShippingOrderLocConverge(string orderId,string locConverge)
        {
            var shippingOrder =
                baseRepository.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == orderId);
            var shippingTransport =
                baseRepository.Get<shipping_transport>(p => p.SHIPPING_ORDER_ID == orderId);
            // Skips the update when the order already has a converge location, has no usable
            // request ship date, or its transport has no trailer number. The first assignment
            // therefore sticks.
            if(shippingOrder == null || !string.IsNullOrEmpty(shippingOrder.LOC_CONVERGE) 
                                     ||( shippingOrder.REQUEST_SHIP_DATE == null || shippingOrder.REQUEST_SHIP_DATE == DateTime.MinValue)
                                     || string.IsNullOrEmpty(shippingTransport?.TRAILER_NUMBER))
            {
                return;
            }
            // A named lock makes concurrent pickers in the same warehouse assign converge
            // locations one at a time.
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "StockupPickUpdateLocConverge", LoginUser.UserID))
            {
                l.SetWhId(CommonMethod.GetWhGid(unity));
                l.Lock();
                var cs = new CacheSysSetting(unity);
                //找到配置的小时，时间如果小于这个时间，并且在同一个装车号下
                var sysSetting = cs.GetSetting("SYS-Jalvovik-10001");
                // The setting holds an offset in hours, and a missing value means 0. If the
                // request ship date is 08:00 and the setting is 2, orders due by 10:00 on the same
                // trailer qualify.
                var pickUpStopTime =
                    string.IsNullOrEmpty(sysSetting?.VALUE) ? 0 : Convert.ToDouble(sysSetting?.VALUE);
                var minDate = shippingOrder.REQUEST_SHIP_DATE.Value.AddHours(pickUpStopTime);
                // Only orders still New or PartPicked on the same trailer receive the location, so
                // orders already fully picked keep their own.
                var shippingOrderIdList = baseRepository.GetByQuery<v_shipping_list>(p => p.REQUEST_SHIP_DATE <=minDate 
                                                        && (new List<int>() {OrderStatus.New,OrderStatus.PartPicked}.Contains(
                                                            p.ORDER_STATUS_SC)) 
                                                        && (p.TRAILER_NUMBER == shippingTransport.TRAILER_NUMBER))
                   .ToList();
                if (shippingOrderIdList == null || !shippingOrderIdList.Any())
                {
                    return;
                }
               var listSkOrderIdList= shippingOrderIdList.Select(p=>p.SHIPPING_ORDER_ID).Distinct().ToList();
                // The current order is added explicitly in case it no longer matches the status
                // filter.
                listSkOrderIdList.Add(shippingOrder.SHIPPING_ORDER_ID);
                var queryDataOrders =
                    baseRepository.GetByQuery<shipping_order>(p => listSkOrderIdList.Contains(p.SHIPPING_ORDER_ID));
                //改成最小时间的装车线
                foreach (var order in queryDataOrders)
                {
                    // Changes are tracked by the context and saved by the caller's commit, not
                    // here.
                    order.LOC_CONVERGE = locConverge;
                }
            }
        }


        /// <summary>
        /// 验证拣货数量
        /// </summary>
        private void CheckPickQty(decimal pickQty, decimal canPickQty)
        {
            if (pickQty > canPickQty)
            {
                throw new BusinessException("拣货数量大于订单数量");
            }
        }

        /// <summary>
        /// 验证备货明细是否存在
        /// </summary>
        private void CheckStockupDetailExist()
        {
            if (_shippingStockupDetail == null)
            {
                throw new BusinessException(C.R("备货明细不存在或已备货完成"));
            }
        }

        /// <summary>
        /// 根据药监码获取序列号数量
        /// </summary>
        public ShippingStockupDetailQueryDTOEx GetServialQtyByDrugAdministrationCode()
        {
            // A 20-character code counts as one full case, an LPN is split into cases and loose
            // units by CASE_PACK_QTY, and any other code counts as a single unit.
            int flag = 1;
            var invSerial = 
                baseRepository.Get<inv_serial>(p => p.SERIAL_NO == _jalvovikOptions.DRUG_ADMINISTRATION_CODE);
            if (invSerial == null)
            {
                throw new BusinessException(C.R("药监码" + _jalvovikOptions.DRUG_ADMINISTRATION_CODE + "不存在"));
            }
            var shippingStockupDetailQueryDtoEx = new ShippingStockupDetailQueryDTOEx();
            if (_jalvovikOptions.DRUG_ADMINISTRATION_CODE.Length == 20)
            {
                shippingStockupDetailQueryDtoEx.PICK_CASE_QTY =flag;
                shippingStockupDetailQueryDtoEx.PICK_ZERO_QTY = 0;
            }
            else if(baseRepository.Get<lpn>(p=>p.LPN_ID == _jalvovikOptions.DRUG_ADMINISTRATION_CODE) != null)
            {
                // With PACK_QTY 50 on the serial and CASE_PACK_QTY 12, the result is 4 cases and 2
                // loose units; a CASE_PACK_QTY of 0 puts everything into loose units.
                shippingStockupDetailQueryDtoEx.PICK_CASE_QTY =  _jalvovikOptions.CASE_PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(invSerial.PACK_QTY,_jalvovikOptions.CASE_PACK_QTY));
                shippingStockupDetailQueryDtoEx.PICK_ZERO_QTY =  _jalvovikOptions.CASE_PACK_QTY == 0 ? invSerial.PACK_QTY : invSerial.PACK_QTY % _jalvovikOptions.CASE_PACK_QTY;
            }
            else
            {
                shippingStockupDetailQueryDtoEx.PICK_CASE_QTY = 0;
                shippingStockupDetailQueryDtoEx.PICK_ZERO_QTY = flag;
            }

            return shippingStockupDetailQueryDtoEx;
            
        }

        /// <summary>
        /// 根据序列号查询批次
        /// </summary>
        public LpnReceivingReceiptData SearchReceiptBySerial(string serialNo)
        {

            List<receipt_serial_detail> serialDetails = null;
            var baseSerialIqueryable = baseRepository.GetQueryableByQuery<receipt_serial_detail>(q => true);
            var querymodel = new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem("SERIAL_NO", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo,serialNo),
                }
            };
            // An unknown serial throws and directs the user to search by external lot instead.
            if (baseSerialIqueryable.Where(querymodel).Any())
            {
                serialDetails = baseSerialIqueryable.Where(querymodel).ToList();
            }
            else
            {
                throw new BusinessException(C.R("不存在此序列号，请使用外部批号查询"));
            }
            // The receipt is taken from the first match, but line IDs come from every match.
            // Matches on other receipts filter to no lines of this receipt.
            var serialDetail = serialDetails.First();
            string receiptId = serialDetail.RECEIPT_ID;
            List<decimal?> lineids = serialDetails.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            var receiptData = baseRepository.GetByID<receipt>(receiptId);
            var receiptDetails = baseRepository.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptId && lineids.Contains(q.LINE_ID));
            var skuIds = receiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
            var skus = baseRepository.GetByQuery<sku>(q => q.OWNER_ID == receiptData.OWNER_ID && skuIds.Contains(q.SKU_ID));
            var packIds = skus.Select(s => s.PACK_ID).Distinct().ToList();
            var packDetails = baseRepository.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID));
            // Each SKU's case size is its positive level-3 pack quantity, or 1 when there is none,
            // so the divisions below never divide by zero.
            var skuPackDic = skus.ToDictionary(k => k.SKU_ID, v =>
            {
                return !packDetails.Where(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3" && w.PACK_QTY > 0).Any() ? 1 : packDetails.First(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3").PACK_QTY ?? 0;
            });
            var receiptStatusSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);
            var receiptTypeSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, unity);
            decimal temp = -1;
            return new LpnReceivingReceiptData()
            {
                SERIAL_NO =serialDetail.SERIAL_NO,
                EXTERNAL_LOT =serialDetail.EXTERNAL_LOT,
                LPN_ID=CommonMethod.CheckIsNull(serialDetail.LPN_ID)?null:serialDetail.LPN_ID,
                RECEIPT_ID=serialDetail.RECEIPT_ID,
                LINE_IDS = receiptDetails.Select(s => s.LINE_ID).ToList(),
                EXTERNAL_RECEIPT_ID=receiptData.EXTERNAL_RECEIPT_ID,
                RECEIPT_STATUS_SC = receiptData.RECEIPT_STATUS_SC,
                RECEIPT_STATUS_SC_DESCR=receiptStatusSetting.GetDetailName(receiptData.RECEIPT_STATUS_SC.ToString()),
                RECEIPT_TYPE_SC =receiptData.RECEIPT_TYPE_SC,
                RECEIPT_TYPE_SC_DESCR=receiptTypeSetting.GetDetailName(receiptData.RECEIPT_TYPE_SC),

                EXPECTED_PACK_QTY= Math.Floor(receiptDetails.Select(s => s.EXPECTED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0),
                EXPECTED_BULK_QTY = receiptDetails.Select(s => s.EXPECTED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0,
                RECEIVED_PACK_QTY = Math.Floor(receiptDetails.Select(s => s.RECEIVED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0),
                RECEIVED_BULK_QTY = receiptDetails.Select(s => s.RECEIVED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0,
                PACK_QTY = (skuPackDic.ContainsKey(serialDetail.SKU_ID) ? skuPackDic[serialDetail.SKU_ID] : 1),
                SURPLUS_RECEIVED_PACK_QTY = Math.Floor(serialDetails.Select(s => (decimal.TryParse(s.RECEIPT_SERIAL_UDF1, out temp) && temp > -1 ? temp : 0)
                / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum()),
                SURPLUS_RECEIVED_BULK_QTY = serialDetails.Select(s => (decimal.TryParse(s.RECEIPT_SERIAL_UDF1, out temp) && temp > -1 ? temp : 0) %
                 (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum(),
            };

        }
        //根据外部批号查询批次
        public LpnReceivingReceiptData SearchReceiptByExtLot(string extlot)
        {
            // Only the first matching lot's receipt is used; lines are matched by line ID on that
            // receipt.
            var details = baseRepository.GetByQuery<receipt_detail_lot>(q => q.EXTERNAL_LOT == extlot);

            if (details == null || !details.Any())
            {
                throw new BusinessException(C.R("请检查输入的外部批号是否正确"));
            }
            var first = details.First();
            string receiptId = first.RECEIPT_ID;
            List<decimal> lineids = details.Select(s => s.LINE_ID).Distinct().ToList();
            var receiptData = baseRepository.GetByID<receipt>(receiptId);
            var receiptDetails = baseRepository.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptId && lineids.Contains(q.LINE_ID));
            var skuIds = receiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
            var skus = baseRepository.GetByQuery<sku>(q => q.OWNER_ID == receiptData.OWNER_ID && skuIds.Contains(q.SKU_ID));
            var packIds = skus.Select(s => s.PACK_ID).Distinct().ToList();
            var packDetails = baseRepository.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID));
            var skuPackDic = skus.ToDictionary(k => k.SKU_ID, v =>
            {
                return !packDetails.Where(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3" && w.PACK_QTY > 0).Any() ? 1 : packDetails.First(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3").PACK_QTY ?? 0;
            });
            var receiptStatusSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);
            var receiptTypeSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, unity);
            return new LpnReceivingReceiptData()
            {
                EXTERNAL_LOT = first.EXTERNAL_LOT,
                RECEIPT_ID = first.RECEIPT_ID,
                LPN_ID = CommonMethod.CheckIsNull(receiptDetails.First().LPN_ID) ? null : receiptDetails.First().LPN_ID,
                LINE_IDS = receiptDetails.Select(s => s.LINE_ID).ToList(),
                EXTERNAL_RECEIPT_ID = receiptData.EXTERNAL_RECEIPT_ID,
                RECEIPT_STATUS_SC = receiptData.RECEIPT_STATUS_SC,
                RECEIPT_STATUS_SC_DESCR = receiptStatusSetting.GetDetailName(receiptData.RECEIPT_STATUS_SC.ToString()),
                RECEIPT_TYPE_SC = receiptData.RECEIPT_TYPE_SC,
                RECEIPT_TYPE_SC_DESCR = receiptTypeSetting.GetDetailName(receiptData.RECEIPT_TYPE_SC),
                EXPECTED_PACK_QTY = Math.Floor(receiptDetails.Select(s => s.EXPECTED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0),
                EXPECTED_BULK_QTY = receiptDetails.Select(s => s.EXPECTED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0,
                RECEIVED_PACK_QTY = Math.Floor(receiptDetails.Select(s => s.RECEIVED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0),
                RECEIVED_BULK_QTY = receiptDetails.Select(s => s.RECEIVED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).Sum() ?? 0,
                PACK_QTY = (skuPackDic.ContainsKey(first.SKU_ID) ? skuPackDic[first.SKU_ID] : 1),
                SURPLUS_RECEIVED_PACK_QTY = Math.Floor(receiptDetails.Select(s => ((s.EXPECTED_QTY - s.RECEIVED_QTY) / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1))).Sum() ?? 0),
                SURPLUS_RECEIVED_BULK_QTY = receiptDetails.Select(s => ((s.EXPECTED_QTY - s.RECEIVED_QTY) % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1))).Sum() ?? 0
            };
        }
        /// <summary>
        /// 获取收货数据
        /// </summary>
        private void SerialReceiving()
        {
            #region  通过LPN收货
            // The scanned code is tried first as an LPN, then as a case ID, then as a single
            // serial.
            var lpnSerialList = baseRepository.GetByQuery<receipt_serial_detail>(p =>
                        p.LPN_ID == _jalvovikOptions.SERIAL_NO
                        && p.RECEIPT_ID == _jalvovikOptions.RECEIPT_ID);
          


            var skuLpnSerialList = new List<receipt_serial_detail>();
            var skuCaseSerailList = new List<receipt_serial_detail>();
            //如果是LPN码进入的话,那么查询出来应该包含案号收货的
            var skuSerialNoList = new List<string>();
            if (lpnSerialList != null && lpnSerialList.Any())
            {
                // Rows whose CASE_ID is set and differs from their own serial are contained items
                // and go through serial receiving. Case-level rows go to skuCaseSerailList and
                // become inventory serials below.
                skuLpnSerialList =  lpnSerialList.Where(p => !string.IsNullOrEmpty(p.CASE_ID) && p.CASE_ID != p.SERIAL_NO)
                    .ToList();
                skuSerialNoList = skuLpnSerialList?.Select(p => p.SERIAL_NO).Distinct().ToList() ?? new List<string>();
                skuCaseSerailList = lpnSerialList.Where(p => !skuSerialNoList.Contains(p.SERIAL_NO))
                    .ToList();
            }
            else
            {
                //如果是案号收货，那么反向查询的时候找出案号
                lpnSerialList = baseRepository.GetByQuery<receipt_serial_detail>(p =>
                    p.CASE_ID == _jalvovikOptions.SERIAL_NO
                    && p.RECEIPT_ID == _jalvovikOptions.RECEIPT_ID);
                if (lpnSerialList != null && lpnSerialList.Any())
                {
                    skuLpnSerialList = lpnSerialList.Where(p => !string.IsNullOrEmpty(p.CASE_ID) && p.CASE_ID != p.SERIAL_NO)
                        .ToList();
                    skuSerialNoList = skuLpnSerialList?.Select(p => p.SERIAL_NO).Distinct().ToList() ?? new List<string>();
                    skuCaseSerailList = lpnSerialList.Where(p => !skuSerialNoList.Contains(p.SERIAL_NO))
                        .ToList();

                }
                else
                {
                    skuLpnSerialList = baseRepository.GetByQuery<receipt_serial_detail>(p =>
                            p.SERIAL_NO == _jalvovikOptions.SERIAL_NO
                            && p.RECEIPT_ID == _jalvovikOptions.RECEIPT_ID);
                    // For a single serial, the same rows go through both receiving and
                    // inventory-serial creation.
                    skuCaseSerailList = skuLpnSerialList;
                }
            }

            //如果已经上架或者已经在收货中，那么就不允许进行收货
            var receivingSerialNoList = baseRepository.GetQueryableByQuery<receipt_serial_detail_history>(p => p.RECEIPT_ID == _jalvovikOptions.RECEIPT_ID).Select(p => p.SERIAL_NO).Distinct().ToList();

            skuLpnSerialList = skuLpnSerialList.Where(p => !receivingSerialNoList.Contains(p.SERIAL_NO)).ToList();
            if (skuLpnSerialList == null || !skuLpnSerialList.Any())
            {
                throw new BusinessException(C.R("根据序列号" + _jalvovikOptions.SERIAL_NO + "未查询到有效序列号"));
            }
            var receipt = baseRepository.Get<receipt>(p => p.RECEIPT_ID == _jalvovikOptions.RECEIPT_ID);
            var historyEditList =
                new List<ReceiptSerialDetailHistoryEditDTO>();
            foreach (var item in skuLpnSerialList)
            {
                var editDto =
                    new ReceiptSerialDetailHistoryEditDTO();
                WmsAutoMapper.Mapper.Map(item, editDto);
                editDto.LPN_ID = _jalvovikOptions.LPN_ID;
                editDto.OWNER_ID = receipt.OWNER_ID;
                historyEditList.Add(editDto);
            }

            if (historyEditList != null && historyEditList.Any())
            {
                var service = unity.Resolve<ReceiptSerialService>();
                // All serials are saved under the first row's SKU, which assumes one scan holds a
                // single SKU.
                service.SetProcessData(_jalvovikOptions.RECEIPT_ID, receipt.OWNER_ID, skuLpnSerialList.First().SKU_ID, false);
                service.SetProcessData(historyEditList);
                service.SaveReceiptSerialAndReceiving("NoSerialHistoryReceiving");
            }
            #endregion

            if (skuCaseSerailList == null || !skuCaseSerailList.Any())
            {
                return;
            }
            var lpnOrCaseSerialNoList = skuCaseSerailList?.Select(p => p.SERIAL_NO).Distinct().ToList();
            // Case-level serials that already exist in inventory are skipped, so rescanning does
            // not insert duplicates.
            var existSerialNoList = baseRepository.GetQueryableByQuery<inv_serial>(p =>
                lpnOrCaseSerialNoList.Contains(p.SERIAL_NO)).Select(s => s.SERIAL_NO).Distinct().ToList();
            if (existSerialNoList != null && existSerialNoList.Any())
            {
                skuCaseSerailList = skuCaseSerailList.Where(p => !existSerialNoList.Contains(p.SERIAL_NO)).ToList();
            }
            if (skuCaseSerailList == null || !skuCaseSerailList.Any())
            {
                return;
            }

            var caseHistoryEditList =
                new List<ReceiptSerialDetailHistoryEditDTO>();
            foreach (var item in skuCaseSerailList)
            {
                var editDto =
                    new ReceiptSerialDetailHistoryEditDTO();
                WmsAutoMapper.Mapper.Map(item, editDto);
                editDto.LPN_ID = _jalvovikOptions.LPN_ID;
                editDto.OWNER_ID = receipt.OWNER_ID;
                caseHistoryEditList.Add(editDto);
            }
            var invSerialList = new List<inv_serial>();
            WmsAutoMapper.Mapper.Map(caseHistoryEditList, invSerialList);
            invSerialList.ForEach(n =>
            {
                n.SERIAL_STATUS = CommonStatus.New;
                n.SERIAL_FROM = C.R("RF收货");
            });
            baseRepository.BatchInsert(invSerialList.ToArray());
            unitOfWork.Commit();
        }

        /// <summary>
        ///  详情收货
        /// </summary>
        public void DetailReceiving(List<receipt_detail> details, ReceiptDetailHistoryDto skuItem)
        {
            string receiptId = details.First().RECEIPT_ID;
            List<decimal> lineids = details.Select(s => s.LINE_ID).ToList();
            var lotList = baseRepository.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == receiptId);
            foreach (var detailitem in details)
            {
                _receivingProcessor.SetProcessData(detailitem);
                _receivingProcessor.Exceute(GenerateRecevingByDetails(detailitem, lotList.First(f => f.LINE_ID == detailitem.LINE_ID), skuItem));
                // The scanned quantity is spread across the receipt lines in order, and the loop
                // stops once it is used up. Each line must have a lot row, or First throws.
                if (skuItem.RECEIVED_QTY == 0) break;
            }
        }

        /// <summary>
        /// 通过详取收货明细
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="lotData"></param>
        /// <param name="skuItem"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> GenerateRecevingByDetails(receipt_detail detail, receipt_detail_lot lotData, ReceiptDetailHistoryDto skuItem)
        {
            var historyDto = _inboundfunction.GenerateReceiptDetailHistory(detail, lotData);
            // Each line takes at most its generated quantity. With 10 scanned and line quantities
            // of 6 and 8, line one takes 6 and line two takes 4.
            if (historyDto.RECEIVED_QTY > skuItem.RECEIVED_QTY)
            {
                historyDto.RECEIVED_QTY = skuItem.RECEIVED_QTY;
                skuItem.RECEIVED_QTY = 0;
            }
            else
            {
                skuItem.RECEIVED_QTY = CommonMethod.GetDecReduce(skuItem.RECEIVED_QTY, historyDto.RECEIVED_QTY);
            }

            // The scanned LPN and external lot override the generated values only when supplied.
            if (!CommonMethod.CheckIsNull(skuItem.LPN_ID))
            {
                historyDto.LPN_ID = skuItem.LPN_ID;
            }

            if (!CommonMethod.CheckIsNull(skuItem.EXTERNAL_LOT))
            {
                historyDto.EXTERNAL_LOT = skuItem.EXTERNAL_LOT;
            }

            return new List<ReceiptDetailHistoryEditDTO>() { historyDto };
        }


        #endregion rf备货拣货接口
    }
}
