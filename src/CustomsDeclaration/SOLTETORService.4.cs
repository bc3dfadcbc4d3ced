using System;
using Autofac;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.Lite;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Core.DefinedCodeType;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Redis;
using Quantum.FrameWorkCore.Code;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.Contract.WMS7.DTO.Query;
using System.Net.Http;
using DTO.WMSServices;
using SCM.Contract.WMS7.IService.IFileParse;
using Quantum.Framework.Core.SearchField;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Processor;
using SCM.Contract.TMS7.IService.ITMSValue;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Uow;
using RelationalDatabaseFacadeExtensions = Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions;
using SCM.Contract.Configration.IService.IServiceMethods;
using SCM.Contract.Common.DTO.RedisPubSub;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///     直接匹配海关(标准)服务
    /// </summary>
    public partial class SOLTETORService : BaseService, SCM.WMS7.Service.IService.IYLLYService
    {
#if CANNOT_COMPILE // never called; its inputs (_orderId/_lpnId/_loc/_pickInfo/_canPickStatus, set by the IYLLYService.SetParam forms nobody wrote) and the checks it runs (CheckOrderExist/CheckOrderStaus/CheckOrderDetailExist/CheckCanPickOrderDetail...) are written nowhere in the tree
        public bool Pick()
        {
            CheckPickInfoVaild(); //检查拣配数据合法性
            CheckOrderExist();
            CheckOrderStaus(); //检查订单作业状态是否允许拣配
            CheckOrderDetailExist();

            CheckCanPickOrderDetail();//检查订单明细是否存在

            //订单明细总拣配数是否超过总订单数量
            CheckTotalPickQty();
            //订单明细拣配数是否超过当前明细可匹配库存数量
            CheckInvQty();

            decimal? finalResult = CanPickOrderDetail.Sum(g => g.ORDER_QTY);

            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var processOption = new ShippingOrderOptions
                    {
                        IsNotReloadDetail = true
                    };

                    foreach (var item1 in CanPickOrderDetail.GroupBy(g => g.SHIPPING_ORDER_ID))
                    {
                        // Declared per order, so each UpdateOrderInfo call receives the totals of
                        // the current order only.
                        decimal allocatedSum = 0;
                        decimal pickedSum = 0;
                        var tempStockupDetail = new List<shipping_pick_detail>();
                        foreach (var item in item1)
                        {
                            _allocationProc.SetProcessData(item.SHIPPING_ORDER_ID, item.LINE_ID);
                            _allocationProc.SetOptions(processOption);

                            var allocateDto = new List<ShippingPickDetailQueryDTO>(); //记录本次分配的待拣配数据
                            //当前明细满足整数倍的拣货量
                            decimal remainingQty = item.ORDER_QTY - item.PICKED_QTY - item.REVIEWED_QTY - item.SHIPPED_QTY ?? 0;
                            foreach (var spi in _pickInfo.Where(p => p.SKU_ID == item.SKU_ID)) //遍历外部传入拣配信息数据
                            {
                                var pickQty = spi.PICK_QTY; // 当前拣配指令的实际拣配数量，不知道发生几次明细拆分匹配到哪个行项目
                                // ToList snapshots the rows that have stock now, while
                                // AVAILABLE_QTY is reduced on the same shared objects, so later
                                // lines and SKUs see what earlier lines already took.
                                foreach (var inventory in Vinventoies.Where(i => i.AVAILABLE_QTY > 0).ToList())
                                {
                                    decimal? sumQty = inventory.AVAILABLE_QTY;
                                    // When the instruction covers the whole location, the location
                                    // is drained and the rest carries on to the next one;
                                    // otherwise the location gives exactly what is left of the
                                    // instruction, e.g. pick 5 from 8 available leaves 3 there and
                                    // 0 to pick.
                                    if (pickQty >= sumQty)
                                    {
                                        pickQty = CommonMethod.GetDecReduce(new decimal?[] { pickQty, sumQty }); //可用为0情况,计算相减会出现0.0001差值
                                    }
                                    else
                                    {
                                        sumQty = pickQty;
                                        pickQty = 0;
                                    }

                                    inventory.AVAILABLE_QTY = CommonMethod.GetDecReduce(new decimal?[] { inventory.AVAILABLE_QTY, sumQty });

                                    // One number is drawn per location used, even if the row later
                                    // ends up with a zero quantity.
                                    string id = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                                    ShippingPickDetailQueryDTO temp = new ShippingPickDetailQueryDTO();
                                    // Copies the inventory row's fields first, so the explicit
                                    // assignments after it override anything with the same name.
                                    temp.Extend(inventory);
                                    temp.WH_ID = _whModel.WH_GID;
                                    temp.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                                    temp.ORDER_LINE_ID = item.LINE_ID;
                                    temp.ORDER_STATUS_SC = OrderStatus.New.ToString();
                                    temp.OWNER_ID = item.OWNER_ID;
                                    temp.SKU_ID = item.SKU_ID;
                                    temp.SKU_NAME = item.SKU_NAME;
                                    temp.ALLOCATED_QTY = sumQty ?? 0; //本次未拣配转实际拣配即为当前拣配指令数
                                    temp.PACK_ID = _allocationProc.Detail.PACK_ID;
                                    temp.PACK_QTY = item.PACK_QTY ?? 0;
                                    temp.UOM_ID = _allocationProc.Detail.UOM_ID;
                                    temp.EA_UOM_ID = _allocationProc.Detail.EA_UOM_ID;
                                    temp.LPN_ID = _lpnId;
                                    temp.PICK_ID = id;
                                    allocateDto.Add(temp);
                                    // The instruction is decremented in place on the shared
                                    // _pickInfo list, so a later order line with the same SKU only
                                    // sees what is left of it.
                                    spi.PICK_QTY = CommonMethod.GetDecReduce(new decimal?[] { spi.PICK_QTY, sumQty }); //补齐时,为0情况,计算相减会出现0.0001差值
                                    remainingQty = CommonMethod.GetDecReduce(new decimal?[] { remainingQty, sumQty });
                                    finalResult = CommonMethod.GetDecReduce(new decimal?[] { finalResult, sumQty }); //补齐时,为0情况,计算相减会出现0.0001差值
                                    // Moves on to the next instruction once this one is used up or
                                    // the line needs no more; the outer check below stops the line
                                    // once it is full.
                                    if (pickQty == 0 || remainingQty == 0) break;
                                }

                                if (remainingQty == 0) break;
                            }

                            //预配，当匹配不够(少于外部传入拣配信息数据,上一步会自动剔除已经匹配拣配的数据)
                            //出现多次掉用预配接口原因：    
                            //1、订单明细只能匹配到部分指令数的库位,可分次预配
                            //2、拣配数据量大,需要逐步预配，优化传入分批预配拣配指令数
                            //3、行项目明细SKU数量大,拣配指令数充足
                            _allocationProc.ManualExceute(allocateDto);
                            allocatedSum += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;
                            // The pick step is built from the order and line loaded by the
                            // allocation step, so it must run after ManualExceute on
                            // _allocationProc.
                            _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                            // Wave status is not updated per line; it is done once by
                            // UpdateWaveStatus after the transaction.
                            _pickProc.UpdateWave = false;
                            _pickProc.HasStockup = false;
                            _pickProc.SetOptions(processOption);
                            _pickProc.IgnoreStatus(); //忽略单据状态【内部使用】（确认拣配）
                            _pickProc.ManualExceute(_allocationProc.PickDetails);
                            pickedSum += _pickProc.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;
                            tempStockupDetail.AddRange(_pickProc.PickDetails);

                            // Stops taking further lines of this order as soon as all supplied
                            // instructions are used up; untouched lines are left as they are.
                            if (!_pickInfo.Any(p => p.PICK_QTY > 0)) break;
                        }

                        //更新订单信息（分配数量）
                        _allocationProc.UpdateOrderInfo(allocatedSum, 0);
                        _pickProc.UpdateOrderInfo(pickedSum);
                        // Runs the batched SQL collected by both processors before the pick rows
                        // are added and committed, so header updates and detail rows go in the
                        // same Commit.
                        ProceExecuteSqlCommand();
                        if (tempStockupDetail.Any()) _unitofWork.DataContext.shipping_pick_detail.AddRange(tempStockupDetail);

                        //事物提交当前合并后的拣配信息数据，避免大数据后续提交失败全部回滚
                        _unitofWork.Commit();

                        //item1循环完成后，执行将订单头状态分配的逻辑
                        _pickProc.UpdateOrderStatus();
                        _unitofWork.Commit();
                        // Same rule for orders: once no instruction quantity remains, later orders
                        // are not processed.
                        if (!_pickInfo.Any(p => p.PICK_QTY > 0)) break;
                    }

                    _unitofWork.Commit(); //提交
                    tran.Commit();
                    try
                    {
                        // Called only after tran.Commit; a failure here is only logged, so the
                        // picks stay committed even if the order system is not notified.
                        _pickProc.SendMessageToOMS();
                    }
                    catch (Exception exc)
                    {
                        LogEx.LogInfo(exc.Message ?? "");
                    }
                }
                catch (Exception exc)
                {
                    tran.Rollback();
                    // Rethrows after rollback; nothing after the transaction, including
                    // UpdateWaveStatus, runs on failure.
                    throw exc;
                }
            }


            //更新波次状态【事物外避免影响配分事物】
            UpdateWaveStatus();

            // Only true when every order quantity was matched by a pick instruction; e.g.
            // ORDER_QTY totals 10 and picks consumed 10, finalResult reaches 0.
            return finalResult == 0;
        }
#endif

#if CANNOT_COMPILE // never called; its inputs (_orderId/_lpnId/_loc/_pickInfo/_canPickStatus, set by the IYLLYService.SetParam forms nobody wrote) and the checks it runs (CheckOrderExist/CheckOrderStaus/CheckOrderDetailExist/CheckCanPickOrderDetail...) are written nowhere in the tree
        public void StockupPick()
        {
            CheckPickInfoVaild(); //检查拣配数据合法性
            CheckOrderExist();
            CheckOrderStaus(); //检查订单作业状态是否允许拣配
            CheckOrderDetailExist();
            CheckCanPickOrderDetail();        //检查订单明细是否存在
            CheckTotalPickQty();    //订单明细总拣配数是否超过总订单数量
            CheckInvQty(); //订单明细拣配数是否超过当前明细可匹配库存数量
            // The stock-up tasks must exist before BuildPickByStockup turns them into allocation
            // rows.
            BuildStockupDetailProcess(); //构建补货任务
            var stockupDetailDto = BuildPickByStockup();

            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var processOption = new ShippingOrderOptions
                    {
                        IsNotReloadDetail = true
                    };

                    foreach (var item1 in CanPickOrderDetail.GroupBy(g => g.SHIPPING_ORDER_ID))
                    {

                        decimal allocatedSum = 0;
                        decimal pickedSum = 0;
                        var tempStockupDetail = new List<shipping_pick_detail>();

                        foreach (var item in item1)
                        {

                            _allocationProc.SetProcessData(item.SHIPPING_ORDER_ID, item.LINE_ID);
                            _allocationProc.SetOptions(processOption);

                            var allocateDto = stockupDetailDto.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID).ToList(); //记录本次分配的待拣配数据
                            // Ends the whole order's line loop at the first line with no stock-up
                            // rows, so later lines of the same order are skipped even if they have
                            // rows.
                            if (!allocateDto.Any()) break;
                            _allocationProc.ManualExceute(allocateDto);
                            allocatedSum += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;
                            _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                            _pickProc.UpdateWave = false;
                            // Unlike Pick, these picks are marked as coming from stock-up.
                            _pickProc.HasStockup = true;
                            _pickProc.SetOptions(processOption);
                            _pickProc.IgnoreStatus();  //忽略单据状态【内部使用】（确认拣配）
                            _pickProc.ManualExceute(_allocationProc.PickDetails);
                            pickedSum += _pickProc.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;
                            tempStockupDetail.AddRange(_pickProc.PickDetails);

                        }

                        //更新订单信息（分配数量）
                        _allocationProc.UpdateOrderInfo(allocatedSum, 0);
                        _pickProc.UpdateOrderInfo(pickedSum);
                        ProceExecuteSqlCommand();
                        if (tempStockupDetail.Any()) _unitofWork.DataContext.shipping_pick_detail.AddRange(tempStockupDetail);

                        //事物提交当前合并后的拣配信息数据，避免大数据后续提交失败全部回滚
                        _unitofWork.Commit();

                        //item1循环完成后，执行将订单头状态分配的逻辑
                        _pickProc.UpdateOrderStatus();
                        _unitofWork.Commit();

                    }

                    _unitofWork.Commit(); //提交                   
                    tran.Commit();
                    try
                    {
                        _pickProc.SendMessageToOMS();
                    }
                    catch (Exception exc)
                    {
                        LogEx.LogInfo(exc.Message ?? "");
                    }
                }
                catch (Exception exc)
                {
                    tran.Rollback();
                    throw exc;
                }
            }

            //更新波次状态【事物外避免影响配分事物】
            UpdateWaveStatus();
        }
#endif

        private void ProceExecuteSqlCommand()
        {
            //执行最后的批量SQL -- 暂时合并:将订单主表分开计算,单据明细/波次/托盘一起提交
            if (CommonMethod.GetDatabaseType(_unity) == "ORACLE")
            {
                //分配单主表
                if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                {
                    string[] order_sqlstr = _allocationProc.ExecSqlStr.Split(';');
                    foreach (string orderStr in order_sqlstr)
                    {
                        if (!string.IsNullOrEmpty(orderStr))
                            RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(_unitofWork.DataContext.Database, orderStr);
                    }
                }

                //拣货单主表
                if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                {
                    string[] order_sqlstr = _pickProc.ExecSqlStr.Split(';');
                    foreach (string orderStr in order_sqlstr)
                    {
                        if (!string.IsNullOrEmpty(orderStr))
                            RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(_unitofWork.DataContext.Database, orderStr);
                    }
                }
            }
            else
            {
                //分配单主表
                if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr)) RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(_unitofWork.DataContext.Database, _allocationProc.ExecSqlStr);
                //拣货单主表
                if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr)) RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(_unitofWork.DataContext.Database, _pickProc.ExecSqlStr);
            }
        }




        public List<v_shipping_detail_list> SearchShippingDetails(SearchParameters searchParameters)
        {
            // Returns only the page described by searchParameters, not every matching row.
            return _repo.GetByPage<v_shipping_detail_list>(searchParameters).ToList();
        }

        /// <summary>
        /// 查询库存记录
        /// </summary>
        /// <param name="searchParameters"></param>
        public List<vinventory> SearchVinventory(SearchParameters searchParameters)
        {
            return _repo.GetByPage<vinventory>(searchParameters).ToList();
        }
        public List<shipping_stockup_detail> SearchShippingStockupDetails(SearchParameters searchParameters)
        {
            return _repo.GetByPage<shipping_stockup_detail>(searchParameters).ToList();
        }

        public List<shipping_pick_detail> SearchShippingPickDetails(SearchParameters searchParameters)
        {
            return _repo.GetByPage<shipping_pick_detail>(searchParameters).ToList();
        }
    }
}
