/*
 * Holds one owner-transfer order at a time and works on it; SetData either loads an existing order
 * by id or creates a new one from an edit DTO. Order details, pick details and the ordered status
 * steps are read from the repository on first access and kept in fields, all filtered by the
 * current _order's OTRANSFER_ID. Process finds the step matching _orgStatus, falling back to the
 * next configured status code when that status has no step row, and PrevProcess is the step just
 * before it. Create numbers the order, resolves SKU owners, builds its step list from an owner
 * workflow setting or from every status code, then saves and commits before adding detail lines.
 */
using SCM.WMS7.DTO;
using Autofac;
using Dapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.UdfBuilder;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Billing.Service;
using SCM.Contract.Message;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AppointmentOrderSharedComponents;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Warehouse;
using SCM.WMS7.Service.Warehouse.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : IIInvOtransferService
    {
        /// <summary>
        /// Work context that every collaborator is resolved from in the constructor; it is also
        /// passed to the helper calls.
        /// </summary>
        protected readonly IWmsWorkContext _unity;
        protected readonly CrudRepositoryBase _repo;
        /// <summary>
        /// Create adds the status rows straight to this unit of work's DataContext, and its Commit
        /// persists them together with the order header.
        /// </summary>
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;

        #region 订单数据
        /// <summary>
        /// 业务单据
        /// </summary>
        protected inv_otransfer _order;
        public inv_otransfer Order
        {
            get
            {
                return _order;
            }
        }
        List<inv_otransfer_detail> _details;
        /// <summary>
        /// Loaded once on first read with every detail row of the current order; _order must be set
        /// before the first read.
        /// </summary>
        protected List<inv_otransfer_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = _repo.GetByQuery<inv_otransfer_detail>(q => q.OTRANSFER_ID == _order.OTRANSFER_ID, true);
                }
                return _details;
            }
        }

        List<inv_otransfer_opick_detail> _pickDetails;
        /// <summary>
        /// Same lazy loading as Details, for the pick rows of the current order.
        /// </summary>
        protected List<inv_otransfer_opick_detail> PickDetails
        {
            get
            {
                if (_pickDetails == null)
                {
                    _pickDetails = _repo.GetByQuery<inv_otransfer_opick_detail>(q => q.OTRANSFER_ID == _order.OTRANSFER_ID, true);
                }
                return _pickDetails;
            }
        }

        List<inv_otransfer_status> _allProcess;
        /// <summary>
        /// Steps of the current order sorted by SEQ_NO ascending; PrevProcess depends on this order
        /// when it takes the last step below the current one.
        /// </summary>
        protected List<inv_otransfer_status> Processes
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = _repo.GetQueryableByQuery<inv_otransfer_status>(q => q.ORDER_ID == _order.OTRANSFER_ID).OrderBy(n => n.SEQ_NO).ToList();
                }
                return _allProcess;
            }
        }

        //处理序号，对于上一个已经执行过的步骤，如果存在
        inv_otransfer_status _process;
        protected inv_otransfer_status Process
        {
            get
            {
                // Not resolved for a voided order, so Process stays null in that case.
                if (_process == null && _orgStatus != InvOtransferStatus.Voided)
                {
                    _process = Processes.FirstOrDefault(q => q.STATUS == _orgStatus);

                    // Fallback when the original status has no step row: look up that status in
                    // the OTRANSFER_STATUS codes, take the first code with a higher SEQ_NO, and
                    // use the order step with that status. Example: the default flow never creates
                    // rows for "Part" statuses, so a partial status maps to the next code in
                    // sequence. Both First calls throw if there is no higher code or if the order
                    // lacks that step.
                    if (_process == null)
                    {
                        SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, _unity);
                        var d = sys.GetDetail(_orgStatus.ToString());
                        int status = Convert.ToInt32(sys.Details.OrderBy(n => n.SEQ_NO).First(n => n.SEQ_NO > d.SEQ_NO).SYS_CODE);
                        _process = Processes.First(q => q.STATUS == status);
                    }
                }
                return _process;
            }
        }

        inv_otransfer_status _prevProcess;
        protected inv_otransfer_status PrevProcess
        {
            get
            {
                // For any step other than New, the previous step is the last one with a lower
                // SEQ_NO. This reads Process, so it needs a non-voided order, and Last throws when
                // no earlier step exists.
                if (_prevProcess == null && Process.STATUS != InvOtransferStatus.New)
                {
                    _prevProcess = Processes.Last(q => q.SEQ_NO < Process.SEQ_NO);
                }
                return _prevProcess;
            }
        }
        #endregion

        #region 应收应付数据
        /// <summary>
        /// Both billing getters share this flag and call SetBilling while it is false; what they
        /// return is whatever SetBilling left in _payables and _receivables.
        /// </summary>
        bool _hasGenBilling;//是否生成业务单据的应收应付，避免循环调用
        List<billing_payable> _payables;
        protected List<billing_payable> Payables
        {
            get
            {
                if (!_hasGenBilling)
                {
                    SetBilling();
                }
                return _payables;
            }
        }
        List<billing_receivable> _receivables;
        protected List<billing_receivable> Receivables
        {
            get
            {
                if (!_hasGenBilling)
                {
                    SetBilling();
                }
                return _receivables;
            }
        }
        #endregion

        #region 系统参数
        readonly SysCodeSetting _sysCode;
        /// <summary>
        /// 处理前订单状态
        /// </summary>
        int _orgStatus;
        /// <summary>
        /// Login user, fetched from UserContext on first use and then reused.
        /// </summary>
        DTO_LOGIN_USER_INFO _user;
        protected DTO_LOGIN_USER_INFO User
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

        /// <summary>
        /// Not cached; UserContext is read on every access.
        /// </summary>
        protected string UserSessionID
        {
            get
            {
                return UserContext.GetUserSessionID();
            }
        }


        InvCommonMethod _invcommonMethod;


        inv_otransfer_detail _tempOrgDetail;
        bool _ischeckdiff;
        #endregion

        #region  仓库信息
        RoleManage.DTO.WHConfigQueryDTO _whModel;

        #endregion

        #region 缓存

        CacheOwnerInfo _cacheOwner;
        CacheSysSetting _sysSetting;

        #endregion

        private IOperationLogProcessor _operationLogProcessor;

        /// <summary>
        /// Resolves every collaborator from the context up front. _sysCode holds the
        /// OTRANSFER_STATUS codes, and _whModel is the current warehouse configuration, which is
        /// used for number generation and event logging.
        /// </summary>
        public InvOtransferService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _sysCode = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, unity);
            _invcommonMethod = unity.Resolve<InvCommonMethod>();
            _whModel = CommonMethod.GetWh(unity);
            _cacheOwner = unity.Resolve<CacheOwnerInfo>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
        }

        #region 组织订单号
        /// <summary>
        /// 根据订单ID设置要处理的订单
        /// </summary>
        public void SetData(string otransferId, int specstatus = 0)
        {
            // Loads the order by id and hands it to the entity overload together with specstatus.
            SetData(_repo.GetByID<inv_otransfer>(otransferId), specstatus);
        }
        #endregion

        public List<inv_otransfer> Search(SearchParameters searchParam)
        {
            // Paged query over orders, using the filters, sorting and paging in searchParam.
            return _repo.GetByPage<inv_otransfer>(searchParam).ToList();
        }

        public void SetData(InvOtransferEditDTO otransferDto)
        {
            // An existing id is loaded. Without an id, Create first inserts and commits a new
            // order, and only then does that order become the current one.
            if (!string.IsNullOrEmpty(otransferDto.OTRANSFER_ID))
            {
                SetData(_repo.GetByID<inv_otransfer>(otransferDto.OTRANSFER_ID));
            }
            else
            {
                var model = Create(otransferDto);
                SetData(model);
            }
        }
        /// <summary>
        /// 新建订单
        /// </summary>
        /// <param name="otransferDto"></param>
        /// <returns></returns>
        inv_otransfer Create(InvOtransferEditDTO otransferDto)
        {
            // Only reached for new orders; the number comes from the INV_OTRANSFER sequence for
            // the current warehouse.
            otransferDto.OTRANSFER_ID = NextNumGenService.GetInstance().GenNextNumStr("INV_OTRANSFER", _whModel);

            // A single query fetches both the source owner and the target owner.
            var ownerIds = new List<string>() { otransferDto.OWNER_ID, otransferDto.TO_OWNER_ID };
            var owners = _repo.GetByQuery<SCM.WMS7.Model.Models.owner>(n => ownerIds.Contains(n.OWNER_ID), true);
            var owner = owners.FirstOrDefault(n => n.OWNER_ID == otransferDto.OWNER_ID);
            // SKU_OWNER_ID falls back to the owner id itself when the owner row is missing or has
            // no SKU owner. Example: owner A with SKU owner B gives B, while owner A with an empty
            // SKU owner gives A. The target owner is resolved the same way.
            if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
            {
                otransferDto.SKU_OWNER_ID = otransferDto.OWNER_ID;
            }
            else
            {
                otransferDto.SKU_OWNER_ID = owner.SKU_OWNER_ID;
            }
            var towner = owners.FirstOrDefault(n => n.OWNER_ID == otransferDto.TO_OWNER_ID);
            if (towner == null || string.IsNullOrEmpty(towner.SKU_OWNER_ID))
            {
                otransferDto.TO_SKU_OWNER_ID = otransferDto.TO_OWNER_ID;
            }
            else
            {
                otransferDto.TO_SKU_OWNER_ID = towner.SKU_OWNER_ID;
            }
            otransferDto.OTRANSFER_STATUS_SC = InvOtransferStatus.New.ToString();
            var model = AutoMapperTool.Map<InvOtransferEditDTO, inv_otransfer>(otransferDto);
            //其他默认信息
            CommonMethod.AutoFillModelData(model, _unity);
            CommonMethod.ConvertNULL(model);
            // Order date is copied from CREATED_DATE once the auto-fill has run.
            model.OTRANSFER_DATE = model.CREATED_DATE;
            //生成订单处理顺序
            var processes = new List<inv_otransfer_status>();

            owner_inv_setting ownerInvSettingmodel = null;

            //订货模式订单工作流
            var workflowDtlLs = _repo.GetByQuery<owner_inv_setting>(d => d.OWNER_ID == model.SKU_OWNER_ID && d.BUSINESS_TYPE_SC.Equals("OwnerTransfer") && d.ORDER_TYPE_SC == model.OTRANSFER_TYPE_SC && d.IS_ACTIVE.Equals("Y")).ToList();

            // Candidate workflows are the active OwnerTransfer settings for the SKU owner and
            // order type; ReturnSettngFilter picks the one to use.
            if (workflowDtlLs != null && workflowDtlLs.Count > 0)
            {
                ownerInvSettingmodel = _invcommonMethod.ReturnSettngFilter<inv_otransfer>(
                       _unity,
                       model,
                       workflowDtlLs
                   );
            }

            if (ownerInvSettingmodel != null)
            {
                // With a workflow in force, each IS_ flag set to "N" rejects orders whose
                // ORDER_FROM_SC is the matching source (manual, SO, OMS, EDI, import) with a
                // BusinessException.
                if (ownerInvSettingmodel.IS_MANUL.Equals("N") && model.ORDER_FROM_SC.Equals("FromManual"))
                {
                    throw new BusinessException(C.R("Processor_000053") + model.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + model.OTRANSFER_TYPE_SC + C.R("Inbound_000203"));
                }
                if (ownerInvSettingmodel.IS_SO.Equals("N") && model.ORDER_FROM_SC.Equals("FromSo"))
                {
                    throw new BusinessException(C.R("Processor_000053") + model.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + model.OTRANSFER_TYPE_SC + C.R("Inbound_000204") + "SO");
                }
                if (ownerInvSettingmodel.IS_OMS.Equals("N") && model.ORDER_FROM_SC.Equals("FromOms"))
                {
                    throw new BusinessException(C.R("Processor_000053") + model.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + model.OTRANSFER_TYPE_SC + C.R("Inbound_000204") + "OMS");
                }
                if (ownerInvSettingmodel.IS_EDI.Equals("N") && model.ORDER_FROM_SC.Equals("FromEdi"))
                {
                    throw new BusinessException(C.R("Processor_000053") + model.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + model.OTRANSFER_TYPE_SC + C.R("Inbound_000204") + C.R("Inbound_000205"));
                }
                if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && model.ORDER_FROM_SC.Equals("FromImport"))
                {
                    throw new BusinessException(C.R("Processor_000053") + model.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + model.OTRANSFER_TYPE_SC + C.R("Inv_000177"));
                }
                // Steps of the chosen workflow in SEQ_NO order; a workflow with no steps is
                // rejected before anything is saved.
                var orderDetailList = _repo.GetByQuery<owner_inv_setting_list>(d => d.INV_PS_GUID == ownerInvSettingmodel.INV_PS_GUID, true).OrderBy(o => o.SEQ_NO).ToList();
                if (orderDetailList.Count == 0)
                {
                    throw new BusinessException(C.R("Processor_000053") + model.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + model.OTRANSFER_TYPE_SC + C.R("Processor_000054"));
                }
                var status = CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity);
                // Each workflow step becomes one status row with the step's SEQ_NO and status. The
                // OTransferStatus code name replaces the step description whenever the dictionary
                // has that code.
                foreach (var detailmodel in orderDetailList)
                {
                    var p = new inv_otransfer_status();
                    p.GUID = Guid.NewGuid().ToString("N");
                    p.ORDER_ID = model.OTRANSFER_ID;
                    p.SEQ_NO = detailmodel.SEQ_NO;
                    p.STATUS = detailmodel.EXECUTE_STEP_SC;
                    p.STATUS_NAME = detailmodel.EXECUTE_STEP_DESCR;
                    if (status.ContainsKey(detailmodel.EXECUTE_STEP_SC.ToString()))
                    {
                        p.STATUS_NAME = status[detailmodel.EXECUTE_STEP_SC.ToString()];
                    }
                    p.WH_ID = model.WH_ID;
                    // The New step is stamped as already executed by the current user, with the
                    // same begin and end time.
                    if (detailmodel.EXECUTE_STEP_SC == InvTransferStatus.New)
                    {
                        p.EXECUTE_BY = User.UserID;
                        p.EXECUTE_B_DATE = DateTime.Now;
                        p.EXECUTE_E_DATE = DateTime.Now;
                    }
                    CommonMethod.AutoFillModelData(p, _unity);

                    processes.Add(p);
                }
            }
            else
            {
                // Default flow without a workflow: each status code is matched to an
                // InvOtransferStatus field by value. Fields whose names contain "Part" are
                // skipped, as is Voided, and SEQ_NO counts 10, 20, 30 and so on in dictionary
                // order. Example: four matched codes get 10, 20, 30 and 40.
                var pTypes = typeof(InvOtransferStatus).GetFields().ToList();
                var status = CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity);
                int j = 10;
                foreach (var item in status)
                {
                    var ptp = pTypes.FirstOrDefault(f => f.GetValue(f.Name).ToString() == item.Key);
                    if (ptp != null && !ptp.Name.Contains("Part") && ptp.Name != "Voided")
                    {
                        var p = new inv_otransfer_status();
                        p.GUID = Guid.NewGuid().ToString("N");
                        p.ORDER_ID = model.OTRANSFER_ID;
                        p.SEQ_NO = j;
                        p.STATUS = int.Parse(ptp.GetValue(ptp.Name).ToString());
                        p.STATUS_NAME = item.Value;
                        p.WH_ID = model.WH_ID;
                        if (p.STATUS == InvOtransferStatus.New)
                        {
                            p.EXECUTE_BY = User.UserID;
                            p.EXECUTE_B_DATE = DateTime.Now;
                            p.EXECUTE_E_DATE = DateTime.Now;
                        }
                        CommonMethod.AutoFillModelData(p, _unity);
                        processes.Add(p);
                        j += 10;
                    }
                }
            }
            // Stays empty when no workflow setting applied.
            model.INV_PS_GUID = ownerInvSettingmodel != null ? ownerInvSettingmodel.INV_PS_GUID : "";

            // Builds the order's operation-flow value from the step list just created.
            model.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(model.OTRANSFER_ID, model.INV_OTRANSFER_OPERATION_FLOW, processes, "INVOTRANSFER", true);

            // Status rows, the header insert and the UDF data below are all in the context before
            // the single Commit call.
            _unitofWork.DataContext.inv_otransfer_status.AddRange(processes);
            _repo.Insert(model);
            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = model.OTRANSFER_ID,
                OperationModule = OperationModule.OTRANSFER,
                Operation = Operation.New
            });
            // The event log, with the DTO serialized as JSON, is written in a ScopedTask outside
            // the commit above.
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS", C.R("Inv_000178"), JsonConvert.SerializeObject(otransferDto), User, UserSessionID, null, null, null, null, _whModel);
            });
            _unity.Resolve<UdfMethod>().SaveUdfData<inv_otransfer, InvOtransferEditDTO>(model, otransferDto, _unitofWork.DataContext);
            _unitofWork.Commit(true);
            // Detail lines are created only after the header commit, and each one is first given
            // the new order id.
            if (otransferDto.detailList != null && otransferDto.detailList.Any())
            {
                otransferDto.detailList.ForEach(f =>
                {
                    f.OTRANSFER_ID = model.OTRANSFER_ID;
                });
                CreateDetails(otransferDto, otransferDto.detailList);
            }
            // The saved header is returned; SetData then makes it the current order.
            return model;
        }
    }
}
