/*
 * Records the review of picked goods into a carton for an outbound shipping order. There are two
 * variants: one spreads a reviewed quantity across several pick detail ids under locks, and the
 * other applies it to a single pick detail id. Both reject cancelled orders, over-review and
 * unavailable cartons, and run ShippingPackingService.Scan. Inside one database transaction they
 * either hand a suit code to SuitMethod or add to the per-SKU carton line and update pick details,
 * then update the carton row and the packing header's total and status. After commit, an order
 * with a wave id gets its wave status refreshed in a background scoped task. The new status comes
 * back through the ref packingStatus, and the returned string is empty on success or a localized
 * message on an early rejection.
 */
using SCM.WMS7.DTO;
using Autofac;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.Lock;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DBHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Impersonate;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Sequence;
using SCM.Authorize.IService;
using SCM.CollectorInterface.IService;
using SCM.CollectorInterface.Service;
using SCM.Configration.DTO;
using SCM.Configration.DTO.Enum;
using SCM.Configration.DTO.Station;
using SCM.Configration.IService;
using SCM.Configration.IService.Station;
using SCM.Configration.Service.Data;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.Mobile.DTO;
using SCM.RoleManage.DTO;
using SCM.TMS7.Service.OrderSorting;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Receive;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Adjust;
using SCM.WMS7.Service.Allocation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Cost;
using SCM.WMS7.Service.Cost.IService;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.DynamicStateMachines;
using SCM.WMS7.Service.DynamicStateMachines.Inbound;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.DynamicStateMachines;
using SCM.WMS7.Service.IService.DynamicStateMachines.Inbound;
using SCM.WMS7.Service.IService.Inbound;
using SCM.WMS7.Service.IService.Receive;
using SCM.WMS7.Service.IService.Station;
using SCM.WMS7.Service.IService.Stock;
using SCM.WMS7.Service.IService.Sys;
using SCM.WMS7.Service.OutboundModule;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.BaseFunction;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Sys;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using ThoughtWorks.QRCode.Codec;
using Quantum.FrameWorkCore.HttpClientHelper;
using SCM.QualityControl.Service;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 复核打包服务
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 复核方法共用部分
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        /// <param name="shippingPackingId">打包头号</param>
        /// <param name="cartonNo">箱码</param>
        /// <param name="skuBarCode">产品条码</param>
        /// <param name="serialList">序列号</param>
        /// <param name="serialNoF">F条码</param>
        /// <param name="skuProperty">产品属性</param>
        /// <param name="packingStatus">打包状态</param>
        /// <param name="reviewQty">复核数量</param>
        /// <param name="pickIds">拣货明细Id</param>
        /// <param name="skuEntity">sku实体信息</param>
       /// <param name="suitCode">套装条码</param>

        public string SaveOrderMultiSkuNew(string shippingOrderId, string shippingPackingId, string cartonNo,
                                  string skuBarCode, List<string> serialList, string serialNoF, string skuProperty,
                                  ref string packingStatus, decimal reviewQty, List<string> pickIds, string suitCode, ReviewSkuEntity skuEntity = null)
        {
            // Warehouse config is read once; its WH_GID scopes the lock manager below.
            WHConfigQueryDTO configQueryDTO = CommonMethod.GetCurrentWhConfig(_unity);

            // The logged-in user is stamped as REVIEW_BY on the carton row and passed to every
            // pick detail update.
            DTO_LOGIN_USER_INFO LoginUserInfo = (DTO_LOGIN_USER_INFO)(UserContext.GetLoginUser());
            // message is never assigned again, so a successful run returns an empty string; only
            // the early-return checks return text.
            var message = string.Empty;
            // The order-level lock, keyed on "OutReviewSealPacking" and the order id, is held by
            // this using block until the transaction below has finished, because the block
            // encloses it.
            using (FunctionStatusProxyService.QuantumLockManagerProxy _quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OutReviewSealPacking",
               shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                _quantumLockManager.SetWhId(configQueryDTO.WH_GID);
                // Each pick id is initialised and locked on the same manager with NoWait before
                // any data is read, in addition to the order-level key.
                foreach (var id in pickIds)
                {
                    _quantumLockManager.Init(id, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    _quantumLockManager.Lock();
                }
                // The order header supplies the cancel flag, the total quantity compared below,
                // the external id for a new carton row and the wave id; a null result is not
                // checked.
                var order = _repo.GetByID<shipping_order>(shippingOrderId);

                // For a cancelled order CuttingOrder is called and a BusinessException is thrown.
                // No transaction is open yet, so this method does not roll back whatever
                // CuttingOrder writes.
                if (order.IS_CANCEL == "Y")
                {
                    _unity.Resolve<SonyService>().CuttingOrder(shippingOrderId); // 剪单
                    throw new BusinessException(string.Format(C.R("ReviewService_000065"), shippingOrderId));
                }
                // Picks are loaded by PICK_ID, and their distinct order lines restrict the detail
                // lines to this order and to lines these picks belong to.
                var picks = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds);
                var lineIds = picks.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
                var details = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID)); //出库单明细
                // If none of the picks maps to a detail line of this order, nothing is written and
                // message 000001 is returned; the locks are released by the using block.
                if (!details.Any())
                {
                    return C.R("ReviewService_000001");
                }
                // Gross weight is taken from the first detail line only and applied to every
                // reviewed unit in THEORY_WEIGHT below, even when the picks span several SKUs.
                var gross = details.First().GROSS_WGT;

                // The reviewable remainder is summed over all given picks, e.g. picks (picked 10,
                // reviewed 4) and (5, 0) give 11, so reviewQty 12 returns 000004 while 11 passes.
                var notPackingQty = picks.Sum(n => n.PICKED_QTY - n.REVIEWED_QTY);

                if (notPackingQty < reviewQty)
                {
                    return C.R("ReviewService_000004");
                }

                // The carton check runs before any write, so a rejected carton leaves no partial
                // data.
                if (CheckCartonNotAvailable(cartonNo))
                {
                    return C.R("ReviewService_000005");
                }
                //出库打包头
                shipping_packing packingModel = _repo.GetByID<shipping_packing>(shippingPackingId);
                // packingQty is what the carton and header totals grow by. scanQty keeps the
                // original reviewQty because reviewQty is decremented by the allocation loop, and
                // the weight must still use the full count.
                decimal packingQty = reviewQty;
                decimal scanQty = reviewQty;

                // Scan is called once per distinct SKU among the detail lines, before the
                // transaction is opened.
                foreach (var group in details.GroupBy(n => n.SKU_ID))
                {
                    _unity.Resolve<ShippingPackingService>().Scan(group.Key, cartonNo, shippingOrderId);
                }
                // Repository changes are saved by _unitOfWork.Commit inside this transaction and
                // only become durable at transaction.Commit.
                using (var transaction = _unitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {

                        // With a suit code, SuitMethod does the packing work and reports the
                        // packed count through its out parameter, which replaces packingQty. Only
                        // the first pick is passed to it.
                        if (!string.IsNullOrEmpty(suitCode))
                        {
                             decimal packingQtyLog = 0m;
                            _unity.Resolve<ReviewService>().SuitMethod(suitCode, skuBarCode, picks.First(), reviewQty, cartonNo, shippingPackingId,out packingQtyLog);
                            packingQty = packingQtyLog;
                        }
                        else
                        {
                            // Normal path: each detail line gets a carton line for its SKU and its
                            // picks are consumed until reviewQty reaches zero.
                            foreach (var detailModel in details) // 出库单明细
                            {
                                var theoryNum = 0m;
                                // An existing carton line is matched by packing id, carton, owner
                                // and SKU, so repeated scans of one SKU into one carton accumulate
                                // on a single row.
                                var scanModel = _repo.Get<shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == shippingPackingId && q.CARTON_NO == cartonNo
                                  && q.OWNER_ID == detailModel.OWNER_ID && q.SKU_ID == detailModel.SKU_ID, false);
                                if (scanModel != null)
                                {
                                    // The whole remaining reviewQty is added here, not just the
                                    // share later allocated to this line. theoryNum becomes the
                                    // running total for the SKU in this carton.
                                    scanModel.PACKING_QTY += reviewQty; //获取扫描sku的复核数量
                                    AutoFillModelData(scanModel);
                                    theoryNum = scanModel.PACKING_QTY.Value;
                                    _repo.Update(scanModel);
                                }
                                else
                                {
                                    // A new carton line gets a fresh 32-character GUID and copies
                                    // owner, SKU, pack and unit fields from the detail line.
                                    scanModel = new shipping_packing_detail_list();
                                    scanModel.GUID = Guid.NewGuid().ToString("N");
                                    scanModel.CARTON_NO = cartonNo;
                                    scanModel.SHIPPING_PACKING_ID = shippingPackingId;
                                    scanModel.OWNER_ID = detailModel.OWNER_ID; // 货主
                                    scanModel.SKU_ID = detailModel.SKU_ID; //SKU
                                    scanModel.SKU_NAME = detailModel.SKU_NAME; //名称
                                    scanModel.PACK_ID = detailModel.PACK_ID; //包装规格
                                    scanModel.UOM_ID = detailModel.UOM_ID; // 单位
                                    scanModel.EA_UOM_ID = detailModel.EA_UOM_ID; // 单件
                                    scanModel.PACK_QTY = detailModel.PACK_QTY; // 装箱量
                                    // suitCode is always empty in this branch, so the scanned
                                    // skuBarCode is what gets stored.
                                    scanModel.BARCODE = string.IsNullOrEmpty(suitCode) ? skuBarCode : detailModel.SKU_ID;
                                    scanModel.PACKING_QTY = reviewQty;
                                    AutoFillModelData(scanModel);
                                    _repo.Insert(scanModel);
                                    theoryNum = scanModel.PACKING_QTY.Value;
                                }
                                // skuEntity is optional; when several detail lines are processed,
                                // the last one's name and running quantity are what the caller
                                // sees.
                                if (skuEntity != null)
                                {
                                    skuEntity.SkuName = detailModel.SKU_NAME;
                                    skuEntity.PackQty = theoryNum;
                                }

                                // The picks of this line are consumed in order, each taking the
                                // smaller of its reviewable remainder (from GetDecReduce) and what
                                // is left to review. E.g. with reviewQty 7 and picks with
                                // remainders 4 and 5, the first takes 4, leaving 3, the second
                                // takes 3, and the loop stops at zero.
                                var pickList = picks.Where(n => n.ORDER_LINE_ID == detailModel.LINE_ID);
                                foreach (var pickModel in pickList)
                                {
                                    var canReviewQty = CommonMethod.GetDecReduce(pickModel.PICKED_QTY, pickModel.REVIEWED_QTY);
                                    var qty = canReviewQty >= reviewQty ? reviewQty : canReviewQty;
                                    UpdatePickDetialStatusAsync(detailModel.SHIPPING_ORDER_ID, pickModel.PICK_ID, qty, LoginUserInfo, UserContext.GetUserSessionID(), _unity, 40, null, detailModel.LINE_ID);
                                    reviewQty = CommonMethod.GetDecReduce(reviewQty, qty);
                                    // Once the full quantity is allocated, the remaining picks of
                                    // this line are skipped.
                                    if (reviewQty == 0)
                                        break;
                                }
                                // This outer break also skips the remaining detail lines, so they
                                // get no carton line update in this call.
                                if (reviewQty == 0)
                                    break;
                            }

                        }
                        // The carton row is keyed by packing id and carton number.
                        var packingDetailModel = _repo.GetByID<shipping_packing_detail>(shippingPackingId, cartonNo);
                        if (packingDetailModel != null)
                        {
                            // An existing carton grows by packingQty, returns to Processing and
                            // adds gross times scanQty to its weight, e.g. gross 1.5 and scanQty 4
                            // add 6. The review user and time are overwritten with the latest
                            // scan.
                            packingDetailModel.CARTON_QTY += packingQty;
                            packingDetailModel.CARTON_STATUS = CartonStatus.Processing;
                            packingDetailModel.THEORY_WEIGHT = CommonMethod.GetDecValue(packingDetailModel.THEORY_WEIGHT) + CommonMethod.GetDecValue(gross) * scanQty;
                            packingDetailModel.REVIEW_BY = LoginUserInfo.UserID;
                            packingDetailModel.REVIEW_DATE = DateTime.Now;
                            AutoFillModelData(packingDetailModel);
                            _repo.Update(packingDetailModel);
                        }
                        else
                        {
                            // A new carton row takes its order ids from the order header and its
                            // waybill from the packing header, which is dereferenced without a
                            // null check.
                            packingDetailModel = new shipping_packing_detail();
                            packingDetailModel.SHIPPING_PACKING_ID = shippingPackingId;
                            packingDetailModel.CARTON_NO = cartonNo;
                            packingDetailModel.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                            packingDetailModel.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                            packingDetailModel.WAYBILL_NO = packingModel.WAYBILL_NO;
                            packingDetailModel.CARTON_TYPE = "";
                            packingDetailModel.CARTON_QTY = packingQty;
                            packingDetailModel.IS_ACTIVE = "Y";//新增状态 1 可用
                            packingDetailModel.CARTON_STATUS = CartonStatus.Processing; //工作中)
                            packingDetailModel.THEORY_WEIGHT = CommonMethod.GetDecValue(packingDetailModel.THEORY_WEIGHT) + CommonMethod.GetDecValue(gross) * scanQty;
                            packingDetailModel.REVIEW_BY = LoginUserInfo.UserID;
                            packingDetailModel.REVIEW_DATE = DateTime.Now;
                            AutoFillModelData(packingDetailModel);
                            _repo.Insert(packingDetailModel);
                        }

                        // The header total grows by packingQty and is compared with the order
                        // total. E.g. with an order total of 10, 6 already packed and packingQty
                        // 4, the total reaches 10, so the header becomes Reviewed and this carton
                        // Complete; otherwise the header stays PartReviewed.
                        packingModel.TOTAL_PACKING_QTY += packingQty;
                        packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                        if (order.TOTAL_ORDER_QTY <= packingModel.TOTAL_PACKING_QTY)
                        {
                            packingModel.PACKING_STATUS_SC = OrderStatus.Reviewed;
                            packingDetailModel.CARTON_STATUS = CartonStatus.Complete;
                        }
                        else
                        {
                            packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                        }

                        // Entity changes are flushed first and then the database transaction is
                        // committed. The wave update below is only scheduled after both succeed.
                        _unitOfWork.Commit(skipSequence: true);
                        transaction.Commit(); // 提交全部事务

                        // 当波次信息存在时，在后台任务中更新波次状态
                        if (!string.IsNullOrEmpty(order.WAVE_ID))
                        {
                            // using ScopedTask
                            TaskContext task = new TaskContext();
                            // The WHConfigQueryDTO is resolved on the request and used to build a
                            // child container inside the task, so the background work resolves
                            // services from its own scope. The TaskContext created above is
                            // applied inside the task through SetTaskContext.
                            WHConfigQueryDTO wh = _unity.Resolve<WHConfigQueryDTO>();
                            ScopedTask.Run((taskUnity) => {
                                task.SetTaskContext();
                            
                                using (var _scope = UnityTool.GetCreateChildContainer(ref wh))
                                {
                                    var v_unity = _scope.WorkContext as IWmsWorkContext;
                                    // Any exception from UpdateWaveStatus is swallowed; the review
                                    // is already committed, so a failed wave refresh never reaches
                                    // the caller.
                                    try
                                    {
                                        v_unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(null, order.WAVE_ID, null, v_unity, true);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            });
                        }
                        // packingStatus is only assigned on success; on failure the caller's value
                        // is left as it was.
                        packingStatus = packingModel.PACKING_STATUS_SC.ToString();
                    }
                    catch (System.Exception ep)
                    {
                         
                        // The unit of work is reset to drop tracked changes, then the transaction
                        // is rolled back. A failure during this cleanup is only logged at debug
                        // level, and the original exception is rethrown either way.
                        try
                        {

                            _unitOfWork.Reset();
                            transaction.Rollback();
                        }
                        catch (System.Exception e2)
                        {
                            LogEx.LogDebug(e2.Message);
                        }

                        throw (ep);
                    }
                }
            }
            // Reached only on success, returning the empty message.
            return message;
        }




        /// <summary>
        /// 复核打包服务
        /// </summary>
        public string SaveOrderMultiSku(string shippingOrderId, string shippingPackingId, string cartonNo, 
                                        string skuBarCode, List<string> serialList, string serialNoF, string skuProperty,
                                        ref string packingStatus, decimal reviewQty, string pickID,string suitCode, ReviewSkuEntity skuEntity = null)
        {
            // This variant resolves its container through UnityTool and takes its repository and
            // unit of work from it, and it takes no locks.
            IWmsWorkContext v_unity = UnityTool.GetUnityContainer();
            DTO_LOGIN_USER_INFO LoginUserInfo = (DTO_LOGIN_USER_INFO)(UserContext.GetLoginUser());

            var message = string.Empty;

            var repo = v_unity.Resolve<CrudRepositoryBase>();

            // The single pick is loaded before the transaction. Its SHIPPING_ORDER_ID and
            // ORDER_LINE_ID locate the detail line, while the shippingOrderId argument locates the
            // header. A missing pick is not checked.
            shipping_pick_detail parentPick = repo.GetByID<shipping_pick_detail>(pickID);//领料出库明细

            var outboundCommonMeth = v_unity.Resolve<OutboundCommonMethod>();

            var _unitOfWork = v_unity.Resolve<UnitOfWork<scmwmsContext>>();

            /* 开启复核时的事务 */
            using (IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {

                    #region 业务处理   

                    //variable initialization

                    //出库单明细
                    shipping_order_detail detailModel = repo.GetByID<shipping_order_detail>(parentPick.SHIPPING_ORDER_ID, parentPick.ORDER_LINE_ID);
                    
                    //出库单
                    shipping_order ShippingOrderModel = repo.GetByID<shipping_order>(shippingOrderId);

                    // Here the cancel check is inside the try block, so the thrown
                    // BusinessException triggers the rollback in the catch before it propagates.
                    if (ShippingOrderModel.IS_CANCEL == "Y")
                    {
                        v_unity.Resolve<SonyService>().CuttingOrder(shippingOrderId);
                        throw new BusinessException(string.Format(C.R("ReviewService_000065"), shippingOrderId));
                    }
                    // Returning here leaves the using block without a commit, so nothing written
                    // in this call is kept.
                    if (detailModel == null)
                    {
                        return C.R("ReviewService_000001");
                    }

                    //检查超量复核
                    if (parentPick.REVIEWED_QTY + reviewQty > parentPick.PICKED_QTY)//单个pickid批次明细对应听数量
                    {
                        // Over-review is checked against this one pick, e.g. picked 10 and
                        // reviewed 8 reject reviewQty 3 (8 + 3 > 10) but accept 2.
                        return C.R("ReviewService_000004");
                    }

                    //刀板中已经存在的箱号,则复核失败
                    if (CheckCartonNotAvailable(cartonNo))
                    {
                        // An unavailable carton returns message 000005 before any entity is
                        // changed.
                        return C.R("ReviewService_000005");
                    }

                    // 验证箱子扫描顺序
                    v_unity.Resolve<ShippingPackingService>().Scan(detailModel.SKU_ID, cartonNo, shippingOrderId);

                    //出库打包头
                    shipping_packing packingModel = repo.GetByID<shipping_packing>(shippingPackingId);
                    // reviewQty is never decremented in this variant, so it serves directly as the
                    // weight multiplier below.
                    decimal packingQty = reviewQty;


                    // With a suit code, SuitMethod receives this pick and its out value replaces
                    // packingQty, exactly as in the multi-pick variant.
                    if (!string.IsNullOrEmpty(suitCode))
                    {
                        decimal packingQtyLog = 0m;
                        v_unity.Resolve<ReviewService>().SuitMethod(suitCode, skuBarCode, parentPick, reviewQty, cartonNo, shippingPackingId,out packingQtyLog);
                        packingQty = packingQtyLog;
                        
                          
                    }
                    /* 普通货品进行打包操作start */
                    else
                    {
                        // Normal path for one detail line: the carton line for its SKU is found or
                        // created, and the whole reviewQty goes to the single pick.
                        var theoryNum = 0m;
                        shipping_packing_detail_list scanModel = repo.Get<shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == shippingPackingId && q.CARTON_NO == cartonNo
                          && q.OWNER_ID == detailModel.OWNER_ID && q.SKU_ID == detailModel.SKU_ID, false);
                        if (scanModel != null)
                        {
                            scanModel.PACKING_QTY += reviewQty; //获取扫描sku的复核数量

                            AutoFillModelData(scanModel);
                            theoryNum = scanModel.PACKING_QTY.Value;
                            repo.Update(scanModel);
                        }
                        else
                        {
                            scanModel = new shipping_packing_detail_list();
                            scanModel.GUID = Guid.NewGuid().ToString("N");
                            scanModel.CARTON_NO = cartonNo;
                            scanModel.SHIPPING_PACKING_ID = shippingPackingId;
                            scanModel.OWNER_ID = detailModel.OWNER_ID; // 货主
                            scanModel.SKU_ID = detailModel.SKU_ID; //SKU
                            scanModel.SKU_NAME = detailModel.SKU_NAME; //名称
                            scanModel.PACK_ID = detailModel.PACK_ID; //包装规格
                            scanModel.UOM_ID = detailModel.UOM_ID; // 单位
                            scanModel.EA_UOM_ID = detailModel.EA_UOM_ID; // 单件
                            scanModel.PACK_QTY = detailModel.PACK_QTY; // 装箱量
                            // suitCode is empty in this branch, so the scanned skuBarCode is
                            // stored.
                            scanModel.BARCODE = string.IsNullOrEmpty(suitCode) ? skuBarCode : detailModel.SKU_ID;
                            scanModel.PACKING_QTY = reviewQty;
                            AutoFillModelData(scanModel);
                            repo.Insert(scanModel);
                            theoryNum = scanModel.PACKING_QTY.Value;
                        }
                        // After skuEntity is filled, UpdatePickDetialStatusAsync applies the full
                        // reviewQty to the single pick with status code 40 and the detail line id.
                        if (skuEntity != null)
                        {
                            skuEntity.SkuName = detailModel.SKU_NAME;
                            skuEntity.PackQty = theoryNum;
                        }

                        //更新拣货明细数量
                        UpdatePickDetialStatusAsync(
                            detailModel.SHIPPING_ORDER_ID,
                            parentPick.PICK_ID,
                            reviewQty,
                            LoginUserInfo,
                            UserContext.GetUserSessionID(),
                            v_unity,
                            40,
                            null,
                            detailModel.LINE_ID);
                    }
                    /* 普通货品进行打包操作end */


                    //增加/修改箱码信息
                    shipping_packing_detail packingDetailModel = repo.GetByID<shipping_packing_detail>(shippingPackingId, cartonNo);
                    // The carton quantity adds packingQty, while the weight adds the detail line's
                    // gross weight times reviewQty, e.g. 2.0 × 3 adds 6.
                    if (packingDetailModel != null)
                    {
                        packingDetailModel.CARTON_QTY = packingDetailModel.CARTON_QTY + packingQty; //一箱中有几种货品,更改箱表中的数量

                        packingDetailModel.CARTON_STATUS = CartonStatus.Processing; //工作中
                        packingDetailModel.THEORY_WEIGHT = CommonMethod.GetDecValue(packingDetailModel.THEORY_WEIGHT) + CommonMethod.GetDecValue(detailModel.GROSS_WGT) * reviewQty;
                        packingDetailModel.REVIEW_BY = LoginUserInfo.UserID;
                        packingDetailModel.REVIEW_DATE = DateTime.Now;
                        AutoFillModelData(packingDetailModel);
                        repo.Update(packingDetailModel);
                    }
                    else
                    {
                        // A new carton row takes its order and external ids from the detail line
                        // and its waybill from the packing header.
                        packingDetailModel = new shipping_packing_detail();
                        packingDetailModel.SHIPPING_PACKING_ID = shippingPackingId;
                        packingDetailModel.CARTON_NO = cartonNo;
                        packingDetailModel.SHIPPING_ORDER_ID = detailModel.SHIPPING_ORDER_ID;
                        packingDetailModel.EXTERNAL_ORDER_ID = detailModel.EXTERNAL_ORDER_ID;
                        packingDetailModel.WAYBILL_NO = packingModel.WAYBILL_NO;
                        packingDetailModel.CARTON_TYPE = "";
                        packingDetailModel.CARTON_QTY = packingQty;
                        packingDetailModel.IS_ACTIVE = "Y";//新增状态 1 可用
                        packingDetailModel.CARTON_STATUS = CartonStatus.Processing; //工作中)

                        packingDetailModel.THEORY_WEIGHT = CommonMethod.GetDecValue(packingDetailModel.THEORY_WEIGHT) + CommonMethod.GetDecValue(detailModel.GROSS_WGT) * reviewQty;
                        packingDetailModel.REVIEW_BY = LoginUserInfo.UserID;
                        packingDetailModel.REVIEW_DATE = DateTime.Now;
                        AutoFillModelData(packingDetailModel);
                        repo.Insert(packingDetailModel);
                    }

                    //更新头表的复核状态
                    packingModel.TOTAL_PACKING_QTY = packingModel.TOTAL_PACKING_QTY + packingQty;
                    // The header becomes Reviewed and the carton Complete once the packed total
                    // reaches the order total; otherwise the header is PartReviewed.
                    packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                    if (ShippingOrderModel.TOTAL_ORDER_QTY <= packingModel.TOTAL_PACKING_QTY)
                    {
                        packingModel.PACKING_STATUS_SC = OrderStatus.Reviewed;
                        packingDetailModel.CARTON_STATUS = CartonStatus.Complete;
                    }
                    else
                    {
                        packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                    }
                    // Entity changes are flushed before the transaction commit, and only then is
                    // the wave update scheduled.
                    _unitOfWork.Commit(skipSequence: true);

                    transaction.Commit(); // 提交全部事务

                    // 当波次信息存在时，在后台任务中更新波次状态
                    if (!string.IsNullOrEmpty(ShippingOrderModel.WAVE_ID))
                    {
                        // using ScopedTask
                        TaskContext task = new TaskContext();
                        // The wave refresh runs in a child container built from the resolved
                        // warehouse config, outside the committed transaction.
                        WHConfigQueryDTO wh = v_unity.Resolve<WHConfigQueryDTO>();
                        ScopedTask.Run((taskUnity) => {
                            task.SetTaskContext();
                            
                            using (var _scope = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var scopeUnity = _scope.WorkContext as IWmsWorkContext;
                                // Errors from UpdateWaveStatus are discarded so that they cannot
                                // affect the already committed review.
                                try
                                {
                                    scopeUnity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(null, ShippingOrderModel.WAVE_ID, null, scopeUnity, true);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        });
                    }
                    // The ref status is only set when every step above succeeded.
                    packingStatus = packingModel.PACKING_STATUS_SC.ToString();

                    #endregion
                }
                catch (System.Exception e1)
                {
                    // Only the transaction is rolled back here; a failure of the rollback itself
                    // is logged and the original exception is rethrown.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (System.Exception e2)
                    {
                        LogEx.LogDebug(e2.Message);
                    }

                    throw (e1);
                }
            }

            // Reached only on success, returning the empty message.
            return message;
        }

    }
}
