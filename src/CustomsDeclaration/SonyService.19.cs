/*
 * Handles shipping-side work around kits, load orders and print details. It rewrites a load
 * order's carton type onto its detail lines and shipping containers, and flags waves whose orders
 * have lot rows with a LOT_ATTR01 value. It picks the components of a kit into a shipping
 * container under locks and a transaction, and pages print-detail records. The members share
 * _repo, _unitofWork and _unity. GetPrintDetail reads _order, _skuId and _caseId and fills
 * _printDetails, which CheckPrindDetail and CheckScanQty then read, so it has to run before either
 * check.
 */
using Quantum.Applications;
using System;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Ids;
using SCM.Contract.Cloud.WmsApi;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Util;
using SCM.WMS7.Handler.Common;
using SCM.WMS7.Handler.Inbound;
using SCM.WMS7.Handler.Outbound;
using SCM.WMS7.Handler.Report;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Data;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Master;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Third;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {

        /// <summary>
        /// Work context used to resolve services, build ShippingContainerService and task contexts,
        /// and supply the warehouse id through CommonMethod.GetWhGid.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository behind every read and query here; it starts as null, so it must be set before
        /// any method runs.
        /// </summary>
        private CrudRepositoryBase _repo=null;
        /// <summary>
        /// Its DataContext opens the database transactions that wrap each Commit call below.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork = null;
        /// <summary>
        /// Order whose EXTERNAL_ORDER_ID filters print details in GetPrintDetail, so it must be
        /// non-null before that call.
        /// </summary>
        private shipping_order _order = null;
        /// <summary>
        /// Component rows of the kit being picked; each call to ShippingContainerSuitPickAttach
        /// replaces them.
        /// </summary>
        private List<bom_detail> _bomDetailList = null;
        /// <summary>
        /// In the shown code this id appears only in error messages.
        /// </summary>
        private string _orderId = "";
        private string _skuId = "";
        private List<do_print_detail> _printDetails = null;
        /// <summary>
        /// Compared against DETAIL_UDF11 when print details are loaded.
        /// </summary>
        private string _caseId = "";
        /// <summary>
        /// A value of zero is reported as a failed serial-number parse in CheckScanQty.
        /// </summary>
        private int _scanQty = 0;


        /// <summary>
        /// 装车单修改箱型
        /// </summary>
        /// <param name="loadId">装车ID</param>
        /// <param name="shippingContainerCartonTypeList">集装箱装箱类型列表</param>
        public void UpdateLoadOrderCartonType(string loadId, List<ShippingContainerCartonTypeDTO> shippingContainerCartonTypeList)
        {
            var loadOrder = _repo.GetByID<load_order>(loadId);
            if (loadOrder == null)
            {
                throw new BusinessException(C.R("装车单" + loadId + ",数据不存在或已删除"));
            }
            // Only New, Load and PartLoad statuses pass; any other status stops the update before
            // anything is read or written.
            if (!new List<int>() { LoadOrderStatus.New, LoadOrderStatus.Load, LoadOrderStatus.PartLoad }.Contains(Convert.ToInt32(loadOrder.LOAD_STATUS)))
            {
                throw new BusinessException(C.R("只有开放、部分装车、装车状态的装车单才允许执行容器绑定操作"));
            }
            //校验箱型码
            var containerIds = shippingContainerCartonTypeList.Select(n => n.CONTAINER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            if (containerIds.Count == 0)
            {
                throw new BusinessException(C.R("箱型没有输入,不需要更新"));
            }
            var containers = _repo.GetByQuery<container>(n => containerIds.Contains(n.CONTAINER_ID));
            // The distinct ids are compared with the rows found, so a shorter result means some
            // ids have no container record; Except names exactly those ids.
            if (containerIds.Count != containers.Count)
            {//表示有无效的箱型
                var effectContainerIds = containers.Select(n => n.CONTAINER_ID).ToList();
                var invalidContainerIds = containerIds.Except(effectContainerIds).ToList();
                throw new BusinessException(C.R("箱型" + string.Join(",", invalidContainerIds) + ",不存在"));
            }
            // Only containers on this load's detail lines are updated, so input entries for other
            // shipping containers are ignored.
            var loadDetails = _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId);
            var shippingContainerIds = loadDetails.Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            var shippingContainers = _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var shippingContreId in shippingContainerIds)
                    {
                        // When the input repeats a shipping container, the first entry wins; an
                        // entry with a blank CONTAINER_ID leaves that container unchanged.
                        var cartonType = shippingContainerCartonTypeList.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == shippingContreId);
                        if (cartonType != null && !string.IsNullOrEmpty(cartonType.CONTAINER_ID))
                        {
                            // Every detail line of the container gets the carton type in LOD_UDF1,
                            // and the container record gets it in SCONTAINER_UDF4.
                            loadDetails.Where(n => n.SHIPPING_CONTAINER_ID == shippingContreId).ToList().ForEach(n => n.LOD_UDF1 = cartonType.CONTAINER_ID);
                            var shippingContainer = shippingContainers.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == shippingContreId);
                            if (shippingContainer != null)
                            {
                                shippingContainer.SCONTAINER_UDF4 = cartonType.CONTAINER_ID;
                            }
                        }
                    }
                    // Changes are saved and then committed; any failure rolls back and is rethrown
                    // as a BusinessException carrying only the message.
                    _unitofWork.Commit(true);
                    tran.Commit();
                } catch (Exception e)
                {
                    tran.Rollback();
                    throw new BusinessException(e.Message ?? "");
                }
            }
          


        }

        /// <summary>
        /// 波次界面-批量捡货自动分配存在码单的拣货单
        /// </summary>
        /// <param name="waveQueryDtoList"></param>
        public List<WaveQueryDTO> CalcWaveHasSuit(List<WaveQueryDTO> waveQueryDtoList)
        {
            // A null or empty input is returned unchanged.
            if (waveQueryDtoList == null || !waveQueryDtoList.Any())
            {
                return waveQueryDtoList;
            }
            var waveIds = waveQueryDtoList.Select(p => p.WAVE_ID).Distinct().ToList();
            //一次性获取所有出库单、拣货单
            Dictionary<string, List<string>> waveOrderIdsDict = _repo.GetByQuery<wave_detail>(p => waveIds.Contains(p.WAVE_ID)).GroupBy(g => g.WAVE_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());

            List<string> shippingOrderIds = waveOrderIdsDict.Values.SelectMany(p => p).ToList();
            // Lot rows for all orders are loaded at once and then filtered per wave in memory,
            // which avoids one query per wave.
            var allLots = _repo.GetByQuery<shipping_detail_lot>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID));

            foreach (var wave in waveQueryDtoList)
            {
                // The flag is reset first, so a wave becomes true only when at least one lot row
                // of its orders has a non-empty LOT_ATTR01.
                wave.IS_HAVE_SUIT = false;
                if (waveOrderIdsDict.ContainsKey(wave.WAVE_ID))
                {
                    var tempIds = waveOrderIdsDict[wave.WAVE_ID];
                    var lots = allLots.Where(p => tempIds.Contains(p.SHIPPING_ORDER_ID));
                    if (lots != null && lots.Any())
                    {
                        var suit = lots.Any(h => !string.IsNullOrEmpty(h.LOT_ATTR01));
                        if (suit)
                        {
                            wave.IS_HAVE_SUIT = true;
                        }
                    }
                }
            }
            // The same list instance is returned, with its flags set in place.
            return waveQueryDtoList;
        }

        /// <summary>
        /// 发货容器关联整箱码单拣货
        /// </summary>
        /// <param name="shippingContainerId">发货容器ID</param>
        public void ShippingContainerSuitPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId)
        {
            _bomDetailList = _repo.GetByQuery<bom_detail>(p => p.OWNER_ID == pickSku.OwnerID && p.SKU_ID == pickSku.SkuId);
            CheckBomDetailExist(_bomDetailList);//检查下这个套件是否已经维护了子件


            var needPickSkus = new List<ShippingContainerPickSkuDTO>();
            //按照子件 循环找到符合条件的 出库明细码单行
            var lineIds = _repo.GetQueryableByQuery<shipping_detail_lot>(p => p.SHIPPING_ORDER_ID == shippingOrderId && !string.IsNullOrEmpty(p.LOT_ATTR01) && p.LOT_ATTR01 == pickSku.SkuId, false).Select(p => p.LINE_ID).Distinct().ToList();

            var shippingPickDetailies = _repo.GetByQuery<shipping_pick_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(p.ORDER_LINE_ID.Value)).ToList();
            foreach (var bomItem in _bomDetailList)
            {
                // Each component quantity is BOM_QTY times the kit quantity, so BOM_QTY 2 with a
                // kit Qty of 3 gives 6.
                var comPqty = bomItem.BOM_QTY * pickSku.Qty;
                var pickSkuDto = new ShippingContainerPickSkuDTO();
                pickSkuDto.OwnerID = pickSku.OwnerID;
                pickSkuDto.SkuId = bomItem.COMPONENT_SKU_ID;
                pickSkuDto.Qty = comPqty;

                //添加对应套件的OrderLineId
                var tempIds = shippingPickDetailies.Where(p => p.MATERIAL_SKU_ID == bomItem.COMPONENT_SKU_ID).Select(p => p.PICK_DETAIL_GID.ToString()).ToList();
                // If any component lacks a pick detail, the call stops before any lock or
                // transaction is taken.
                if (tempIds == null || !tempIds.Any())
                {
                    throw new BusinessException(C.R("主件[" + pickSku.SkuId + "]子件[" + bomItem.COMPONENT_SKU_ID + "]订单" + shippingOrderId + "未找到符合条件的拣货明细"));
                }
                // PickIds holds the PICK_DETAIL_GID strings of pick details whose MATERIAL_SKU_ID
                // is this component.
                pickSkuDto.PickIds = tempIds;
                needPickSkus.Add(pickSkuDto);
            }
            // The review lock is taken and its manager disposed before the pick lock below is
            // acquired; a lock failure stops the pick.
            ShippingContainerAllReviewLock(shippingContainerId);
            string description = string.Empty;
            // Builds the lock description, for example "LPN:L1,ToLPN:L2,", from whichever of the
            // two values are present.
            if (pickSku != null)
            {
                if (!string.IsNullOrEmpty(pickSku.LPN))
                {
                    description = description + "LPN:" + pickSku.LPN + ",";
                }
                if (!string.IsNullOrEmpty(pickSku.ToLPN))
                {
                    description = description + "ToLPN:" + pickSku.ToLPN + ",";
                }

            }
            var containerService = new ShippingContainerService(_unity);
            // The pick lock is keyed on "ShippingContainerPick" plus the container id, and Lock is
            // called only when that id is non-empty.
            using (var lockMgr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, pickSku?.SkuId, shippingOrderId, description))
            {
                lockMgr.SetWhId(CommonMethod.GetWhGid(_unity));
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    lockMgr.Lock();
                }
                using (var qAtom = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", shippingContainerId, null, 10))
                {
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The atomic cache on the same key is initialised and incremented
                            // inside the try, so a failure here also rolls back.
                            qAtom.Init(shippingContainerId, null, 5);
                            qAtom.SetWhId(CommonMethod.GetWhGid(_unity)); // 设置仓库
                            qAtom.Increment();

                            // For each component, the container service is reset to this container
                            // and customer. Its pick scope is every order of the wave when waveId
                            // is given, otherwise the single order. The container is then attached
                            // and the component picked.
                            foreach (var skuQty in needPickSkus)
                            {
                                containerService.SetData(shippingContainerId, customerId);
                                if (!string.IsNullOrEmpty(waveId))
                                {
                                    var pickOrderIds = _unity.Resolve<IShippingWaveService>()
                                        .GetDetails(waveId)
                                        .Select(n => n.SHIPPING_ORDER_ID).ToList();
                                    containerService.SetPickShippingOrderIds(pickOrderIds);
                                }
                                else if (!string.IsNullOrEmpty(shippingOrderId))
                                {
                                    containerService.SetPickShippingOrderIds(new List<string>() { shippingOrderId });
                                }
                                containerService.OnlyAttachContainer();
                                containerService.Pick(skuQty, false);
                            }
                            // The container operation is logged after all picks and before the
                            // commit.
                            IShippingOperationService ShippingOperationService = _unity.Resolve<IShippingOperationService>();
                            ShippingOperationService.AddOperationInfoNew(
                                   new List<string>() { shippingContainerId },
                                   string.Empty,
                                   "WebApiService_000229",
                                   "{1}:{2}",
                                "WebApiService_000246,WebApiService_000247",
                                "SHIPPING_CONTAINER",
                                CommonMethod.GetWhGid(_unity)
                                );
                            ShippingOperationService.InsertOperation(null);
                            tran.Commit();

                            // Volume and weight are recalculated only after the commit, on a
                            // started task that this method does not wait for.
                            var task = new TaskContextWithWh(_unity);//处理重算集装箱称重和材积
                            new ScopedTask(() =>
                            {
                                //重算材积
                                ShippingContainersByContainerBusiness.NewInstance(task).CalThradHandle(new List<ShippingContainer>() { new ShippingContainer() { SHIPPING_CONTAINER_ID = shippingContainerId } });
                                //重算重量
                                ShippingContainersByWeightBusiness.NewInstance(task).CalThradHandle(new List<ShippingContainer>() { new ShippingContainer() { SHIPPING_CONTAINER_ID = shippingContainerId } });
                            }).Start();
                        }
                        catch (Exception e)
                        {
                            // A failed rollback is only logged at debug level, so the caller still
                            // receives the original exception.
                            try
                            {
                                tran.Rollback();
                            }
                            catch (Exception ex2)
                            {
                                LogEx.LogDebug(ex2.Message);
                            }
                            throw e;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 发货容器操作加全局锁
        /// </summary>
        /// <param name="shippingContainerId"></param>
        private void ShippingContainerAllReviewLock(string shippingContainerId)
        {
            // Acquires a lock keyed on "ShippingContainerAllReview" and the container id, with one
            // retry, an expire time of 10 and the related condition set.
            using (var lockMgr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                try
                {
                    lockMgr.SetWhId(CommonMethod.GetWhGid(_unity));
                    lockMgr.SetExpireTime(10);
                    lockMgr.SetRelatedCondition(true);
                    lockMgr.Lock();
                }
                catch (Exception ex)
                {
                    // A failure to lock propagates to ShippingContainerSuitPickAttach, which then
                    // stops before picking.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 查询打印交付关系明细数据
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public List<DoPrintDetailQueryDTO> SearchDoPrintDetail(SearchParameters searchParam)
        {
           // Loads one page of print-detail rows according to searchParam and maps them to query
           // DTOs.
           return WmsAutoMapper.Mapper.Map<List<do_print_detail>, List<DoPrintDetailQueryDTO>>(_repo.GetByPage<do_print_detail>(searchParam).ToList(), new List<DoPrintDetailQueryDTO>());
        }

        /// <summary>
        /// 查询打印关系明细数据
        /// </summary>
        private void GetPrintDetail()
        {
            // Matches rows on the order's external id, the SKU, and DETAIL_UDF11 equal to the case
            // id.
            _printDetails = _repo.GetByQuery<do_print_detail>(n => n.EXTERNAL_ORDER_ID == _order.EXTERNAL_ORDER_ID && n.SKU_ID == _skuId && n.DETAIL_UDF11 == _caseId);
        }
        /// <summary>
        /// 校验打印明细数据
        /// </summary>
        private void CheckPrindDetail()
        {
            // An empty match stops processing, so the quantity check never runs on an empty list.
            if (!_printDetails.Any())
            {
                throw new BusinessException(C.R("订单" + _orderId + ",箱号" + _caseId + ",货品[" + _skuId + "]未找到符合条件的数据"));
            }
        }
        /// <summary>
        /// 校验扫描数量
        /// </summary>
        private void CheckScanQty()
        {
            // Zero is treated as a failed serial parse. After that, the remaining quantity, the
            // sum of QTY minus SCAN_QTY, must cover the scan: rows 10/4 and 5/5 leave 6, so 6
            // passes and 7 fails.
            if (_scanQty == 0)
            {
                throw new BusinessException(C.R("订单" + _orderId + ",箱号" + _caseId + ",货品[" + _skuId + "],序列号解析验证失败"));
            }
            if (_printDetails.Sum(n => n.QTY - n.SCAN_QTY) < _scanQty)
            {
                throw new BusinessException(C.R("订单" + _orderId + ",箱号" + _caseId + ",货品[" + _skuId + "],解析数量大于未扫描数量"));
            }
        }
     
     
    }


}
