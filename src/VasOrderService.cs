/*
 * Creates, edits, deletes, closes and force-closes value-added service (VAS) work orders, and
 * manages their status rows, class-type rows and detail lines. Collaborators are resolved from the
 * work context in the constructor. The batch operations (close, force close, delete) handle each
 * order ID on its own: each runs in its own Commit, and any failure is recorded in a SyncResult
 * instead of stopping the batch. The close paths call Init(id) first, which sets the shared
 * _vasOrder that the lazily loaded Details, PutawayDetails and ManufacturePlan properties read;
 * these caches stay filled for as long as the service instance lives.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Service.Message.DTO.Sales;
using Quantum.Wcf.SFC.Contract.Models;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MessageQueue;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.My;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.MessageQueue;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.Yard;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        private IVasOrderRelatedData vasOrderRelatedData;
        private IWmsWorkContext _unity;
        private WMSUnitOfWork _unitOfWork;
        private BaseDataServiceEx _baseDataEx;
        private WMSCrudRepository _repo;
        private InvCommonMethod _invcommonMethod;

        private NextNumGenService _nextNumService;

        private DTO_LOGIN_USER_INFO _user;

        private InvCommonMethod _invCommonMethod;

        private InvFunction _invFunction;

        private OutboundCommonMethod _outboundCommonMethod;
        private InvTransRecord _invTransRecord;

        private CrudRepository<import_setting_detail> _importsettingdetailCrud;
        private CrudRepository<import_setting> _importsettingCrud;

        /// <summary>
        /// Every dependency comes from the same work context, so the repositories, unit of work and
        /// helper services here share one context for the lifetime of this service.
        /// </summary>
        public VasOrderService(IWmsWorkContext unity) : base(unity)
        {
            _unity = unity;
            _unitOfWork = unity.Resolve<WMSUnitOfWork>();
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _repo = unity.Resolve<WMSCrudRepository>();
            // Both inventory-helper fields point to the same resolved instance, so code may use
            // either field.
            _invcommonMethod = _invCommonMethod = unity.Resolve<InvCommonMethod>();
            _nextNumService = unity.Resolve<NextNumGenService>();
            // The login user is read once, at construction, and is used later for audit stamps
            // such as the executor of the initial status row.
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            _invFunction = unity.Resolve<InvFunction>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            _invTransRecord = unity.Resolve<InvTransRecord>();
            _importsettingdetailCrud = unity.Resolve<CrudRepository<import_setting_detail>>();
            _importsettingCrud = unity.Resolve<CrudRepository<import_setting>>();
            _wh = CommonMethod.GetWh(unity);
            _requirementService = unity.Resolve<IManufactureRequiredService>();
            _planService = unity.Resolve<IManufacturePlanService>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            vasOrderRelatedData = unity.Resolve<IVasOrderRelatedData>();
        }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return _user;
            }
        }

        private vas_order _vasOrder;
        private List<vas_order_detail> _details;

        public List<vas_order_detail> Details
        {
            get
            {
                // This loads on first access and caches the result. _vasOrder must already be set
                // (for example by Init), or the ID lookup throws. Passing null line IDs gives the
                // full set that GetVasOrderDetails returns for a null filter.
                if (_details == null)
                {
                    _details = GetVasOrderDetails(_vasOrder.VAS_ORDER_ID, null);
                }
                return _details;
            }
        }

        private List<vas_putaway_detail> _putawayDetails;

        /// <summary>
        /// 上架明细
        /// </summary>
        public List<vas_putaway_detail> PutawayDetails
        {
            get {
                // A null query result is replaced by an empty list, so the cache stays filled and
                // a second access does not query again.
                if (_putawayDetails == null)
                {
                    _putawayDetails = _repo.GetByQuery<vas_putaway_detail>(p=>p.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID) ?? new List<vas_putaway_detail>();
                }
                return _putawayDetails;
            }
        }
        public vas_order VasOrder
        {
            get
            {
                return _vasOrder;
            }
        }

        private manufacture_plan _manufacturePlan;

        public manufacture_plan ManufacturePlan
        {
            get
            {
                // The plan is loaded only when the order carries a plan ID. If the lookup returns
                // null, the field stays null and the next access queries again.
                if (_manufacturePlan == null && !string.IsNullOrEmpty(_vasOrder.MANUFACTURE_PLAN_ID))
                {
                    _manufacturePlan = _repo.GetByID<manufacture_plan>(_vasOrder.MANUFACTURE_PLAN_ID);
                }
                return _manufacturePlan;
            }
        }


        private WHConfigQueryDTO _wh;

        private IManufactureRequiredService _requirementService;
        private IManufacturePlanService _planService;
        private IOperationLogProcessor _operationLogProcessor;

        private String _vituralAssemblyVasType;

        public String VituralAssemblyVasType
        {
            get
            {
                // The setting value is cached after the first read. A null setting is read again
                // on each access.
                if (_vituralAssemblyVasType == null)
                {
                    _vituralAssemblyVasType = CacheSysSetting.GetSettingValue(_unity,"SYS-10113");
                }
                return _vituralAssemblyVasType;
            }
        }
        private String _vituralDisassemblyVasType;

        public String VituralDisassemblyVasType
        {
            get
            {
                if (_vituralDisassemblyVasType == null)
                {
                    _vituralDisassemblyVasType = CacheSysSetting.GetSettingValue(_unity, "SYS-10114");
                }
                return _vituralDisassemblyVasType;
            }
        }

        private QueryModel _filter;
        private VasPutawayDetailQueryDTO _putawayDto;

        private List<vas_finish_detail> _vasDetails;
        private List<vas_order> _orders;
        private List<vas_putaway_detail> _processPutawayDetails;
        private VasOrderOptions _options;

        /// <summary>
        /// 搜索VAS工单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<VasOrderQueryDTO> SearchVasOrder(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<vas_order, VasOrderQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 新增VAS工单
        /// </summary>
        /// <param name="vasOrderEditDTO"></param>
        public string CreateVasOrder(VasOrderEditDTO vasOrderEditDTO)
        {
            var vasOrderModel = new vas_order();

            // VAS_CLASS_TYPE is required here because it feeds SaveVasClassType below. It is a
            // comma-separated list of class IDs.
            if (string.IsNullOrEmpty(vasOrderEditDTO.VAS_CLASS_TYPE))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), nameof(VasOrderEditDTO.VAS_CLASS_TYPE)));
            }
            // Empty entries are dropped, so "A,,B," becomes ["A","B"].
            var lst = vasOrderEditDTO.VAS_CLASS_TYPE.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The number is generated before mapping, so the mapped model and every child row
            // (status, class type) carry the same order ID.
            vasOrderEditDTO.VAS_ORDER_ID = _nextNumService.GenNextNumStr("VAS_ORDER", null);
            if (string.IsNullOrEmpty(vasOrderEditDTO.SKU_OWNER_ID))
            {
                // When no SKU owner is given, it is derived from the owner ID.
                vasOrderEditDTO.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(vasOrderEditDTO.OWNER_ID, _unity);
            }
            WmsAutoMapper.Mapper.Map(vasOrderEditDTO, vasOrderModel);
            AutoFillModelData(vasOrderModel);
            vasOrderModel.ConvertNULL(true);
            _repo.Insert(vasOrderModel);

            ///状态明细
            SysCodeSetting statusSetting = new SysCodeSetting(SysCodeSetting.VAS_STATUS, _unity);
            ///有新增时会默认新增仓库状态明细
            var details = statusSetting.Details;
            // Status codes 20, 40, 60 and 80 get no row. A status row is created for every other
            // code in the VAS_STATUS setting. For example, codes 10, 20, 30 yield rows for 10 and
            // 30 only.
            var status = new List<string> { "20", "40", "60", "80" };
            foreach (var detail in details)
            {
                if (!status.Contains(detail.SYS_CODE))
                {
                    var vasStatus = new vas_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        SEQ_NO = Convert.ToDecimal(detail.SEQ_NO),
                        STATUS = detail.SYS_CODE,
                        STATUS_NAME = detail.SYS_CODE_DESCR_CH,
                        ORDER_ID = vasOrderEditDTO.VAS_ORDER_ID,
                        WH_ID = vasOrderEditDTO.WH_ID

                    };
                    // Code 10 is stamped as already executed by the current user at creation time,
                    // with begin and end set to the same moment.
                    if (detail.SYS_CODE == "10")
                    {
                        vasStatus.EXECUTE_BY = _user.UserID;
                        vasStatus.EXECUTE_B_DATE = DateTime.Now;
                        vasStatus.EXECUTE_E_DATE = DateTime.Now;
                    }
                    AutoFillModelData(vasStatus);
                    _repo.Insert(vasStatus);
                }
            }
            SaveVasClassType(vasOrderEditDTO.VAS_ORDER_ID, lst);
            _operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = vasOrderEditDTO.VAS_ORDER_ID,
                OperationModule = OperationModule.VAS,
                Operation = Operation.New
            });
            // All inserts above (order, status rows, class types, log) are committed together
            // here. An exception before this point leaves nothing committed by this method.
            _unitOfWork.Commit();
            return vasOrderEditDTO.VAS_ORDER_ID;
        }

        /// <summary>
        /// 保存VAS工单
        /// </summary>
        /// <param name="vasOrderEditDTO"></param>
        public string SaveVasOrder(VasOrderEditDTO vasOrderEditDTO)
        {
            // A null DTO is not an error. It returns an empty ID and writes nothing.
            if (vasOrderEditDTO == null)
            {
                return string.Empty;
            }
            Commit(() =>
            {
                var vasOrderModel = new vas_order();
                var vasClassTypeArr = vasOrderEditDTO.VAS_CLASS_TYPE.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                // A non-empty ID means edit. Otherwise a new order is created with a freshly
                // generated number.
                if (!string.IsNullOrEmpty(vasOrderEditDTO.VAS_ORDER_ID))
                {
                    vasOrderModel = GetVasOrderById(vasOrderEditDTO.VAS_ORDER_ID);
                    // Only orders still in New status may be edited.
                    if (vasOrderModel.VAS_STATUS_SC != VasStatus.New)
                    {
                        throw new BusinessException($"{vasOrderEditDTO.VAS_ORDER_ID}," + C.R("VAS_000244"));
                    }

                    if (string.IsNullOrEmpty(vasOrderEditDTO.SKU_OWNER_ID))
                    {
                        vasOrderEditDTO.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(vasOrderEditDTO.OWNER_ID, _unity);
                    }
                    // The stored total quantity is copied onto the DTO before mapping, so the
                    // total kept on the order survives the mapping instead of taking the caller's
                    // value.
                    vasOrderEditDTO.TOTAL_VAS_QTY = CommonMethod.GetDecValue(vasOrderModel.TOTAL_VAS_QTY);
                    WmsAutoMapper.Mapper.Map(vasOrderEditDTO, vasOrderModel);


                    // After mapping, the status is forced back to New, whatever status the DTO
                    // carried.
                    vasOrderModel.VAS_STATUS_SC = VasStatus.New;
                    CommonMethod.AutoFillModelData(vasOrderModel, _unity, true, true);
                    vasOrderModel.ConvertNULL(true);
                    _repo.Update(vasOrderModel);
                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = vasOrderEditDTO.VAS_ORDER_ID,
                        OperationModule = OperationModule.VAS,
                        Operation = Operation.Edit
                    });

                }
                else
                {
                    vasOrderEditDTO.VAS_ORDER_ID = _nextNumService.GenNextNumStr("VAS_ORDER", null);
                    if (string.IsNullOrEmpty(vasOrderEditDTO.SKU_OWNER_ID))
                    {
                        vasOrderEditDTO.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(vasOrderEditDTO.OWNER_ID, _unity);
                    }
                    WmsAutoMapper.Mapper.Map(vasOrderEditDTO, vasOrderModel);

                    AutoFillModelData(vasOrderModel);
                    vasOrderModel.ConvertNULL(true);
                    _repo.Insert(vasOrderModel);

                    // Status rows are inserted only if none exist yet for this order ID, so the
                    // default rows are not duplicated. The New operation is logged only in that
                    // case.
                    var status = _repo.GetByQuery<vas_status>(s => s.ORDER_ID == vasOrderEditDTO.VAS_ORDER_ID);
                    if (status == null || status.Count == 0)
                    {
                        ///状态明细
                        SysCodeSetting statusSetting = new SysCodeSetting(SysCodeSetting.VAS_STATUS, null);
                        ///有新增时会默认新增仓库状态明细
                        var details = statusSetting.Details;
                        // The same skip list as in CreateVasOrder applies: codes 20, 40, 60 and 80
                        // get no status row.
                        var newStatus = new List<string> { "20", "40", "60", "80" };
                        foreach (var detail in details)
                        {
                            if (!newStatus.Contains(detail.SYS_CODE))
                            {
                                var vasStatus = new vas_status()
                                {
                                    GUID = Guid.NewGuid().ToString("N"),
                                    SEQ_NO = Convert.ToDecimal(detail.SEQ_NO),
                                    STATUS = detail.SYS_CODE,
                                    STATUS_NAME = detail.SYS_CODE_DESCR_CH,
                                    ORDER_ID = vasOrderEditDTO.VAS_ORDER_ID,
                                    WH_ID = vasOrderEditDTO.WH_ID

                                };
                                if (detail.SYS_CODE == "10")
                                {
                                    vasStatus.EXECUTE_BY = _user.UserID;
                                    vasStatus.EXECUTE_B_DATE = DateTime.Now;
                                    vasStatus.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(vasStatus);
                                _repo.Insert(vasStatus);
                            }
                        }
                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = vasOrderEditDTO.VAS_ORDER_ID,
                            OperationModule = OperationModule.VAS,
                            Operation = Operation.New
                        });
                    }
                }
                // Class-type rows are rebuilt on both the edit and the create path, inside the
                // same Commit as the order changes.
                SaveVasClassType(vasOrderEditDTO.VAS_ORDER_ID, vasClassTypeArr);
            });

            return vasOrderEditDTO.VAS_ORDER_ID;
        }

        /// <summary>
        /// Rebuilds the order's class-type rows from the given class IDs. Existing rows are deleted
        /// first, so a save replaces the set rather than adding to it.
        /// </summary>
        private void SaveVasClassType(string vasOrderId, List<string> vasClassTypeArr)
        {
            if(!string.IsNullOrEmpty(vasOrderId))
            {
                _repo.BatchDelete<vas_class_type>(p=>p.VAS_ORDER_ID == vasOrderId);
            }

            ///查询组套信息
            var vasClassTypeList = GetVasClassList(vasClassTypeArr);

            ///是否存在组套号重复的情况
            var vasClassTypeCount = vasClassTypeList.GroupBy(p => p.GROUP_ID).Select(p => new { GROUP_ID = p.Key, count = p.Count() }).Where(s => s.count > 1).ToList();
            if (vasClassTypeCount != null && vasClassTypeCount.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000246"), string.Join(", ", vasClassTypeCount.Select(p => p.GROUP_ID).Distinct().ToList())));
            }

            // Sequence numbers start at 1 and follow the order in which the class query returns
            // its rows.
            int seq = 1;
            foreach (var item in vasClassTypeList)
            {
                var vastype = new vas_class_type();
                vastype.VAS_ORDER_ID = vasOrderId;
                vastype.VAS_WORK_NAME = item.GROUP_NAME;
                vastype.FROM_LOT_ATTRIBUTE = item.FROM_LOT_ATTRIBUTE;
                vastype.TO_LOT_ATTRIBUTE = item.TO_LOT_ATTRIBUTE;
                vastype.GROUP_ID = item.GROUP_ID;
                vastype.FROM_LOT_ATTRIBUTE_NAME = item.FROM_LOT_ATTRIBUTE_NAME;
                vastype.TO_LOT_ATTRIBUTE_NAME = item.TO_LOT_ATTRIBUTE_NAME;
                vastype.SEQ_NO = seq++;
                AutoFillModelData(vastype);
                _repo.Insert(vastype);
            }
        }

        /// <summary>
        /// 删除VAS工单
        /// </summary>
        /// <param name="ids"></param>
        public List<SyncResult> DeleteVasOrder(List<string> ids)
        {
            var result = new List<SyncResult>();
            // Each ID is deleted in its own Commit. A failure on one ID is recorded with its
            // message, and the loop goes on to the next ID.
            foreach (var id in ids)
            {
                try
                {

                    Commit(() =>
                    {
                        var model = GetVasOrderById(id);
                        // Only orders in New status can be deleted.
                        if (model.VAS_STATUS_SC != VasStatus.New)
                        {
                            throw new BusinessException($"{id},{C.R("VAS_000247")}");
                        }

                        // Maps each table type to its column that holds the order ID.
                        // CommonMethod.Delete uses these pairs to remove the status, class-type
                        // and detail rows and the order itself for the given ID.
                        var dic = new Dictionary<Type, string>
                        {
                            { typeof(vas_status),nameof(vas_status.ORDER_ID)},
                            { typeof(vas_class_type),nameof(vas_class_type.VAS_ORDER_ID)},
                            { typeof(vas_order_detail),nameof(vas_order_detail.VAS_ORDER_ID)}

                        };

                        dic.Add(typeof(vas_order), nameof(vas_order.VAS_ORDER_ID));
                        CommonMethod.Delete(_unity, dic, id);
                    });
                    result.Add(new SyncResult { DATA_ID = id, IS_OK = C.Y });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { DATA_ID = id, IS_OK = C.N, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 根据ID获取编辑的VAS工单DTO信息
        /// </summary>
        public VasOrderEditDTO GetVasOrderEditDtoById(string id)
        {
            return _baseDataEx.GetEditModel<vas_order, VasOrderEditDTO>(id);
        }

        /// <summary>
        /// VAS工单关闭
        /// </summary>
        /// <param name="ids">增值服务工单ID列表</param>
        public List<SyncResult> VasOrderClose(List<string> ids)
        {
            var result = new List<SyncResult>();
            // A null or empty ID list returns a single failure result with no DATA_ID.
            if (ids == null || ids.Count <= 0)
            {
                result.Add(new SyncResult { IS_OK = C.N, ERROR_MSG = C.R("VAS_000248") });
                return result;
            }
            foreach (var id in ids)
            {
                try
                {
                    // Init loads the order into the shared _vasOrder field, and CheckExist runs
                    // before the transaction starts. Because _vasOrder is shared, each loop
                    // iteration replaces the order that the previous one used.
                    Init(id);
                    CheckExist();
                    Commit(() =>
                    {
                        // The lambda gives the rejection condition: closing is refused unless the
                        // order is in New, Vas or Putaway status.
                        CheckVasOrder(_vasOrder, () =>
                          _vasOrder.VAS_STATUS_SC != VasStatus.New &&
                           _vasOrder.VAS_STATUS_SC != VasStatus.Vas &&
                           _vasOrder.VAS_STATUS_SC != VasStatus.Putaway,
                           C.R("VAS_000249"));
                        // The order is set to Closed. The key-value pair pairs an always-true
                        // condition with the Closed status.
                        UpdateVasStatus(_vasOrder, VasStatus.Closed, true, new KeyValuePair<Func<bool>, int>(() => true, VasStatus.Closed));

                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = _vasOrder.VAS_ORDER_ID,
                            OperationModule = OperationModule.VAS,
                            Operation = Operation.Close
                        });

                        // Closing an order linked to a manufacture plan also closes that plan and
                        // its requirement, inside the same Commit, so a failure there rolls back
                        // the order close too.
                        if (ManufacturePlan != null)
                        {
                            _planService.Close(ManufacturePlan.MANUFACTURE_PLAN_ID, false);
                            _requirementService.Close(ManufacturePlan.MANUFACTURE_REQUIRED_ID, false);
                        }
                    });
                    // The success row is built from the loaded order. The failure row below uses
                    // the incoming ID, because the order may never have loaded.
                    result.Add(new SyncResult { WH_ID = _vasOrder.WH_ID, DATA_ID = _vasOrder.VAS_ORDER_ID, IS_OK = C.Y, ERROR_MSG = "" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = id, IS_OK = C.N, ERROR_MSG = $"[{id}]," + ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// VAS强制关闭
        /// </summary>
        /// <param name="ids"></param>
        public List<SyncResult> VForciblyClose(List<string> ids)
        {
            var result = new List<SyncResult>();
            if (ids == null || ids.Count <= 0)
            {
                // This message is a literal string; VasOrderClose uses a resource key instead.
                result.Add(new SyncResult { IS_OK = C.N, ERROR_MSG = "单号不能为空" });
                return result;
            }
            foreach (var id in ids)
            {
                try
                {
                    Init(id);
                    CheckExist();
                    Commit(() =>
                   {
                       // CheckVasStatus runs first. After it, the lambda limits force close to
                       // orders in PartPutaway status only.
                       CheckVasStatus(_vasOrder);

                       CheckVasOrder(_vasOrder, () => _vasOrder.VAS_STATUS_SC != VasStatus.PartPutaway, C.R("BillingContractService_Check10"));

                       UpdateVasStatus(_vasOrder, VasStatus.Closed, true, new KeyValuePair<Func<bool>, int>(() => true, VasStatus.Closed));


                       _operationLogProcessor.Log(new OperationInfo()
                       {
                           BussnessId = _vasOrder.VAS_ORDER_ID,
                           OperationModule = OperationModule.VAS,
                           Operation = Operation.Close
                       });
                       // As in a normal close, any linked manufacture plan and requirement are
                       // closed in the same transaction.
                       if (ManufacturePlan != null)
                       {
                           _planService.Close(ManufacturePlan.MANUFACTURE_PLAN_ID, false);
                           _requirementService.Close(ManufacturePlan.MANUFACTURE_REQUIRED_ID, false);
                       }
                   });
                    result.Add(new SyncResult { WH_ID = _vasOrder.WH_ID, DATA_ID = _vasOrder.VAS_ORDER_ID, IS_OK = C.Y, ERROR_MSG = "" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = id, IS_OK = C.N, ERROR_MSG = $"[{id}]," + ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 搜索VAS工单明细
        /// </summary>
        /// <param name="searchParameters"></param>
        public List<VasOrderDetailQueryDTO> GetVasOrderDetail(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<vas_order_detail, VasOrderDetailQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 查询组套信息
        /// </summary>
        /// <param name="vasClassIdList"></param>
        /// <returns></returns>
        public List<VasClassQueryDTO> GetVasClassList(List<string> vasClassIdList)
        {
            // Fetches the class list from the configuration client as one page of up to 9999 rows.
            // The filters keep only active classes whose VAS_CLASS_ID is in the given list.
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.PageInfo = new PageInfo
            {
                CurrentPage = 1,
                PageSize = 9999
            };
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(sys_vas_sku_class.IS_ACTIVE),
                Method = QueryMethod.Equal,
                Value = C.Y
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(sys_vas_sku_class.VAS_CLASS_ID),
                Method = QueryMethod.In,
                Value = vasClassIdList.ToArray()
            });

            return SCMConfigrationClinet.GetInstance().GetVasClassList(searchParameters);
        }

        /// <summary>
        /// 删除VAS工单明细列表
        /// </summary>
        /// <param name="id">主键</param>
        /// <param name="lineIds">删除明细列表</param>
        public void DeleteDetail(string id, List<decimal> lineIds)
        {
            // Details can be deleted only while the order is New. The check uses the same message
            // key as whole-order deletion.
            var vasOrder = GetVasOrderById(id);
            CheckVasOrder(vasOrder, () => vasOrder.VAS_STATUS_SC != VasStatus.New, C.R("VAS_000247"));
            // Each deleted line's quantity is subtracted from the order total, with null values
            // counted as zero. For example, a total of 100 with deleted lines of 30 and 20 leaves
            // 50.
            GetVasOrderDetails(id, lineIds).ForEach(detail =>
            {
                vasOrder.TOTAL_VAS_QTY = CommonMethod.GetDecValue(vasOrder.TOTAL_VAS_QTY) - CommonMethod.GetDecValue(detail.VAS_QTY);
                _repo.Delete(detail);
            });
            _repo.Update(vasOrder);
            // The deleted line IDs are logged as a comma-separated string. A null or empty list
            // logs an empty string.
            var lines = string.Empty;
            if (lineIds != null && lineIds.Any())
            {
                lines = string.Join(", ", lineIds.ToArray());
            }
            _operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = id,
                BussnessLineIds = lines,
                OperationModule = OperationModule.VAS,
                Operation = Operation.DeleteDetail
            });
            // Unlike the Commit-wrapped methods, this commits through the unit of work directly,
            // after the detail deletes, the total update and the log entry.
            _unitOfWork.Commit();
        }
    }

}
