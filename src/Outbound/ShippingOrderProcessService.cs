/*
 * Creates and maintains one outbound shipping order: its header, transport, trade-partner and UDF
 * rows, its operation flow, and its lines. The constructor resolves the repository, the unit of
 * work and the caches from one work context. PrepareData fills the owner, setting and partner
 * caches for a batch of DTOs, and Create's existence checks then read from those caches. Create
 * validates the order, queues the rows on the unit of work and registers them in relatedData;
 * SetRelatedData instead points the service at an existing order. AttachOrderDetails collects new
 * lines in processDetails, and UpdateOrder folds them into the header and writes the standard
 * event log. No method here commits the unit of work.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.ApplicationWork;
using SCM.WMS7.DTO.Query.Job;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Infrastructure.Pool;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Owner = SCM.WMS7.Model.Models.owner;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Base;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.WebApi;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库订单多单服务对象
    /// </summary>
    public partial class ShippingOrderProcessService : IShippingOrderProcessService, IHasWhService
    {
        /// <summary>
        /// Work context every dependency is resolved from; it is also passed to AutoFillModelData
        /// and to the settings lookups.
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// Used only for reads: duplicate checks, the current maximum line ID and packing lookups.
        /// </summary>
        private WMSCrudRepository repo;

        /// <summary>
        /// Every insert is queued here, and nothing in this class saves it.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// 关联缓存数据
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 货主信息缓存
        /// </summary>
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// 是否新建 (Create sets it; it chooses the create or update event)
        /// </summary>
        private bool isCreate;
        /// <summary>
        /// 往来单位信息缓存
        /// </summary>
        private Common.Cache.CacheParterData parterData;
        /// <summary>
        /// 获取配置开关
        /// </summary>
        private CacheSysSetting sysSetting;
        /// <summary>
        /// 货主相关配置
        /// </summary>
        private OutboundCommonMethod commonmethod;
        /// <summary>
        /// 编辑对象
        /// </summary>
        private ShippingOrderEditDTO orderDTO;
        /// <summary>
        /// Create registers the event code on this tool, and SaveStandardMessage later writes the
        /// log through it.
        /// </summary>
        private MessageTool messageTool;

        /// <summary>
        /// 分区权限
        /// </summary>
        private RoleManage.DTO.WHConfigQueryDTO whModel;
        /// <summary>
        /// Filled on the first read of LoginUser, then reused for the life of this instance.
        /// </summary>
        private DTO_LOGIN_USER_INFO userData;

        /// <summary>
        /// 明细集合
        /// </summary>
        private List<shipping_order_detail> processDetails;
        /// <summary>
        /// 初始化服务
        /// </summary>
        /// <param name="shippingOrderId">出库ID</param>
        public void Init(string shippingOrderId)
        {
            // Sets only the ID. Order still resolves through relatedData, so SetRelatedData or
            // Create must run before any member that reads Order.
            this.ShippingOrderId = shippingOrderId;
        }


        /// <summary>
        /// Written by Init and SetRelatedData.
        /// </summary>
        public string ShippingOrderId { get; private set; }

        /// <summary>
        /// Returns the live list rather than a copy, so lines a caller adds to it are summed by
        /// UpdateOrder too.
        /// </summary>
        public List<shipping_order_detail> ProcessDetails { get => processDetails; }


        /// <summary>
        /// 设置关联数据
        /// </summary>
        /// <param name="relatedData">关联数据</param>
        public void SetRelatedData(CacheShippingOrderRelatedData relatedData)
        {
            // Binds the service to an already loaded order. From then on Order, UpdateOrder and
            // AttachOrderDetails all read this cache.
            this.relatedData = relatedData;
            this.ShippingOrderId = relatedData.OrderId;
        }
        /// <summary>
        /// 预备数据
        /// </summary>
        /// <param name="editDTOs"></param>
        public void PrepareData(List<ShippingOrderEditDTO> editDTOs)
        {
            // Blank owner IDs are dropped and repeats are collapsed before the cache is asked to
            // load them.
            var ownerIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.OWNER_ID)).Select(s => s.OWNER_ID).Distinct().ToArray();
            this.ownerInfo.AddOwners(ownerIds, true);

            // Collects the SKU owners of the loaded owners and adds the owners themselves, because
            // SetDefault falls back from SKU_OWNER_ID to OWNER_ID. For example, owners A and B,
            // where A has SKU owner C, load settings for C, A and B.
            var SkuOwnerIds = this.ownerInfo.GetOwners(ownerIds).Where(n => !string.IsNullOrEmpty(n.SKU_OWNER_ID)).Select(s => s.SKU_OWNER_ID).Distinct().ToList();
            SkuOwnerIds = SkuOwnerIds.Union(ownerIds).ToList();
            this.ownerInfo.AddOwnerRpSettings(SkuOwnerIds.ToArray());
            this.ownerInfo.AddOwnerRpSettingDetailByOwnerIds(SkuOwnerIds.ToArray());

            // Gathers the customer, carrier and transport IDs in the same way. Registering them up
            // front lets CheckCusterExist, CheckCarrierExist and CheckTransportExist answer from
            // the cache.
            var customerIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(r => r.CUSTOMER_ID).Distinct().ToArray();
            var carrierId = editDTOs.Where(n => !string.IsNullOrEmpty(n.CARRIER_ID)).Select(r => r.CARRIER_ID).Distinct().ToArray();
            var transportModeGids = editDTOs.Where(n => !string.IsNullOrEmpty(n.TRANSPORT_MODE_GID)).Select(r => r.TRANSPORT_MODE_GID).Distinct().ToArray();


            this.parterData.RegisterCustomer(customerIds);
            this.parterData.RegisterCarrier(carrierId);
            this.parterData.RegisterTransport(transportModeGids);
        }

        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Fetches the session user on the first access only.
                if (this.userData == null)
                {
                    this.userData = UserSession.UserContext.GetLoginUser();
                }
                return this.userData;
            }
        }

        private shipping_order Order
        {
            get
            {
                // The getter does not cache. Each read returns whatever order relatedData holds at
                // that moment.
                return this.relatedData.GetOrder();
            }
        }

        /// <summary>
        /// 检查是否允许执行某业务
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        /// <param name="opSetting">货主操作流程</param>
        private void CheckOwnerOPSetting(ShippingOrderEditDTO editDTO, owner_op_setting opSetting)
        {
            // Each of the five channel flags set to "N" blocks orders whose ORDER_FROM_SC names
            // that channel. Any other flag value, or any other ORDER_FROM_SC, passes.
            if (opSetting.IS_MANUL.Equals("N") && editDTO.ORDER_FROM_SC.Equals("FromManual"))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + editDTO.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + editDTO.ORDER_TYPE_SC + C.R("OutboundInfoService_000013"));
            }
            if (opSetting.IS_SO.Equals("N") && editDTO.ORDER_FROM_SC.Equals("FromSo"))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + editDTO.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + editDTO.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "SO");
            }
            if (opSetting.IS_OMS.Equals("N") && editDTO.ORDER_FROM_SC.Equals("FromOms"))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + editDTO.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + editDTO.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "OMS");
            }
            if (opSetting.IS_EDI.Equals("N") && editDTO.ORDER_FROM_SC.Equals("FromEdi"))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + editDTO.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + editDTO.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + C.R("OutboundInfoService_000015"));
            }
            if (opSetting.IS_IMPORT.Equals("N") && editDTO.ORDER_FROM_SC.Equals("FromImport"))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + editDTO.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + editDTO.ORDER_TYPE_SC + C.R("OutboundInfoService_000016"));
            }
        }
        /// <summary>
        /// 检查是否允许执行某业务
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        /// <param name="opSettingDetails">货主操作流程步长</param>
        private void CheckOwnerOPSettingDetail(ShippingOrderEditDTO editDTO, List<owner_op_setting_list> opSettingDetails)
        {
            // A setting with no steps is rejected, because Create builds the process list from
            // these steps.
            if (opSettingDetails.Count == 0)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + editDTO.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + editDTO.ORDER_TYPE_SC + C.R("OutboundInfoService_000017"));
            }
        }
        /// <summary>
        /// 生成出库单ID
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        /// <returns>出库单ID</returns>
        private string GenerateId(ShippingOrderEditDTO editDTO)
        {
            // The owner is read before the early return, but only the generated branch uses it.
            var owner = this.ownerInfo.GetOwner(editDTO.OWNER_ID, false);
            if (!string.IsNullOrEmpty(editDTO.SHIPPING_ORDER_ID))
            {
                // An ID the caller supplied is kept as it is.
                return editDTO.SHIPPING_ORDER_ID;
            }

            // Joins the owner prefix to the next number of the SHIPPING_ORDER sequence for the
            // warehouse captured at construction. For example, prefix "SO" and sequence text
            // "000123" give "SO000123". A null prefix adds nothing.
            return (owner.SO_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", whModel));
        }
        /// <summary>     
        /// 检查唯一性
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        private void CheckDuplicate(ShippingOrderEditDTO editDTO)
        {
            // The per-owner setting SYS-10002 drives the check. If it is missing, blank or "Y", no
            // duplicate check runs. "N" checks EXTERNAL_ORDER_ID alone. Any other value is a
            // comma-separated list of field names.
            var setting = CacheMethod.GetSetting("SYS-10002", editDTO.OWNER_ID, unity);
            if (setting != null && !string.IsNullOrWhiteSpace(setting.VALUE) && setting.VALUE != "Y")
            {
                var settingFieldsList = new List<string>();
                if ("N" != setting.VALUE)
                {
                    var settingFields = setting.VALUE.Split(',').RemoveNull().Distinct().ToList();

                    settingFieldsList.AddRange(settingFields);
                }
                if (settingFieldsList.Count == 0 || !settingFieldsList.Contains("EXTERNAL_ORDER_ID"))
                {
                    // EXTERNAL_ORDER_ID always leads the list. For example, "CUSTOMER_ID,PO_NO"
                    // becomes EXTERNAL_ORDER_ID, CUSTOMER_ID, PO_NO.
                    settingFieldsList.Insert(0, "EXTERNAL_ORDER_ID");
                }//先判断外部单号是否有重复

                // If the key built from the listed fields is blank once "|" characters are
                // removed, every field is empty and the check is skipped.
                if (!string.IsNullOrWhiteSpace(editDTO.GenerateUniqueKey(settingFieldsList.ToArray()).Replace("|", "")))
                {
                    var dtoProperties = typeof(ShippingOrderEditDTO).GetProperties().ToList();

                    var shippingOrderFields = dtoProperties.Select(p => p.Name).ToList();

                    // Holds the first configured name that is not a property of the DTO, or null
                    // when every name matches one.
                    var unExistsFields = settingFieldsList.FirstOrDefault(p => !shippingOrderFields.Contains(p));

                    var properties = dtoProperties.Where(p => settingFieldsList.Contains(p.Name)).ToList();

                    DefaultLambdaExpression<ShippingOrderEditDTO> expression = new DefaultLambdaExpression<ShippingOrderEditDTO>();

                    Dictionary<string, string> unexpecute = new Dictionary<string, string>();

                    // The query starts by excluding cancelled orders, so a cancelled order never
                    // counts as a duplicate.
                    var f = new DefaultLambdaExpression<v_shipping_list>(p => p.ORDER_STATUS_SC != CommonStatus.Cancelled);

                    foreach (PropertyInfo item in properties)
                    {
                        var value = item.GetValue(editDTO, null);
                        // Fields with empty values add no condition. Only filled fields narrow the
                        // match and appear in the error message.
                        if (value != null && !value.ToString().CheckIsNull())
                        {
                            f.Append(item.Name, value);
                            expression.Append(item.Name, value);
                            unexpecute.Add(item.Name, value.ToString());
                        }

                    }
                    // Takes the first non-cancelled order matching every filled field.
                    var entity = repo.GetQueryableByQuery(f.GetExpression()).FirstOrDefault();
                    // When the setting names a field the DTO lacks and another order matches, the
                    // error names that field.
                    if (!string.IsNullOrEmpty(unExistsFields) && entity != null && entity.SHIPPING_ORDER_ID != editDTO.SHIPPING_ORDER_ID)
                    {
                        throw new BusinessException(string.Format(C.R("OutboundInfoService_000009"), unExistsFields));
                    }
                    ShippingOrderEditDTO result = null;
                    if (result == null && entity != null)
                    {
                        result = entity.Map<v_shipping_list, ShippingOrderEditDTO>();
                    }
                    // A match on the order's own ID is not a duplicate, which lets an order be
                    // re-saved. During Create the ID may still be empty, so any match fails unless
                    // the caller supplied that same ID.
                    if (result != null && entity.SHIPPING_ORDER_ID != editDTO.SHIPPING_ORDER_ID)
                    {
                        string refMsg = string.Empty;
                        foreach (KeyValuePair<string, string> kv in unexpecute)
                        {
                            // The message lists each field label and value, then names the
                            // existing order. It carries code OT000002.
                            refMsg = refMsg + C.R(kv.Key) + "：" + kv.Value + ",";
                        }
                        refMsg += C.R(string.Format(C.R("OutboundInfoService_000010"), result.SHIPPING_ORDER_ID));
                        throw new BusinessException(refMsg, "OT000002");
                    }
                }
            }
        }

        /// <summary>
        /// 检查是否为空
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        private void CheckRequired(ShippingOrderEditDTO editDTO)
        {
            // Owner and order type are required because SetDefault and the owner-setting lookup in
            // Create both depend on them.
            if (string.IsNullOrEmpty(editDTO.OWNER_ID))
            {
                throw new BusinessException(C.R("货主不能为空"));
            }
            if (string.IsNullOrEmpty(editDTO.ORDER_TYPE_SC))
            {
                throw new BusinessException(C.R("OutboundInfoService_000005"));
            }
        }
        /// <summary>
        /// 检查货主是否存在
        /// </summary>
        /// <param name="ownerId">货主id</param>
        private void CheckOwnerExist(string ownerId)
        {

            // An empty ID is skipped here because CheckRequired has already rejected it. An ID the
            // cache cannot resolve is rejected.
            if (!string.IsNullOrEmpty(ownerId) && this.ownerInfo.GetOwner(ownerId, false) == null)
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + ownerId + C.R("TradePartner_000002"));
            }

        }
        /// <summary>
        /// 检查承运方是否存在
        /// </summary>
        /// <param name="carrierId">承运方id</param>
        private void CheckCarrierExist(string carrierId)
        {
            // Carrier is optional and is checked only when given, against the cache that
            // PrepareData filled.
            if (!string.IsNullOrEmpty(carrierId) && (this.parterData.GetCarrier(carrierId) == null))
            {
                throw new BusinessException(C.R("InboundInfoService_000004") + carrierId + C.R("BillingService_000015"));
            }
        }

        private void CheckCusterExist(string customerId)
        {

            // Customer is optional and is checked the same way against the partner cache.
            if (!string.IsNullOrEmpty(customerId) && (this.parterData.GetCustomer(customerId) == null))
            {
                throw new BusinessException(C.R("BaseInfoService_000259") + customerId + C.R("TradePartner_000002"));
            }
        }
        /// <summary>
        /// 检查运输方式是否存在
        /// </summary>
        /// <param name="transportModeGid">运输方式</param>
        private void CheckTransportExist(string transportModeGid)
        {
            // Transport mode is optional and is checked the same way against the partner cache.
            if (!string.IsNullOrEmpty(transportModeGid) && (this.parterData.GetTransport(transportModeGid) == null))
            {
                throw new BusinessException(C.R("InboundInfoService_000002") + transportModeGid + C.R("BillingService_000015"));
            }
        }
        /// <summary>
        /// 检查OMS单号是否重复
        /// </summary>
        /// <param name="outboundId">OMS单号</param>
        private void CheckOMSIdDuplicate(string outboundId)
        {
            if (!string.IsNullOrEmpty(outboundId))
            {
                // Any stored order with this OMS number fails, whatever its status.
                // CheckDuplicate, by contrast, ignores cancelled orders.
                var result = repo.GetByQuery<shipping_order>(q => q.OUTBOUND_ID == outboundId, true, true);
                if (result != null && result.Count > 0)
                {
                    throw new BusinessException(C.R("OUTBOUND_ID") + "：" + outboundId + C.R("OutboundInfoService_000011"));
                }
            }
        }
        /// <summary>
        /// 检查是否配置货主作业
        /// </summary>
        /// <param name="data">单据对象</param>
        /// <param name="flowDatas">货主作业流程</param>
        private void CheckOwnerSettings(ShippingOrderEditDTO data, List<owner_op_setting> flowDatas)
        {
            // An owner with no operation setting for this order type cannot be created.
            if (flowDatas == null || !flowDatas.Any())
                throw new BusinessException($"{C.R("SKU_OWNER_ID")}:{data.SKU_OWNER_ID},{C.R("ORDER_TYPE_SC")}:{data.ORDER_TYPE_SC}," + C.R("OutboundInfoService_000012"));
        }
        /// <summary>
        /// 创建方法
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        public void Create(ShippingOrderEditDTO editDTO)
        {
            // Marks this instance as a creation, which SendAppointmentMessage uses to pick the
            // create event title. The registered code is the one SaveStandardMessage logs under.
            isCreate = true;
            this.messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CREATE);
            // Keeps the DTO so SaveStandardMessage logs the submitted data instead of remapping
            // the header.
            this.orderDTO = editDTO;
            #region 基础校验
            // Required fields are checked before the lookups that depend on them. The cache checks
            // run before the two database duplicate queries.
            this.CheckRequired(editDTO);

            this.CheckOwnerExist(editDTO.OWNER_ID);

            this.CheckCarrierExist(editDTO.CARRIER_ID);

            this.CheckCusterExist(editDTO.CUSTOMER_ID);

            this.CheckTransportExist(editDTO.TRANSPORT_MODE_GID);

            this.CheckDuplicate(editDTO);

            this.CheckOMSIdDuplicate(editDTO.OUTBOUND_ID);
            #endregion

            // The ID is produced only after every check passes, so a rejected order never reaches
            // the number generator.
            editDTO.SHIPPING_ORDER_ID = this.GenerateId(editDTO);

            // Must run before the settings lookup below, which reads the SKU_OWNER_ID that it
            // fills.
            this.SetDefault(editDTO); //处理默认值值

            // Keeps only the settings of this order type. OutboundCommonMethod then chooses one of
            // them.
            var flowDatas = this.ownerInfo.GetOwnerOpSettings(editDTO.SKU_OWNER_ID).Where(w => w.ORDER_TYPE_SC == editDTO.ORDER_TYPE_SC).ToList();

            this.CheckOwnerSettings(editDTO, flowDatas);

            var opSetting = this.commonmethod.ReturnSettngFilter(this.unity, editDTO, flowDatas, this.ownerInfo);

            var opSettingDetails = this.ownerInfo.GetOwnerOpSettingLists(opSetting.OOPS_GUID);


            //检查是否允许执行某业务
            this.CheckOwnerOPSetting(editDTO, opSetting);

            this.CheckOwnerOPSettingDetail(editDTO, opSettingDetails);

            #region 构建出库单
            // The header, transport, trade-partner and UDF rows are all mapped from the same DTO.
            // Each row is completed by AutoFillModelData before it is queued.
            var order = new shipping_order();
            editDTO.Map<ShippingOrderEditDTO, shipping_order>(order);
            order.AutoFillModelData(unity);
            unitOfWork.Insert(order);
            #endregion

            #region 构建出库运输信息
            var shippingTransport = new shipping_transport();
            editDTO.Map<ShippingOrderEditDTO, shipping_transport>(shippingTransport);
            shippingTransport.AutoFillModelData(unity);
            unitOfWork.Insert(shippingTransport);
            #endregion

            #region 构建出库往来单位
            var shippingTradePartner = new shipping_trade_partner();
            editDTO.Map<ShippingOrderEditDTO, shipping_trade_partner>(shippingTradePartner);
            shippingTradePartner.AutoFillModelData(unity);
            unitOfWork.Insert(shippingTradePartner);
            #endregion

            #region 构建出库Udf 
            var shippingOrderUdf = new shipping_udf();
            editDTO.Map<ShippingOrderEditDTO, shipping_udf>(shippingOrderUdf);
            shippingOrderUdf.AutoFillModelData(unity);
            unitOfWork.Insert(shippingOrderUdf);
            #endregion

            #region 构建作业流程



            #region 生成主流程
            // The flow header copies the step flags of the chosen setting. An empty
            // wave-after-allocate flag is stored as "N".
            var process = new shipping_process()
            {
                WH_ID = editDTO.WH_ID,
                ORDER_ID = editDTO.SHIPPING_ORDER_ID,
                IS_ORDER_HANDOVER = opSetting.IS_HANDOVER,
                IS_ORDER_REVIEW = opSetting.IS_REVIEW,
                IS_ORDER_LOADING = opSetting.IS_LOADING,
                IS_ORDER_STOCKUP = opSetting.IS_STOCKUP,
                IS_ORDER_WAVE = opSetting.IS_WAVE,
                IS_ORDER_WAVE_AFTER_ALLOCATE = string.IsNullOrEmpty(opSetting.IS_WAVE_AFTER_ALLOCATE) ? "N" : opSetting.IS_WAVE_AFTER_ALLOCATE,
                IS_ORDER_WEIGHT = opSetting.IS_WEIGHT,
                OOPS_GUID = opSetting.OOPS_GUID
            };
            process.AutoFillModelData(unity);
            unitOfWork.Insert(process);
            #endregion

            #region 生成作业流程列表
            // System code texts override the step descriptions that the setting carries.
            Dictionary<string, string> executeOpStepDic = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity);
            var processDetails = new List<shipping_process_list>();
            // Steps are built in SEQ_NO order, and each receives a fresh GUID as 32 hex digits
            // without dashes.
            foreach (var opSettingDetail in opSettingDetails.OrderBy(n => n.SEQ_NO))
            {
                var detail = new shipping_process_list()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = editDTO.WH_ID,
                    ORDER_ID = editDTO.SHIPPING_ORDER_ID,
                    SEQ_NO = opSettingDetail.SEQ_NO,
                    EXECUTE_OPSTEP_SC = opSettingDetail.EXECUTE_STEP_SC,
                    EXECUTE_OPSTEP_DESCR = opSettingDetail.EXECUTE_STEP_DESCR

                };
                // The New step counts as finished at creation, with begin and end both set to now.
                // Later steps keep their default status.
                if (opSettingDetail.EXECUTE_STEP_SC.Equals(OrderStatus.New))
                {
                    detail.PROCESS_STATUS = ProcessStatus.Complete;
                    detail.EXECUTE_B_DATE = DateTime.Now;
                    detail.EXECUTE_E_DATE = DateTime.Now;
                }


                if (executeOpStepDic.ContainsKey(detail.EXECUTE_OPSTEP_SC.ToString()))
                {
                    detail.EXECUTE_OPSTEP_DESCR = executeOpStepDic[detail.EXECUTE_OPSTEP_SC.ToString()];
                }
                detail.AutoFillModelData(unity);
                unitOfWork.Insert(detail);
                processDetails.Add(detail);
            }

            // The flow text is computed from the finished step list, so it can only be set after
            // the loop.
            process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(editDTO.SHIPPING_ORDER_ID, opSetting.ORDER_OPERATION_FLOW, processDetails, "OT");
            unitOfWork.Insert(process);
            #endregion

            #endregion

            #region 设置当前活动对象
            // Registering the new order in the cache makes Order, UpdateOrder and
            // AttachOrderDetails work on this instance. No lines, lots or line UDFs exist yet,
            // hence the nulls.
            this.relatedData.Register(order.SHIPPING_ORDER_ID, null);

            this.relatedData.SetData(order, process, processDetails, null, null, null, null, shippingTradePartner, shippingTransport, shippingOrderUdf);

            this.relatedData.InitData(new List<shipping_order>() { order }, new List<shipping_process>() { process }, processDetails, new List<shipping_trade_partner>() { shippingTradePartner }, new List<shipping_transport>() { shippingTransport }, new List<shipping_udf>() { shippingOrderUdf });

            #endregion

        }

        /// <summary>
        /// Restores, on an edit DTO, the header fields an edit must not change, taking them from
        /// the stored order.
        /// </summary>
        private void NotEditOrderInfo(ShippingOrderEditDTO editDTO)
        {
            var order = this.relatedData.GetOrder();

            // A zero total in the DTO keeps the stored value, while a non-zero one wins. For
            // example, DTO 0 and stored 150 give 150, while DTO 200 gives 200.
            editDTO.TOTAL_ORIGINAL_QTY = editDTO.TOTAL_ORIGINAL_QTY.GetDecValue() == 0 ? order.TOTAL_ORIGINAL_QTY : editDTO.TOTAL_ORIGINAL_QTY;
            editDTO.TOTAL_ORDER_QTY = editDTO.TOTAL_ORDER_QTY.GetDecValue() == 0 ? order.TOTAL_ORDER_QTY : editDTO.TOTAL_ORDER_QTY;
            editDTO.TOTAL_CASE_QTY = editDTO.TOTAL_CASE_QTY.GetDecValue() == 0 ? order.TOTAL_CASE_QTY : editDTO.TOTAL_CASE_QTY;
            editDTO.TOTAL_AMOUNT = editDTO.TOTAL_AMOUNT.GetDecValue() == 0 ? order.TOTAL_AMOUNT : editDTO.TOTAL_AMOUNT;
            editDTO.TOTAL_GROSS_WGT = editDTO.TOTAL_GROSS_WGT.GetDecValue() == 0 ? order.TOTAL_GROSS_WGT : editDTO.TOTAL_GROSS_WGT;
            editDTO.TOTAL_NET_WGT = editDTO.TOTAL_NET_WGT.GetDecValue() == 0 ? order.TOTAL_NET_WGT : editDTO.TOTAL_NET_WGT;
            editDTO.TOTAL_VOLUME = editDTO.TOTAL_VOLUME.GetDecValue() == 0 ? order.TOTAL_VOLUME : editDTO.TOTAL_VOLUME;
            editDTO.TOTAL_STOCKUP_QTY = editDTO.TOTAL_STOCKUP_QTY.GetDecValue() == 0 ? order.TOTAL_STOCKUP_QTY : editDTO.TOTAL_STOCKUP_QTY;

            // Wave links are copied only when the stored order is in a wave, so an unwaved order
            // keeps the DTO's values.
            if (!string.IsNullOrEmpty(order.WAVE_ID))
            {
                editDTO.WAVE_ID = order.WAVE_ID;
                editDTO.WAVE_ACTION_ID = order.WAVE_ACTION_ID;
            }


            // Status, OMS number, close date, SKU count and the flags always come from the stored
            // order.
            editDTO.ORDER_STATUS_SC = order.ORDER_STATUS_SC.ToString();
            editDTO.PREALLOCATED_STATUS_SC = order.PREALLOCATED_STATUS_SC.ToString();
            editDTO.STOCKUP_STATUS_SC = order.STOCKUP_STATUS_SC.ToString();
            editDTO.OUTBOUND_ID = order.OUTBOUND_ID;
            editDTO.CLOSED_DATE = order.CLOSED_DATE;
            editDTO.SKU_COUNT = order.SKU_COUNT;

            editDTO.ACTUAL_WEIGHT = editDTO.ACTUAL_WEIGHT.GetDecValue() == 0 ? order.ACTUAL_WEIGHT : editDTO.ACTUAL_WEIGHT;
            editDTO.IS_BILLING = order.IS_BILLING;
            editDTO.IS_CANCEL = order.IS_CANCEL;
            editDTO.IS_EDI_SYNC = order.IS_EDI_SYNC;
            editDTO.IS_EDI_SYNC_T = order.IS_EDI_SYNC_T;
            editDTO.IS_WAVE = order.IS_WAVE;
            // For an order still New, UpdateQty is given 0 for the four named quantity fields.
            if (order.ORDER_STATUS_SC == OrderStatus.New)
            {
                editDTO.UpdateQty(0, "TOTAL_ORIGINAL_QTY", "TOTAL_ORDER_QTY", "CONTAINER_QTY", "TOTAL_STOCKUP_QTY");
            }

        }

        /// <summary>
        /// 记录出库单标准消息 (the event code registered by Create or the update step)
        /// </summary>
        private void SaveStandardMessage()
        {
            // Uses the DTO kept by Create if there is one, otherwise the current header mapped to
            // a DTO.
            this.messageTool.SaveStandardPostEventLog(this.orderDTO ?? this.Order.Map<shipping_order, ShippingOrderEditDTO>(), this.Order.SHIPPING_ORDER_ID);
        }

        /// <summary>
        /// 送预约消息到CRM
        /// </summary>
        public void SendAppointmentMessage()
        {
            // Runs only when the trade-partner row has IS_APPOINTMENT set to "Y".
            if (this.relatedData.GetParter().IS_APPOINTMENT != "Y") { return; }
            try
            {
                ShippingOrderEditDTO dto = new ShippingOrderEditDTO();
                DTO_LOGIN_USER_INFO loginUser = UserSession.UserContext.GetLoginUser();
                string userSessionID = UserSession.UserContext.GetUserSessionID();
                // The message DTO merges the header, UDF, partner and transport rows. Each line
                // then gets its lot and UDF rows, matched by LINE_ID.
                this.relatedData.GetOrder().Map(dto);
                this.relatedData.GetUdf().Map(dto);
                this.relatedData.GetParter().Map(dto);
                this.relatedData.GetTransport().Map(dto);
                List<ShippingOrderDetailEditDTO> details = new List<ShippingOrderDetailEditDTO>();
                foreach (shipping_order_detail item in this.relatedData.GetDetails())
                {
                    ShippingOrderDetailEditDTO detailDTO = item.Map<shipping_order_detail, ShippingOrderDetailEditDTO>();
                    this.relatedData.GetDetailLot(item.LINE_ID).Map<shipping_detail_lot, ShippingOrderDetailEditDTO>(detailDTO);
                    this.relatedData.GetDetailUdf(item.LINE_ID).Map<shipping_detail_udf, ShippingOrderDetailEditDTO>(detailDTO);
                    details.Add(detailDTO);
                }
                dto.ShippingOrderDetailList = details;
                // Create sets isCreate, which selects the create title. A service that was not
                // created here sends the update title.
                if (this.isCreate)
                {
                    MessageTool.SaveEventLog("WMS", C.R("AMS预约推单出库"), dto.JsonSerializer(), loginUser, userSessionID, loginUser.TTID, string.Empty, string.Empty, dto.SHIPPING_ORDER_ID, null, false);
                }
                else
                {
                    MessageTool.SaveEventLog("WMS", C.R("AMS预约推单出库更新"), dto.JsonSerializer(), loginUser, userSessionID, loginUser.TTID, string.Empty, string.Empty, dto.SHIPPING_ORDER_ID, null, false);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or logging is logged and swallowed, so a failed
                // message does not stop the order flow.
                LogEx.LogInfo("发送入库[" + this.Order.SHIPPING_ORDER_ID + "]预约消息失败:" + ex.JsonSerializer());
            }
        }

        /// <summary>
		/// 创建明细方法
		/// </summary>
		/// <param name="editDTO">编辑对象</param>
		public void CreateDetail(ShippingOrderDetailEditDTO editDTO)
        {

        }

        /// <summary>
        /// 编辑方法
        /// </summary>
        /// <param name="editDTO">编辑对象</param>
        public void UpdateDetail(ShippingOrderDetailEditDTO editDTO)
        {

        }
        /// <summary>
        /// 发运
        /// </summary>
        /// <param name="order">订单信息</param>
        public void Shipping(shipping_order order)
        {

        }
        /// <summary>
        /// 更新订单
        /// </summary>
        /// <param name="isMustUpdateStatus">是否更新订单状态</param>
        public void UpdateOrder(bool isMustUpdateStatus = false)
        {
            // The switch is registered before UpdateTotalQty reads it. The SKU count and totals
            // are updated before the status step, and the event log is written last.
            this.sysSetting.Register(this.Order.OWNER_ID, CacheSysSetting.ORDER_SUMMARY_DETAIL_DIMENSION_SWITCH);
            this.UpdateSkuCount();
            this.UpdateTotalQty();
            this.UpdateOrderStatus(isMustUpdateStatus);
            this.SaveStandardMessage();
        }

        /// <summary>
        /// 更新总量
        /// </summary>
        private void UpdateTotalQty()
        {
            // With no attached lines the header totals stay as they are.
            if (this.processDetails.Count == 0)
            {
                return;
            }
            // The switch decides whether weight and volume are summed as well as the quantities.
            bool isContainsUOM = this.sysSetting.IsSettingSwitchOn(CacheSysSetting.ORDER_SUMMARY_DETAIL_DIMENSION_SWITCH, this.Order.OWNER_ID);

            foreach (var detail in this.processDetails)
            {
                // Fixed at 1, so each line quantity is added unchanged.
                decimal ratio = 1;

                // Adds onto the header's current totals rather than recomputing them. For example,
                // TOTAL_ORDER_QTY 10 plus lines of 3 and 5 gives 18.
                this.Order.TOTAL_ORDER_QTY = this.Order.TOTAL_ORDER_QTY + (detail.ORDER_QTY * ratio);
                this.Order.TOTAL_ALLOCATED_QTY = this.Order.TOTAL_ALLOCATED_QTY + (detail.ALLOCATED_QTY * ratio);
                this.Order.TOTAL_PICKED_QTY = this.Order.TOTAL_PICKED_QTY + (detail.PICKED_QTY * ratio);
                this.Order.TOTAL_SHIPPED_QTY = this.Order.TOTAL_SHIPPED_QTY + (detail.SHIPPED_QTY * ratio);
                this.Order.TOTAL_REVIEWED_QTY = this.Order.TOTAL_REVIEWED_QTY + (detail.REVIEWED_QTY * ratio);
                this.Order.TOTAL_STOCKUP_QTY = this.Order.TOTAL_STOCKUP_QTY + (detail.STOCKUP_QTY * ratio);
                this.Order.TOTAL_REP_QTY = this.Order.TOTAL_REP_QTY + (detail.REP_QTY * ratio);
                this.Order.TOTAL_REP_CONFIRM_QTY = this.Order.TOTAL_REP_CONFIRM_QTY + (detail.REP_CONFIRM_QTY * ratio);
                this.Order.TOTAL_AMOUNT = this.Order.TOTAL_AMOUNT + (detail.TOTAL_AMOUNT * ratio);

                if (isContainsUOM)
                {
                    this.Order.TOTAL_GROSS_WGT = this.Order.TOTAL_GROSS_WGT + (detail.TOTAL_GROSS_WGT * ratio);
                    this.Order.TOTAL_NET_WGT = this.Order.TOTAL_NET_WGT + (detail.TOTAL_NET_WGT * ratio);
                    this.Order.TOTAL_VOLUME = this.Order.TOTAL_VOLUME + (detail.TOTAL_VOLUME * ratio);
                }

            }
        }

        /// <summary>
        /// 更新SKU数量
        /// </summary>
        private void UpdateSkuCount()
        {
            // With no attached lines the stored SKU count is left unchanged.
            if (this.processDetails.Count == 0)
            {
                return;
            }
            var orderSkuCount = 0;
            var otherLineIds = this.processDetails.Select(n => n.LINE_ID).ToArray();

            // Starts from the stored lines of this order. The query is deferred, so the filters
            // below compose before any read.
            var otherDetails = repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == this.Order.SHIPPING_ORDER_ID);

            // Excludes the attached lines in groups of 1000 line IDs. Each group adds one NOT IN
            // condition, which keeps every list bounded.
            var batch = new BatchProcess<decimal>(otherLineIds, 1000);
            while (!batch.IsProcessEnd)
            {
                var batchLineIds = batch.GetProcessData();
                otherDetails = otherDetails.Where(n => !batchLineIds.Contains(n.LINE_ID));
            }

            // A SKU that is both in a stored line and in a process line is counted once.
            var otherSkuIds = otherDetails.Select(n => n.SKU_ID).Distinct().ToList();
            orderSkuCount = otherSkuIds.Count;

            // Example: stored lines with SKUs A and B, plus attached lines with SKUs B and C, give
            // 2 + 1 = 3.
            orderSkuCount += this.processDetails.Select(n => n.SKU_ID).Distinct().Count(n => !otherSkuIds.Contains(n));

            this.Order.SKU_COUNT = orderSkuCount;

        }


        /// <summary>
        /// 计算未复核完的出库单号
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public List<string> CalcUnReviewShippingOrderIds(QueryModel filter)
        {
            //计算出单据
            var shippingOrderIds = repo.GetQueryableByQuery<v_shipping_list>().Where(filter).Select(s => s.SHIPPING_ORDER_ID).ToList();
            //计算作业没完成的出库单
            var canProcessStatus = new[] { ProcessStatus.New, ProcessStatus.Processing };
            // The order IDs are loaded first, and the step query then matches orders whose Review
            // step is still New or Processing.
            var query = repo.GetQueryableByQuery<shipping_process_list>(w => shippingOrderIds.Contains(w.ORDER_ID) && w.EXECUTE_OPSTEP_SC == OrderOptionStep.Review && canProcessStatus.Contains(w.PROCESS_STATUS));
            // No Distinct is applied, so an order appears once for each matching review row.
            return query.Select(s => s.ORDER_ID).ToList();
        }

        /// <summary>
        /// 订单无法配货
        /// </summary>
        /// <param name="orderId"></param>
        public void ProhibitShippingAllowed(string orderId)
        {
            // The public entry point runs the shared-packing check and throws if the order is
            // packed with others.
            MulitOrdePackingProhibitShippingAllowed(orderId);
        }

        /// <summary>
        /// The services and caches the members above read (none was assigned anywhere), resolved from the work context as
        /// InvMoveServiceNew resolves its own.
        /// </summary>
        public ShippingOrderProcessService(IWmsWorkContext unity)
        {
            // Every dependency is resolved once from the same context. The warehouse is captured
            // here for GenerateId, and the line list starts empty.
            this.unity = unity;
            this.repo = unity.Resolve<WMSCrudRepository>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.parterData = unity.Resolve<Common.Cache.CacheParterData>();
            this.sysSetting = unity.Resolve<CacheSysSetting>();
            this.commonmethod = unity.Resolve<OutboundCommonMethod>();
            this.messageTool = unity.Resolve<MessageTool>();
            this.whModel = CommonMethod.GetWh(unity);
            this.processDetails = new List<shipping_order_detail>();
        }

        /// <summary>
        /// 处理默认值: the goods owner falls back to the order owner (Create then reads the owner settings by SKU_OWNER_ID, as
        /// ShippingOrderService.FullSkuOwnerId does) and a new order starts in status New.
        /// </summary>
        private void SetDefault(ShippingOrderEditDTO editDTO)
        {
            editDTO.SKU_OWNER_ID = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            // The status is forced to New, whatever the caller supplied.
            editDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
        }

        /// <summary>
        /// 附加明细: with action "new" the lines become lines of the current order - each DTO mapped onto shipping_order_detail,
        /// shipping_detail_lot and shipping_detail_udf as Create maps the header, in status New, numbered after the order's
        /// last line when it carries no LINE_ID - and the lines UpdateOrder then sums. isCreate (the interface's IsCheckStatus):
        /// the order must still be New.
        /// </summary>
        public void AttachOrderDetails(List<ShippingOrderDetailEditDTO> details, string action = "new", bool isCreate = true)
        {
            // A null or empty list, or any action other than "new", returns without doing
            // anything.
            if (details == null || !details.Any() || action != "new")
            {
                return;
            }
            var order = this.Order;
            // With isCreate true, lines may only be added to an order that is still New. The error
            // shows the current status.
            if (isCreate && order.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(C.R("ORDER_STATUS_SC") + ":" + order.ORDER_STATUS_SC);
            }
            // The highest stored line ID, or 0 when the order has no lines yet.
            var lineId = repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Select(n => (decimal?)n.LINE_ID).Max() ?? 0;
            // Also counts lines attached earlier in this instance. They are only queued, so the
            // repository cannot see them yet.
            lineId = Math.Max(lineId, this.processDetails.Select(n => (decimal?)n.LINE_ID).Max() ?? 0);
            foreach (var editDTO in details)
            {
                editDTO.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                editDTO.OWNER_ID = order.OWNER_ID;
                editDTO.SKU_OWNER_ID = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? order.SKU_OWNER_ID : editDTO.SKU_OWNER_ID;
                editDTO.WH_ID = order.WH_ID;
                editDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
                // A supplied positive ID is kept, while any other gets the next number. For
                // example, a stored maximum of 3 and DTO IDs 0, 7, 0 give 4, 7, 8.
                editDTO.LINE_ID = editDTO.LINE_ID > 0 ? editDTO.LINE_ID : ++lineId;
                lineId = Math.Max(lineId, editDTO.LINE_ID);

                var detail = new shipping_order_detail();
                editDTO.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(detail);
                detail.AutoFillModelData(unity);
                unitOfWork.Insert(detail);

                var detailLot = new shipping_detail_lot();
                editDTO.Map<ShippingOrderDetailEditDTO, shipping_detail_lot>(detailLot);
                detailLot.AutoFillModelData(unity);
                unitOfWork.Insert(detailLot);

                var detailUdf = new shipping_detail_udf();
                editDTO.Map<ShippingOrderDetailEditDTO, shipping_detail_udf>(detailUdf);
                detailUdf.AutoFillModelData(unity);
                unitOfWork.Insert(detailUdf);

                // Collected here so UpdateOrder's SKU count and totals include the new lines.
                this.processDetails.Add(detail);
            }
        }

        /// <summary>
        /// 更新订单状态: the order's flow (shipping_process / shipping_process_list of the related data) is recomputed from its
        /// lines (OutboundCommonMethod.UpdateShippingOrderProcess); an order still New is left alone unless isMustUpdateStatus.
        /// </summary>
        private void UpdateOrderStatus(bool isMustUpdateStatus)
        {
            // An order still New is not recomputed unless isMustUpdateStatus forces it.
            if (this.Order.ORDER_STATUS_SC == OrderStatus.New && !isMustUpdateStatus)
            {
                return;
            }
            this.commonmethod.UpdateShippingOrderProcess(this.unity, this.relatedData);
        }

        /// <summary>
        /// 多单装箱禁止发货校验 (run when an order is cancelled, "取消订单时检查取消是否可以被允许"): an order packed in a packing
        /// order together with other orders (shipping_packing_order_list) may not be cancelled on its own - the shared cartons
        /// would ship without it; the message names that packing order.
        /// </summary>
        private void MulitOrdePackingProhibitShippingAllowed(string orderId)
        {
            // Finds every packing order that contains this order.
            var packingIds = repo.GetQueryableByQuery<shipping_packing_order_list>(n => n.SHIPPING_ORDER_ID == orderId).Select(n => n.SHIPPING_PACKING_ID).Distinct().ToList();
            // Looks for any other order in those packings. FirstOrDefault returns null when the
            // order is packed alone or not packed at all.
            var sharedPackingId = repo.GetQueryableByQuery<shipping_packing_order_list>(n => packingIds.Contains(n.SHIPPING_PACKING_ID) && n.SHIPPING_ORDER_ID != orderId).Select(n => n.SHIPPING_PACKING_ID).FirstOrDefault();
            if (sharedPackingId != null)
            {
                throw new BusinessException(C.R("SHIPPING_PACKING_ID") + ":" + sharedPackingId + "," + C.R("SHIPPING_ORDER_ID") + ":" + orderId);
            }
        }

        public WHConfigQueryDTO WhConfig
        {
            get
            {
                // Reads the warehouse on every call, unlike whModel, which is captured once in the
                // constructor.
                return CommonMethod.GetWh(this.unity);
            }
        }

    }
}
