/*
 * Confirms a pick of a quantity from one case for a shipping order, either at one location or
 * across all active locations of a location group, and runs it under a named lock. PickConfirm
 * checks locations, the case's inventory and the order's open stockup lines. It then splits the
 * quantity over those lines with BuildStockupPickDatas, stores the kitting value in the order's
 * SO_UDF8 and passes everything to ShippingStockupService to execute. Afterwards it sends
 * per-location dolly messages, and kitting messages from BuildKittingMessage once the order has
 * nothing left to pick. It commits the unit of work last.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.Framework.Core.Util;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.ServiceResult;
using Quantum.FrameWorkCore.BaseClass.ViewModel;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper.JsonHelperEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Authentication;
using SCM.WMS7.DTO.Customization.JALROTOR;
using SCM.WMS7.DTO.Customization.YK;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Get;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Master;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApiServicePassThrough;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.IOServiceMng.Helper;
using SCM.WMS7.Service.Common.InboundCommon;
using SCM.WMS7.Service.Common.MasterModel;
using SCM.WMS7.Service.Common.MqServiceMng;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Master;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Mobile.Quality;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 拣货、拣货装箱
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="caseId"></param>
        /// <param name="loc"></param>
        /// <param name="locGroup"></param>
        /// <param name="qty"></param>
        /// <param name="kitting">启停线信息 </param>
        public void PickConfirm(string orderId, string caseId, string loc, string locGroup, decimal qty, string kitting)
        {
            ch();
            void ch()
            {
                // The lock is keyed by the "Pick" function, the order id and the case id, with the
                // RetyThreeTimes condition, and is disposed when the using block ends.
                using (FunctionStatusProxyService.QuantumLockManagerProxy lockServices = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, caseId))
                {
                    //拣货、拣货装箱
                    cj();
                    void cj()
                    {
                        //加锁
                        lockServices.SetWhId(CommonMethod.GetWhGid(_unity));
                        // The warehouse id is set on the lock before Lock is called.
                        lockServices.Lock();
                        List<string> locs = new List<string>();
                        // With no location given, every active location with status OK in locGroup
                        // is a candidate, so one case can be picked across several locations.
                        if (string.IsNullOrEmpty(loc))
                        {
                            locs = _repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup && n.IS_ACTIVE == "Y" && n.STATUS == "OK").Select(n => n.LOC).ToList();
                        }
                        else
                        {
                            // An explicit location must exist as active with status OK, and its
                            // group fills an empty locGroup, which is later sent as DOLLY_CODE.
                            location locModel = _repo.Get<location>(n => n.LOC == loc && n.IS_ACTIVE == "Y" && n.STATUS == "OK");
                            if (locModel != null) loc = locModel.LOC;
                            else throw new BusinessException($"货位:{loc}在当前系统不存在");
                            if (string.IsNullOrEmpty(locGroup)) locGroup = locModel.LOC_GROUP;
                            locs.Add(loc);
                        }
                        //检查货位组是否有有效货位
                        if (!locs.Any()) throw new BusinessException($"货位组{locGroup},没有对应的货位");
                        //获取当前箱对应的库存信息
                        List<Model.Models.vinventory> vinventories = _unitofWork.DataContext.vinventory.AsNoTracking().Where(w => w.CASE_ID == caseId && locs.Contains(w.LOC)).ToList();
                        if (!vinventories.Any()) throw new BusinessException("未查询到箱号对应的库存信息".R());
                        // The SKU of the first inventory row decides which stockup lines match the
                        // case.
                        var skuId = vinventories.First().SKU_ID;
                        var validStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                        //校验备货信息是否到箱,可以拣货的数据
                        List<shipping_stockup_detail> nowStockupDatas = _repo.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == orderId && locs.Contains(q.LOC) && validStatus.Contains(q.STOCKUP_STATUS_SC) && q.SKU_ID == skuId && q.STOCKUP_QTY > q.PICKED_QTY);
                        if (!nowStockupDatas.Any()) throw new BusinessException("未查询到箱号对应的备货信息".R());
                        decimal? num = vinventories.Sum(n => n.AVAILABLE_QTY);
                        // Example: the case holds 10 available in these locations and qty is 12,
                        // so the pick is rejected.
                        if (num < qty) throw new BusinessException($"货位{string.Join(",", locs)},箱号{caseId},库存不足-{qty}");
                        num = nowStockupDatas.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
                        if (num < qty) throw new BusinessException($"拣货数量大于备货数量");
                        // Besides returning the pick rows, this raises PICKED_QTY on the
                        // nowStockupDatas entries themselves.
                        var stockupPickDatas = BuildStockupPickDatas(nowStockupDatas, caseId, qty);
                        ShippingStockupService _ssService = _unity.Resolve<ShippingStockupService>();
                        _ssService.SetOrder(orderId);
                        var orderUdf = _ssService.CacheOrderRelatedData.GetUdf();
                        // The kitting value is written to the cached order UDF, where
                        // BuildKittingMessage reads it as SO_UDF8.
                        orderUdf.SO_UDF8 = kitting;
                        var order = _ssService.CacheOrderRelatedData.GetOrder();
                        _ssService.SetStockupPickDatas(stockupPickDatas, vinventories);
                        _ssService.StockupExecMain();
                        //判断当前货位是否已无待拣数据
                        if (!_repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == orderId && locs.Contains(n.LOC) && n.STOCKUP_QTY - n.PICKED_QTY > 0).Any())
                        {
                            List<DollyBusinessHandleDTO> dollyBusinessHandleDTOs = new List<DollyBusinessHandleDTO>();
                            // The order is not a filter here: UDF1 is "Y" for a location that
                            // still holds any positive inventory.
                            var orderVinventories = _unitofWork.DataContext.vinventory.AsNoTracking().Where(w => locs.Contains(w.LOC) && w.INV_QTY > 0).ToList();
                            foreach (string locItem in locs)
                            {
                                dollyBusinessHandleDTOs.Add(new DollyBusinessHandleDTO()
                                {
                                    TASK_TYPE = "PB",
                                    END_AREA = "",
                                    DOLLY_CODE = locGroup,
                                    TASK_ID = orderId + "^" + locItem + "^" + "SU",
                                    UDF1 = orderVinventories.Any(n => n.LOC == locItem) ? "Y" : "N",
                                });
                            }

                            DollyBusinessHandle(dollyBusinessHandleDTOs);
                        }
                        // This check is summed over the whole order, not just these locations, and
                        // triggers the kitting messages only when the remainder is zero.
                        if (_repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == orderId).Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) == 0)
                        {
                            var dtos = BuildKittingMessage(orderUdf, GetTaskType(order.ORDER_TYPE_SC));
                            DollyBusinessHandle(dtos);
                        }
                        //更新波次状态
                        if (!string.IsNullOrEmpty(order.WAVE_ID))
                            _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", order.WAVE_ID, CommonMethod.GetWh(_unity), _unity);
                        // Stock, UDF, dolly and wave changes are committed together, while the
                        // lock is still held.
                        _unitofWork.Commit(true);
                    }
                }
            }
        }

        /// <summary>
        /// Builds kitting messages from SO_UDF8, which holds one dolly code or two separated by
        /// '|', and pairs them by index with production lines from SO_UDF5. For one code it sends
        /// one message using the first UDF5 segment. For example, UDF8 "D1|D2" with UDF5 "L1|L2"
        /// gives (D1,L1) and (D2,L2). UDF5 "L1" gives both dollies L1, and an empty UDF5 becomes
        /// "|", giving two empty lines.
        /// </summary>
        List<DollyBusinessHandleDTO> BuildKittingMessage(Model.Models.shipping_udf orderUdf, string taskType)
        {
            string? udf8 = orderUdf.SO_UDF8;
            var dollys = udf8.Split('|');
            List<DollyBusinessHandleDTO> handleDTOs = new List<DollyBusinessHandleDTO>();
            if (dollys.Length == 1)
            {
                handleDTOs.Add(new DollyBusinessHandleDTO()
                {
                    TASK_TYPE = taskType,
                    PRODUCTION_LINE = (orderUdf.SO_UDF5 ?? "").Split('|')[0],
                    DOLLY_CODE = udf8,
                    TASK_ID = orderUdf.SHIPPING_ORDER_ID + "^" + udf8 + "^" + taskType
                });
                return handleDTOs;
            }
            else if (dollys.Length == 2)
            {
                var productions = ((string.IsNullOrEmpty(orderUdf.SO_UDF5) ? "|" : orderUdf.SO_UDF5).Split('|')).ToList();
                // Three or more production lines cannot be paired with two dollies.
                if (productions.Count() > 2) throw new BusinessException($"{string.Join("|", productions)},数据错误");
                // A single production line is reused for the second dolly.
                if (productions.Count() == 1) productions.Add(orderUdf.SO_UDF5);
                for (int i = 0; i < dollys.Length; i++)
                {
                    handleDTOs.Add(new DollyBusinessHandleDTO()
                    {
                        TASK_TYPE = taskType,
                        PRODUCTION_LINE = productions[i],
                        DOLLY_CODE = dollys[i],
                        TASK_ID = orderUdf.SHIPPING_ORDER_ID + "^" + dollys[i] + "^" + taskType
                    });
                }
                return handleDTOs;
            }
            else
            {
                // Three or more dolly codes are rejected.
                throw new BusinessException($"{udf8},参数错误");
            }
        }

        /// <summary>
        /// Spreads pickQty greedily over the stockup lines in list order. Each line takes up to its
        /// open quantity, and PICKED_QTY on the source lines rises by the same amount. For example,
        /// open quantities 3 and 5 with pickQty 4 yield rows of 3 and 1. The caller has already
        /// checked that the open total covers pickQty.
        /// </summary>
        List<shipping_stockup_detail> BuildStockupPickDatas(List<shipping_stockup_detail> nowStockupDatas, string caseId, decimal pickQty)
        {
            var returnDatas = new List<shipping_stockup_detail>();
            foreach (var item in nowStockupDatas)
            {
                var newItem = new shipping_stockup_detail();
                // Extend(item) is applied to the new row before CASE_ID and the quantities are
                // overridden.
                newItem.Extend(item);
                newItem.CASE_ID = caseId;
                var availableQty = CommonMethod.GetDecReduce(item.STOCKUP_QTY, item.PICKED_QTY);
                if (pickQty >= availableQty)
                {
                    newItem.PICKED_QTY = availableQty;
                    item.PICKED_QTY += availableQty;
                    pickQty -= availableQty;
                }
                else
                {
                    newItem.PICKED_QTY = pickQty;
                    item.PICKED_QTY += pickQty;
                    pickQty = 0;
                }
                // Each returned row carries only the quantity picked now, as both its stockup and
                // its picked amount.
                newItem.STOCKUP_QTY = newItem.PICKED_QTY;
                // Lines that receive nothing are not returned.
                if (newItem.PICKED_QTY > 0)
                    returnDatas.Add(newItem);
                // Stops as soon as the requested quantity is used up, so later lines stay
                // untouched.
                if (pickQty == 0) break;
            }
            return returnDatas;
        }
    }
}
