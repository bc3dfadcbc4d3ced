/*
 * Runs outbound order operations for a warehouse service: manual picking grouped by order, bulk
 * status changes, cancel-request review, keeping header totals in step with detail line changes,
 * looking up ids by external order number, and grouping detail lines for allocation. The
 * constructor resolves the repository, caches, unit of work and carrier service once from the
 * injected work context, and later calls on the instance use those fields. Methods that receive a
 * warehouse configuration open a child container scope instead and resolve their own services from
 * that scope's context. The setter methods only store flags or parameters in fields of the
 * instance.
 */
using AutoMapper;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonDTO;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HttpClient;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Maps;
using Quantum.Tracking;
using Quantum.WmsCloud;
using Quantum.WmsCloud.StaticData;
using SCM.Contract.Cloud.UC_Cloud.IService;
using SCM.Contract.Common.CommonClass;
using SCM.Contract.Common.CommonDTO;
using SCM.Contract.Common.CommonDTO.Barcode;
using SCM.Contract.Common.CommonDTO.BeatPlan;
using SCM.Contract.Common.Enum;
using SCM.Contract.Common.IService;
using SCM.Contract.Common.StaticData;
using SCM.Contract.RoleManage.UC_WHConfig.IService;
using SCM.Contract.Scheduler.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.StaticData;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.UOW;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.OrderGenerateData;
using SCM.WMS7.Service.Outbound.OrderPreProcessor;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

using static SCM.WMS7.Service.Common.WaveRegularlyAllocateCommon;
using SC_DTO = SCM.WMS7.DTO.Enum;
using SC_UOW_Model = SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        private UdfMethod _udfmethod;
        /// <summary>
        /// Stored by SetWholeOrder and kept for the lifetime of the instance until that method is
        /// called again.
        /// </summary>
        private bool isWholeOrder;
        CacheOwnerInfo onwerInfo;
        /// <summary>
        /// Resolved once in the constructor; SonyUpdateShippingStatus and GroupDetails query and
        /// update through it.
        /// </summary>
        CrudRepositoryBase _repo;
        /// <summary>
        /// Holds the same context as the Unity property after construction, but Unity has a public
        /// setter, so the two can diverge; the constructor-resolved fields always come from this
        /// one.
        /// </summary>
        IWmsWorkContext _unity;
        private CacheShippingOrderRelatedData shippingRelatedData;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        OutboundInfoOptions _outboundInfoOptions;
        IThreeCarrierInterfaceService _iThreeCarrierInterfaceService;
        /// <summary>
        /// Stored by SetParam.
        /// </summary>
        private bool _IsSaveErrorMsg;
        string rotationRuleId;
        private OutboundAllocateAdditionalProcess additionalProcess;
        private IShippingPickDetailSplitProcess shippingPickDetailSplitProcess;
        bool isWave;
        IOrderPreProcessor orderPreProcess;
        IOrderAllocateInvPreProcessor orderAllocateInvPreProcess;
        IOrderGenerateData orderGenerateData;
        SCM.WMS7.Service.Inv.InvProvide.ReUse.IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv;
        /// <summary>
        /// Stored by SetWaveIsWholeCancelAllocate; "Y" is the value its summary describes.
        /// </summary>
        string waveIsWholeCancelAllocate;
        Dictionary<string, string> shippingWaveIds;
        List<sys_code_detail> _dicOrderTypes;
        List<ReplenishmentPreViewRequestDTO> exceedStockupPres;
        WaveTemplateOptions _options;
        Dictionary<v_shipping_detail_list, decimal> _dicSkuVinvenrory;

        public OutboundInfoService(IWmsWorkContext unity)
        {
            // The services of the order come from the caller's work context (also as Unity, which the methods read).
            _unity = unity;
            Unity = unity;
            // Each service is resolved once here, so every call on this instance goes through the
            // same repository, caches and unit of work that this context returned.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _udfmethod = unity.Resolve<UdfMethod>();
            onwerInfo = unity.Resolve<CacheOwnerInfo>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _iThreeCarrierInterfaceService = unity.Resolve<IThreeCarrierInterfaceService>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }
        /// <summary>
        /// 手动拣货: picks the given allocated pick lines (the quantity per PICK_ID from picHtyDic when
        /// given, otherwise the whole allocated quantity) through PickAppService.ManualPick; one
        /// result per order.
        /// </summary>
        public List<SyncResult> ManualPickInfo(List<shipping_pick_detail> picks, DTO_LOGIN_USER_INFO user, string userssid, Dictionary<string, decimal> picHtyDic = null, bool isDistributeSource = false)
        {
            var result = new List<SyncResult>();
            // Orders are handled one at a time, so a failure in one order is recorded in its own
            // result and the remaining orders are still picked.
            foreach (var orderPicks in picks.GroupBy(p => p.SHIPPING_ORDER_ID))
            {
                try
                {
                    // The quantity of each pick is the picHtyDic entry for its PICK_ID when
                    // present, else the allocated quantity, with null read as 0. Example: P1
                    // allocated 10 with picHtyDic {P1: 4} picks 4; P2 allocated null and absent
                    // from the map picks 0. The same line listed twice makes ToDictionary throw,
                    // which fails only that order.
                    var pickDatas = orderPicks.ToDictionary(p => p, p => picHtyDic != null && picHtyDic.ContainsKey(p.PICK_ID) ? picHtyDic[p.PICK_ID] : p.ALLOCATED_QTY.GetValueOrDefault());
                    // All picks of one order go to ManualPick in a single call; the service is
                    // resolved from the constructor context for each order.
                    _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.PickAppService>().ManualPick(pickDatas);
                    result.Add(new SyncResult { DATA_ID = orderPicks.Key, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown: the caller learns of the failure only through
                    // IS_OK "N" and the message.
                    result.Add(new SyncResult { DATA_ID = orderPicks.Key, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 替代发货: the source orders of a replacement take the given order status (200: replaced -
        /// allocation then refuses them, see OutboundFunction.CheckReplaceStatus). The caller commits.
        /// </summary>
        public void SonyUpdateShippingStatus(List<string> shippingOrderIds, int status)
        {
            // Ids that match no order are skipped without notice, and an empty id list updates
            // nothing.
            foreach (var order in _repo.GetByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)))
            {
                order.ORDER_STATUS_SC = status;
                CommonMethod.AutoFillModelData(order, _unity);
                _repo.Update(order);
            }
        }

        /// <summary>
        /// 波次整单取消分配: "Y" makes CancelAllocate treat the orders of a wave as a whole (see
        /// OutboundInfoService.26.cs).
        /// </summary>
        public void SetWaveIsWholeCancelAllocate(string waveIsWholeCancelAllocate)
        {
            this.waveIsWholeCancelAllocate = waveIsWholeCancelAllocate;
        }

        /// <summary>
        /// 标记全订单
        /// </summary>
        /// <param name="isWholeOrder"></param>
        public void SetWholeOrder(bool isWholeOrder)
        {
            this.isWholeOrder = isWholeOrder;
        }

        /// <summary>
        /// Set by the constructor to the injected context; AutoFillModelData below reads this
        /// property, not _unity.
        /// </summary>
        public IWmsWorkContext Unity
        {
            get;
            set;
        }

        /// <summary>
        /// Declared with new, so it runs only when called through this class type: CommonMethod
        /// fills the model from Unity first, then the base fill runs. A call through a BaseService
        /// reference skips the CommonMethod step.
        /// </summary>
        public new void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, this.Unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }
        public void SetParam(bool isSaveErrorMsg)
        {
            _IsSaveErrorMsg = isSaveErrorMsg;
        }

        /// <summary>
        /// Keeps the header totals in step with one detail line change. "insert" adds the line,
        /// "update" subtracts the old line and adds the new one, "delete" subtracts the line.
        /// Example: TOTAL_ORDER_QTY 10 with an update from ORDER_QTY 4 to 6 gives 10 - 4 + 6 = 12.
        /// The operation string is matched case-sensitively; any other value changes no total but
        /// still autofills the header.
        /// </summary>
        public void UpdateShippingOrderTotalQTY(
            IWmsWorkContext unity,
            SC_UOW_Model.shipping_order shippingOrdermodel,
            SC_UOW_Model.shipping_order_detail oldshippingDetailmodel,
            SC_UOW_Model.shipping_order_detail shippingDetailmodel,
            string operation, CacheSysSetting sysSetting = null)
        {
            SC_UOW_Model.owner_work_setting calOWSetting = null;
            // A caller that already holds the cached settings passes them in to skip a per-call
            // lookup; otherwise the setting is read for the order's owner through the given
            // context.
            if (sysSetting != null)
            {
                calOWSetting = sysSetting.Get("SYS-10016");
            }
            else
            {

                calOWSetting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10016", shippingOrdermodel.OWNER_ID, unity);
            }

            switch (operation)
            {
                case "insert":
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORIGINAL_QTY, shippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORDER_QTY, shippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_CASE_QTY, shippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_AMOUNT, shippingDetailmodel.TOTAL_AMOUNT);
                    // Gross and net weight and volume are summed only when SYS-10016 is exactly
                    // "Y"; any other value, or no setting, leaves them untouched while quantities
                    // and amount still change.
                    if (calOWSetting != null && !string.IsNullOrEmpty(calOWSetting.VALUE) && calOWSetting.VALUE == "Y")
                    {
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_GROSS_WGT, shippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_NET_WGT, shippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_VOLUME, shippingDetailmodel.TOTAL_VOLUME);
                    }
                    break;
                // Only this case reads oldshippingDetailmodel, so it must be non-null here;
                // "insert" and "delete" read just shippingDetailmodel, which for "delete" is the
                // removed line.
                case "update":
                    //先减去旧值
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORIGINAL_QTY, oldshippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORDER_QTY, oldshippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_CASE_QTY, oldshippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_AMOUNT, oldshippingDetailmodel.TOTAL_AMOUNT);
                    //再加新值
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORIGINAL_QTY, shippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORDER_QTY, shippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_CASE_QTY, shippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_AMOUNT, shippingDetailmodel.TOTAL_AMOUNT);

                    if (calOWSetting != null && !string.IsNullOrEmpty(calOWSetting.VALUE) && calOWSetting.VALUE == "Y")
                    {
                        //先减去旧值
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_GROSS_WGT, oldshippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_NET_WGT, oldshippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_VOLUME, oldshippingDetailmodel.TOTAL_VOLUME);
                        //再加新值
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_GROSS_WGT, shippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_NET_WGT, shippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_VOLUME, shippingDetailmodel.TOTAL_VOLUME);
                    }
                    break;
                case "delete":
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORIGINAL_QTY, shippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORDER_QTY, shippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_CASE_QTY, shippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_AMOUNT, shippingDetailmodel.TOTAL_AMOUNT);
                    if (calOWSetting != null && !string.IsNullOrEmpty(calOWSetting.VALUE) && calOWSetting.VALUE == "Y")
                    {
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_GROSS_WGT, shippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_NET_WGT, shippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_VOLUME, shippingDetailmodel.TOTAL_VOLUME);
                    }
                    break;
            }
            // The header is filled but no repository update is issued here; the caller saves it.
            this.AutoFillModelData(shippingOrdermodel);
        }

        /// <summary>
        /// 出库单状态更新及组织出库单状态更新方法 外部授权时指定wh
        /// </summary>
        /// <param name="keyValues">mode="update" 入参格式object[]{“出库单ID”,“状态”},mode="insert"同理</param>
        /// <returns></returns>
        public string ShippingOrderStatusUpdate(List<object[]> keyValues, int StatusStr, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, string reason = null, UDFSettingDTO udfDto = null, string closeReason = null)
        {
            // wh is passed by ref, so the scope helper can fill it in. The list overload runs
            // inside the scope's context, and only the first result's ERROR_MSG is returned; an
            // empty list gives an empty string, which means no error.
            using (IWorkContextScope containerScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unityInfo = containerScope.WorkContext as IWmsWorkContext;
                var data = ShippingOrderStatusUpdate(keyValues, StatusStr, unityInfo, reason, udfDto, closeReason);
                if (data.Count > 0)
                {
                    return data.FirstOrDefault().ERROR_MSG;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// 审核出库单状态
        /// </summary>
        /// <returns></returns>
        public string CancelAudit(List<string> shippingids,bool isAgree)
        {
            // Collects one message per rejected order; an empty string on return means every order
            // was reviewed.
            var result = String.Empty;
            // The logged-in user is read once and written as the reviewer of every order in this
            // call.
            var autoinfo = UserContext.GetLoginUser();
            // Passed by ref on every iteration, so whatever the first scope leaves in wh is what
            // later iterations pass.
            WHConfigQueryDTO wh = null;
            foreach (var shippingid in shippingids)
            {
                // Each order resolves its repositories and unit of work from its own scope, and
                // that scope is disposed at the end of the iteration.
                using (IWorkContextScope containerScope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var unityInfo = containerScope.WorkContext as IWmsWorkContext;

                    // Setting SYS-Solnoren-10001 is a comma-separated list of order types that may
                    // be reviewed. If it is empty or missing, the whole call fails with an
                    // exception, not a message.
                    var outboundSetting = SCM.WMS7.Service.Common.CacheMethod.GetSysSetting("SYS-Solnoren-10001", unityInfo);
                    // The throw happens inside the loop, so orders already committed in earlier
                    // iterations stay committed.
                    if (string.IsNullOrEmpty(outboundSetting?.VALUE))
                    {
                        throw new BusinessException(C.R("订单类型设置不能为空"));
                    }
                    // Values are compared exactly and untrimmed: with "SO,RT" an order of type RT
                    // is reviewable, with "SO, RT" it is not, because the entry is " RT".
                    var orderTypes = outboundSetting.VALUE.Split(',');

                    var crShippingOrder = unityInfo.Resolve<CrudRepository<shipping_order>>();
                    var uowtranc = unityInfo.Resolve<UnitOfWork<scmwmsContext>>();
                    var repo = unityInfo.Resolve<CrudRepositoryBase>();

                    var shippingOrdermodel = crShippingOrder.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingid, true).FirstOrDefault();
                    if (shippingOrdermodel == null)
                    {
                        result += string.Format(C.R("{0},该单号没有查到出库单信息！"), shippingid);
                        continue;
                    }
                    if (!orderTypes.Contains(shippingOrdermodel.ORDER_TYPE_SC))
                    {
                        result += string.Format(C.R("{0},本订单不在审核范围，请进行设置后再执行审核操作！"), shippingOrdermodel.SHIPPING_ORDER_ID);
                        continue;
                    }
                    //只有为Y时，才可以审核
                    if (shippingOrdermodel.IS_CANCEL != "Y")
                    {
                        result += string.Format(C.R("{0},该订单无取消申请，不需要审核！"), shippingOrdermodel.SHIPPING_ORDER_ID);
                        continue;
                    }
                    // SO_UDF25 holds the review outcome; either recorded value means the order was
                    // reviewed before, so it is not reviewed again.
                    if(shippingOrdermodel.shipping_udf.SO_UDF25 == "同意" || shippingOrdermodel.shipping_udf.SO_UDF25 == "驳回")
                    {
                        result += string.Format(C.R("{0},该订单已经审核，不能重复审核！"), shippingOrdermodel.SHIPPING_ORDER_ID);
                        continue;
                    }
                    // SO_UDF22 records the reviewer's user id and SO_UDF23 the review time as
                    // text.
                    shippingOrdermodel.shipping_udf.SO_UDF25 = isAgree ? "同意" : "驳回";
                    shippingOrdermodel.shipping_udf.SO_UDF22 = autoinfo.UserID;
                    shippingOrdermodel.shipping_udf.SO_UDF23 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Rejecting clears the cancel request. An order already in Cancelled status
                    // goes back to New together with its detail lines, and its tracking steps are
                    // rebuilt as below.
                    if (!isAgree)
                    {
                        shippingOrdermodel.IS_CANCEL = "N";
                        //出库状态为已取消时，需要把订单状态变为SC_New
                        if (shippingOrdermodel.ORDER_STATUS_SC == SC_DTO.CommonStatus.Cancelled)
                        {
                            //保存明细表
                            shippingOrdermodel.shipping_order_detail.ToList().ForEach(f =>
                            {
                                f.ORDER_STATUS_SC = SC_DTO.CommonStatus.New;
                            });
                            //保存SC订单头
                            shippingOrdermodel.ORDER_STATUS_SC = SC_DTO.CommonStatus.New;
                            //修改出库跟踪
                            var shippingProcesslist = repo.GetByQuery<SC_UOW_Model.shipping_process_list>(d => d.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID, true);

                            // The New step is marked complete and every other step is reset to New
                            // with its dates cleared, so tracking shows the order as just created.
                            foreach (var shippingProcess in shippingProcesslist)
                            {
                                if (shippingProcess.EXECUTE_OPSTEP_SC == SC_DTO.CommonStatus.New)
                                {
                                    shippingProcess.PROCESS_STATUS = SC_DTO.ProcessStatus.Complete;
                                    // DateTime.MinValue counts as unset, same as null: an existing
                                    // real date is kept, and otherwise the current time is
                                    // stamped.
                                    shippingProcess.EXECUTE_B_DATE = (shippingProcess.EXECUTE_B_DATE.HasValue && shippingProcess.EXECUTE_B_DATE != DateTime.MinValue) ? shippingProcess.EXECUTE_B_DATE : DateTime.Now;
                                    shippingProcess.EXECUTE_E_DATE = (shippingProcess.EXECUTE_E_DATE.HasValue && shippingProcess.EXECUTE_E_DATE != DateTime.MinValue) ? shippingProcess.EXECUTE_E_DATE : DateTime.Now;
                                }
                                else
                                {
                                    shippingProcess.PROCESS_STATUS = SC_DTO.ProcessStatus.New;
                                    shippingProcess.EXECUTE_B_DATE = null;
                                    shippingProcess.EXECUTE_E_DATE = null;
                                }
                            }

                            var shipping_process = repo.Get<SC_UOW_Model.shipping_process>(p => p.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID);
                            if (shipping_process != null)
                            {
                                // The order's operation flow is recalculated from the tracking
                                // list just changed, so it must run after the loop above.
                                shipping_process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrdermodel.SHIPPING_ORDER_ID, shipping_process.ORDER_OPERATION_FLOW, shippingProcesslist, "OT", false);
                            }
                        }
                    }
                    else
                    {
                        //如果出库状态为待出库时，可以直接将出库单状态变为取消，并将相关补货的补货单完结掉，但是其他状态，如已发货的，不能取消
                        if (shippingOrdermodel.ORDER_STATUS_SC == SC_DTO.CommonStatus.New)
                        {
                            //如果是提前补货,则将补货状态变为完结
                            foreach (var shipping_stockup_detail in repo.GetByQuery<SC_UOW_Model.shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID, true))
                            {
                                // Open stockup lines for this order are closed so no replenishment
                                // is kept for a cancelled order.
                                shipping_stockup_detail.STOCKUP_STATUS_SC = SC_DTO.OrderStockupStatus.Closed;
                            }

                            //保存明细表
                            shippingOrdermodel.shipping_order_detail.ToList().ForEach(f =>
                            {
                                f.ORDER_STATUS_SC = SC_DTO.CommonStatus.Cancelled;
                            });
                            //保存SC订单头
                            shippingOrdermodel.ORDER_STATUS_SC = SC_DTO.CommonStatus.Cancelled;
                            //修改出库跟踪
                            var shippingProcesslist = repo.GetByQuery<SC_UOW_Model.shipping_process_list>(d => d.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID, true);
                            foreach (var shippingProcess in shippingProcesslist)
                            {
                                // Both the Cancelled and New steps count as done; later steps are
                                // reset, so tracking ends at the cancellation.
                                if (shippingProcess.EXECUTE_OPSTEP_SC == SC_DTO.CommonStatus.Cancelled || shippingProcess.EXECUTE_OPSTEP_SC == SC_DTO.CommonStatus.New)
                                {
                                    shippingProcess.PROCESS_STATUS = SC_DTO.ProcessStatus.Complete;
                                    shippingProcess.EXECUTE_B_DATE = (shippingProcess.EXECUTE_B_DATE.HasValue && shippingProcess.EXECUTE_B_DATE != DateTime.MinValue) ? shippingProcess.EXECUTE_B_DATE : DateTime.Now;
                                    shippingProcess.EXECUTE_E_DATE = (shippingProcess.EXECUTE_E_DATE.HasValue && shippingProcess.EXECUTE_E_DATE != DateTime.MinValue) ? shippingProcess.EXECUTE_E_DATE : DateTime.Now;
                                }
                                else
                                {
                                    shippingProcess.PROCESS_STATUS = SC_DTO.ProcessStatus.New;
                                    shippingProcess.EXECUTE_B_DATE = null;
                                    shippingProcess.EXECUTE_E_DATE = null;
                                }
                            }

                            var shipping_process = repo.Get<SC_UOW_Model.shipping_process>(p => p.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID);
                            if (shipping_process != null)
                            {
                                shipping_process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrdermodel.SHIPPING_ORDER_ID, shipping_process.ORDER_OPERATION_FLOW, shippingProcesslist, "OT", false);
                            }
                        }
                        else
                        {
                            // For partly or fully picked or reviewed orders, only the stockup
                            // lines are closed here; the order status itself is not changed, while
                            // the approval is still recorded in the UDF fields.
                            var checkArray = new[] { SC_DTO.OrderStatus.PartPicked, SC_DTO.OrderStatus.Picked, SC_DTO.OrderStatus.PartReviewed, SC_DTO.OrderStatus.Reviewed };
                            if (checkArray.Contains(shippingOrdermodel.ORDER_STATUS_SC))
                            {
                                //不存在出库后反向补货
                                foreach (var shipping_stockup_detail in repo.GetByQuery<SC_UOW_Model.shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID, true))
                                {
                                    shipping_stockup_detail.STOCKUP_STATUS_SC = SC_DTO.OrderStockupStatus.Closed;
                                }
                            }
                            else if (new[] { SC_DTO.OrderStatus.PartShipped, SC_DTO.OrderStatus.Shipped }.Contains(shippingOrdermodel.ORDER_STATUS_SC))
                            {
                                // Shipped or partly shipped orders cannot be cancelled; any other
                                // status is refused by the branch below.
                                result += string.Format(C.R("{0},订单已发货，不可取消！"), shippingOrdermodel.SHIPPING_ORDER_ID);
                                continue;
                            }
                            else
                            {
                                result += string.Format(C.R("{0},订单状态不符合取消条件！"), shippingOrdermodel.SHIPPING_ORDER_ID);
                                continue;
                            }

                        }
                    }

                    // result also holds messages from earlier orders, so after the first order
                    // that produces a message, no later order in the same call is committed, even
                    // a valid one.
                    if (string.IsNullOrEmpty(result))
                    {
                        uowtranc.Commit();
                    }

                }
            }


            return result;
        }

        /// <summary>
        /// 新的状态推进通用方法（V2.11.4反馈23086）
        /// </summary>
        /// <param name="orderIDs">订单ID集合</param>
        /// <param name="updatedStatus">待推进到的状态（新建变到什么状态）</param>
        /// <param name="batchSize">批次处理量</param>
        /// <param name="threadCount">线程并发数量</param>
        /// <returns></returns>
        public List<ShippingOrderUpdateResult> NewShippingOrderStatusUpdate(List<string> orderIDs, int updatedStatus, int batchSize, int threadCount, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            using (IWorkContextScope containerScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unityInfo = containerScope.WorkContext as IWmsWorkContext;
                // The work is handed to the processor built on the scope's context with the given
                // batch size and thread count, and its results are returned before the scope is
                // disposed.
                var entity = new Common.ShippingOrderStatusUpdateProcessor.ShippingOrderStatusUpdateProcessor(unityInfo, orderIDs, 150, batchSize, threadCount, "Sql");
                return entity.Execute();
            }
        }

        /// <summary>
        /// The shipping order ids of the external order numbers, given comma-separated.
        /// </summary>
        public List<string> GetIdByExtID(IWmsWorkContext unity, string externalIds)
        {
            // Empty entries are dropped but the rest are not trimmed: "A,,B," gives A and B, while
            // "A, B" looks for " B".
            var ids = externalIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Unmatched external ids simply yield nothing, an external id shared by several orders
            // yields all of them, and the result order is not tied to the input order.
            return unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order>(q => ids.Contains(q.EXTERNAL_ORDER_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// Splits order lines into allocation groups by the chosen key (SKU_ID, LPN_ID, CASE_ID, LOC
        /// or BOM_SKU); an unknown key makes every line its own group. With BOM_SKU each kit's lines
        /// follow its BOM (by SEQ_NO, then component SKU) and plain lines come after all kits.
        /// </summary>
        public IEnumerable<IGrouping<string, shipping_order_detail>> GroupDetails(List<shipping_order_detail> details, string suitType)
        {
            switch (suitType)
            {
                case "SKU_ID":
                    return details.GroupBy(g => g.SKU_ID);
                case "LPN_ID":
                    return details.GroupBy(g => g.LPN_ID);
                case "CASE_ID":
                    return details.GroupBy(g => g.CASE_ID);
                case "LOC":
                    return details.GroupBy(g => g.LOC);
                case "BOM_SKU":
                    {
                        // Each distinct kit is taken once, in the order it first appears among the
                        // lines.
                        var bomSkus = details.Where(w => !string.IsNullOrEmpty(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                        if (bomSkus.Any())
                        {
                            var newDetails = new List<shipping_order_detail>();
                            // All needed BOM rows are fetched in one query rather than one query
                            // per kit.
                            var boms = _repo.GetByQuery<bom_detail>(q => bomSkus.Contains(q.BOM_ID));
                            foreach (var item in bomSkus)
                            {
                                // Lines are added in BOM order per kit; a kit line whose SKU is
                                // not a component in its BOM is not added and so drops out of the
                                // groups.
                                foreach (var bitem in boms.Where(w => w.BOM_ID == item).OrderBy(a => a.SEQ_NO).ThenBy(t => t.COMPONENT_SKU_ID))
                                {
                                    newDetails.AddRange(details.Where(w => w.BOM_SKU == item && w.SKU_ID == bitem.COMPONENT_SKU_ID));
                                }
                            }
                            // Plain lines are appended last; lines with null and with empty
                            // BOM_SKU end up in separate groups, keyed null and "".
                            newDetails.AddRange(details.Where(w => string.IsNullOrEmpty(w.BOM_SKU)));
                            details = newDetails;
                        }
                        // When no line names a kit, the original list is grouped as is, so plain
                        // lines form one group per null or empty BOM_SKU value.
                        return details.GroupBy(g => g.BOM_SKU);
                    }
                default:
                    // LINE_ID is turned into the key, so each line is its own group unless two
                    // lines share a LINE_ID.
                    return details.GroupBy(g => g.LINE_ID.ToString());
            }
        }
    }
}
