/*
 * Runs the lifecycle of hand-over labels (handlabel_order) and their package lines: edit, delete
 * and close labels, bind scanned packing details to a label (code-tray), unbind them, then
 * complete the pallet and handover steps. One instance keeps the current label, its lines, the
 * scanned package request and the packing detail and packing order found from it. Init and
 * SetPackingRequest load that state, and Reset clears the cached parts. Each label gets one step
 * row per status code when it is created, and each status change stamps the matching step row.
 * Writes go through _repo and are committed through either _unitofWork or _unitofWorkWrap.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using SCM.Contract.Common.Model;
using SCM.RoleManage.DTO;
using SCM.WebWork.DTO;
using SCM.WMS7.Common.Util;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.ConvertValue.Framework;
using SCM.WMS7.Common.Constants;
using SCM.WMS7.Service.Common.Cache;
using WmsDTO = SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 交接标签
    /// </summary>
    public partial class HandLabelOrderService : BaseService, IHandLabelOrderService
    {
        /// <summary>
        /// Work context that InitUnity resolves every other dependency from, and that the
        /// CommonMethod helpers and setting lookups receive.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// EF事务容器
        /// </summary>
		private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Second unit of work used by the code-tray paths (Create, PackageCodeTray,
        /// DeleteCodeTrayPackages); those paths commit through it instead of _unitofWork.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        private BaseService _baseService;
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository for all reads and most writes; Get, GetByQuery and GetQueryableByQuery here
        /// all go through it.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        private DTO_LOGIN_USER_INFO _user;

        // 生成流水号服务
        private NextNumGenService _genService;

        private OutboundInfoService _outboundService;

        private OutboundFunction _outboundFunction;

        /// <summary>
        /// Warehouse config from the context; CheckHandLabelCanHandover passes its WH_GID when
        /// reverting picks of cancelled orders.
        /// </summary>
        private wh_config whModel;

        /// <summary>
        /// Current scan. WAYBILL_NO, CARTON_NO and PACKAGE_NO decide which packing detail
        /// PackDetail finds and which lines GetHandLabelDetailList returns, so changing it changes
        /// every cached lookup that has not been built yet.
        /// </summary>
        private PackageCodeTrayRequest request;

        /// <summary>
        /// Label the instance works on; set by Init or Create and read by Order, HandLabelOrder and
        /// every check.
        /// </summary>
        private handlabel_order _order;

        /// <summary>
        /// Id of the label last given to Init or made by Create; Init compares against it to skip
        /// reloading.
        /// </summary>
        private string handlabelOrderId;

        /// <summary>
        /// Cached result of GetHandLabelDetailList for the current label, filled lazily by
        /// HandLabelDetails and cleared by Reset.
        /// </summary>
        private List<handlabel_order_detail> _details;

        /// <summary>
        /// Cached packing order of PackDetail; built lazily by PackingOrder and cleared by Reset.
        /// </summary>
        private shipping_packing _packingOrder;

        /// <summary>
        /// Cached packing detail matched from the request; built lazily by PackDetail and cleared
        /// by Reset.
        /// </summary>
        private shipping_packing_detail _packDetail;

        /// <summary>
        /// Per-call options such as IsAllowCodeTrayWithoutPrint; Options creates a default object
        /// when none was set.
        /// </summary>
        private HandLabelOrderOptions options;


        /// <summary>
        /// Loaded from UserContext on first use and kept for the instance; its UserID is written as
        /// executor and updater on orders and step rows.
        /// </summary>
        public DTO_LOGIN_USER_INFO User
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
        /// Same object as HandLabelOrder; it is null until Init finds a label or Create makes one.
        /// </summary>
        public handlabel_order Order
        {
            get { return _order; }
        }

        
        /// <summary>
        /// Step rows built by InsertHandLabelOrder in this instance. GetProcess uses them in place
        /// of a query while they are set, and Reset clears them.
        /// </summary>
        private List<handlabel_order_status> AllProcess { get; set; }

        /// <summary>
        /// Fills model fields twice: first through CommonMethod with the work context, then through
        /// the base service; both run on every insert in this class.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// All dependencies are resolved from the given context at construction, so one instance
        /// belongs to one work context.
        /// </summary>
        public HandLabelOrderService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        public handlabel_order HandLabelOrder
        {
            get { return _order; }
        }

        /// <summary>
        /// Lazily loads the current label's lines through GetHandLabelDetailList. When a request is
        /// set, only the lines of the scanned package are loaded, not all lines of the label;
        /// _order must be set first.
        /// </summary>
        public List<handlabel_order_detail> HandLabelDetails
        {
            get { return _details ?? (_details = GetHandLabelDetailList(_order.HANDLABEL_ID)); }
        }

        /// <summary>
        /// Never returns null: the first read without a set value creates and keeps a default
        /// options object.
        /// </summary>
        public HandLabelOrderOptions Options
        {
            get { return options ?? (options = new HandLabelOrderOptions()); }
            set { options = value; }
        }

        /// <summary>
        /// Looked up once per Reset, and only while a request is set. The lookup order is
        /// WAYBILL_NO, then CARTON_NO, then PACKAGE_NO, which may match either column. Example: a
        /// request with both WAYBILL_NO "W1" and CARTON_NO "C1" looks up by "W1" only. With no
        /// number at all it stays null.
        /// </summary>
        public shipping_packing_detail PackDetail
        {
            get
            {
                if (_packDetail == null && request != null)
                {
                    if (!string.IsNullOrEmpty(request.WAYBILL_NO))
                    {
                        _packDetail = _repo.Get<shipping_packing_detail>(p => p.WAYBILL_NO == request.WAYBILL_NO, false);
                    }
                    else if (!string.IsNullOrEmpty(request.CARTON_NO))
                    {
                        _packDetail = _repo.Get<shipping_packing_detail>(p => p.CARTON_NO == request.CARTON_NO, false);
                    }
                    else if (!string.IsNullOrEmpty(request.PACKAGE_NO))
                    {
                        _packDetail = _repo.Get<shipping_packing_detail>(p => p.WAYBILL_NO == request.PACKAGE_NO || p.CARTON_NO == request.PACKAGE_NO, false);
                    }
                }

                return _packDetail;
            }
        }

        /// <summary>
        /// Null when PackDetail is null; otherwise the packing order whose SHIPPING_PACKING_ID
        /// matches the detail, cached until Reset.
        /// </summary>
        public shipping_packing PackingOrder
        {
            get { return _packingOrder ?? (_packingOrder = PackDetail == null ? null : _repo.Get<shipping_packing>(p => p.SHIPPING_PACKING_ID == PackDetail.SHIPPING_PACKING_ID, false)); }
        }

        /// <summary>
        /// True when the scan was by carton: CARTON_NO was given, or PACKAGE_NO matched the found
        /// detail's CARTON_NO rather than its WAYBILL_NO. Example: PACKAGE_NO "X9" with a detail
        /// whose CARTON_NO is "X9" counts as a carton; the same "X9" matching only WAYBILL_NO does
        /// not.
        /// </summary>
        public bool IsCartonNo
        {
            get
            {
                if (request != null && !string.IsNullOrEmpty(request.CARTON_NO))
                {
                    return true;
                }

                return PackDetail != null && request != null && !string.IsNullOrEmpty(request.PACKAGE_NO) && PackDetail.CARTON_NO == request.PACKAGE_NO;
            }
        }

        private ReviewService _reviewService;
        /// <summary>
        /// With a request set, lines are narrowed by the same WAYBILL_NO / CARTON_NO / PACKAGE_NO
        /// priority as PackDetail, and lineIds is not applied. Without a request, all lines of the
        /// label are returned, or only those whose LINE_ID is in lineIds.
        /// </summary>
        public List<handlabel_order_detail> GetHandLabelDetailList(string id, List<decimal> lineIds = null)
        {
            if (request != null)
            {
                var queryable = _repo.GetQueryableByQuery<handlabel_order_detail>(n => n.HANDLABEL_ID == id);
                if (!string.IsNullOrEmpty(request.WAYBILL_NO))
                {
                    queryable = queryable.Where(n => n.WAYBILL_NO == request.WAYBILL_NO);
                }
                else if (!string.IsNullOrEmpty(request.CARTON_NO))
                {
                    queryable = queryable.Where(n => n.CARTON_NO == request.CARTON_NO);
                }
                else if (!string.IsNullOrEmpty(request.PACKAGE_NO))
                {
                    queryable = queryable.Where(n => n.WAYBILL_NO == request.PACKAGE_NO || n.CARTON_NO == request.PACKAGE_NO);
                }

                return queryable.ToList();
            }

            // Reached only when no request is set; a null lineIds means every line of the label.
            return lineIds == null ? _repo.GetByQuery<handlabel_order_detail>(n => n.HANDLABEL_ID == id, true) : _repo.GetByQuery<handlabel_order_detail>(n => n.HANDLABEL_ID == id && lineIds.Contains(n.LINE_ID), true);
        }

        /// <summary>
        ///  通过ID获取交接标签表
        /// </summary>
        /// <param name="id">交接标签表ID</param>
        /// <returns>交接标签表对象</returns>
        /// <summary>
        /// 码托单查询: the hand-label orders matching the search.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.HandLabelOrderQueryDTO> SearchHandLabelOrder(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<handlabel_order, SCM.WMS7.DTO.Query.HandLabelOrderQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 码托单明细查询: the hand-label order lines matching the search.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.HandLabelOrderDetailQueryDTO> GetHandLabelOrderDetailList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<handlabel_order_detail, SCM.WMS7.DTO.Query.HandLabelOrderDetailQueryDTO>(seachParameters);
        }

        /// <summary>
        /// Maps the stored label straight to the edit DTO, without its lines.
        /// </summary>
        public HandLabelOrderEditDTO GetHandLabelOrderEditDTOById(string id)
        {
            return _baseDataEx.GetEditModel<handlabel_order, HandLabelOrderEditDTO>(id);
        }

        /// <summary>
        /// 通过id获取查询对象
        /// </summary>
        /// <param name="handId"></param>
        /// <returns></returns>
        public HandLabelOrderQueryDTO GetHandLabelOrderQueryDTOById(string handId)
        {
            // The label is mapped, then converted through ToConvertValue. When the result is not
            // null, it gets a line list that is empty when the label has no lines.
            var result = _baseDataEx.GetEditModel<handlabel_order, HandLabelOrderQueryDTO>(handId);

            result = result.ToConvertValue<HandLabelOrderQueryDTO>(true, 5);
            if (result != null)
            {
                result.HandLabelOrderDetailList = new List<HandLabelOrderDetailQueryDTO>();
                var list = _repo.GetByQuery<handlabel_order_detail>(s => s.HANDLABEL_ID == handId);
                if (list != null && list.Count > 0)
                {
                    var detailsDto = WmsAutoMapper.Mapper.Map<List<handlabel_order_detail>, List<HandLabelOrderDetailQueryDTO>>(list);
                    result.HandLabelOrderDetailList.AddRange(detailsDto);
                }
            }

            return result;
        }

        #region 交接标签订单

        /// <summary>
        /// 保存交接标签表
        /// </summary>
        /// <param name="adto">交接标签表DTO</param>
        public string AddHandLabelOrder(HandLabelOrderEditDTO adto)
        {
            // With an id in the DTO, the existing label is updated; without one, a new label is
            // inserted with a generated id and its step rows. Both branches commit at once through
            // _unitofWork.
            if (adto != null)
            {
                var model = new handlabel_order();
                if (!string.IsNullOrEmpty(adto.HANDLABEL_ID))
                {
                    model = _repo.GetByID<handlabel_order>(adto.HANDLABEL_ID);
                    if (model == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    // Closed labels cannot be edited; new and other statuses can.
                    if (model.HANDLABEL_STATUS == HandLabelStatus.Closed.ToString())
                    {
                        throw new BusinessException($"{model.HANDLABEL_ID},{C.R("Outbound_000007")}");
                    }

                    // DTO values are mapped onto the loaded entity, so fields the DTO carries
                    // overwrite stored ones before the fields are filled and updated.
                    WmsAutoMapper.Mapper.Map<HandLabelOrderEditDTO, handlabel_order>(adto, model);
                    CommonMethod.AutoFillModelData(model, _unity, autoCreated: false);
                    _repo.Update(model);
                    _unitofWork.Commit();
                }
                else
                {
                    WmsAutoMapper.Mapper.Map<HandLabelOrderEditDTO, handlabel_order>(adto, model);

                    InsertHandLabelOrder(new List<handlabel_order>() 
                    { 
                        model
                    });

                    // The id is assigned inside InsertHandLabelOrder, so it is copied back here
                    // for the return value.
                    adto.HANDLABEL_ID = model.HANDLABEL_ID;

                    _unitofWork.Commit();
                }
            }

            return adto.HANDLABEL_ID;
        }


        /// <summary>
        /// For each label: make an id if missing, fill fields, insert, then create step rows unless
        /// rows for that id already exist. Rows go to newUnitOfWork when one is given and to _repo
        /// otherwise, but the existing-row check always queries _repo.
        /// </summary>
        private void InsertHandLabelOrder(List<handlabel_order> handlabelorderList, UnitOfWorkWrap<scmwmsContext> newUnitOfWork = null)
        {
            foreach (var handlabelorder in handlabelorderList)
            {
                if (string.IsNullOrEmpty(handlabelorder.HANDLABEL_ID))
                {
                    // 生成编号
                    handlabelorder.HANDLABEL_ID = _genService.GenNextNumStr("HANDLABEL_ORDER");
                }

                this.AutoFillModelData(handlabelorder);
                //插入主表数据
                if (newUnitOfWork == null)
                {
                    _repo.Insert(handlabelorder);
                }
                else
                {
                    newUnitOfWork.Insert(handlabelorder);
                }

                //插入状态表
                var processList = _repo.GetByQuery<handlabel_order_status>(s => s.ORDER_ID == handlabelorder.HANDLABEL_ID);
                // 防止插入多条状态数据
                if (processList == null || processList.Count == 0)
                {
                    // One step row is created per detail of the HANDLABEL_STATUS code setting,
                    // except the listed code. Each row copies the detail's sequence, code and
                    // Chinese description.
                    SysCodeSetting syscodesetting = new SysCodeSetting(SysCodeSetting.HANDLABEL_STATUS);
                    var details = syscodesetting.Details;
                    List<string> exceptSysCodeList = new List<string>
                    {
                        "35" //待出库
                    };
                    List<handlabel_order_status> statusList = new List<handlabel_order_status>();
                    foreach (var dt in details)
                    {
                        if (!exceptSysCodeList.Contains(dt.SYS_CODE))
                        {
                            handlabel_order_status process = new handlabel_order_status();
                            process.GUID = Guid.NewGuid().ToString("N");
                            process.SEQ_NO = Convert.ToDecimal(dt.SEQ_NO);
                            process.STATUS = int.Parse(dt.SYS_CODE);
                            process.STATUS_NAME = dt.SYS_CODE_DESCR_CH;
                            process.ORDER_ID = handlabelorder.HANDLABEL_ID;
                            process.WH_ID = handlabelorder.WH_ID;
                            // The New step is stamped as started and ended at creation, so a fresh
                            // label already has its first step done.
                            if (dt.SYS_CODE == HandLabelStatus.New.ToString())
                            {
                                process.EXECUTE_BY = handlabelorder.WH_ID;
                                process.EXECUTE_B_DATE = DateTime.Now;
                                process.EXECUTE_E_DATE = DateTime.Now;
                            }

                            AutoFillModelData(process);

                            statusList.Add(process);

                            if (newUnitOfWork == null)
                            {
                                _repo.Insert(process);
                            }
                            else
                            {
                                newUnitOfWork.Insert(process);
                            }
                        }
                    }

                    // When several labels are inserted in one call, AllProcess ends up holding the
                    // rows of the last label that got new rows.
                    AllProcess = statusList;
                }
            }
        }

        /// <summary>
        /// 批量删除交接标签表
        /// </summary>
        /// <param name="Ids">交接标签表Ids</param>
        public List<SyncResult> DeleteHandLabelOrder(List<string> Ids)
        {
            // Each id is handled on its own: a failure adds an "N" result with the message and the
            // loop goes on, so one bad id does not stop the others.
            var syncResult = new List<SyncResult>();
            foreach (var id in Ids)
            {
                try
                {
                    var model = _repo.GetByID<handlabel_order>(id);
                    if (model == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    // Only labels still in New status can be deleted.
                    if (model.HANDLABEL_STATUS != HandLabelStatus.New.ToString())
                    {
                        throw new BusinessException($"{model.HANDLABEL_STATUS},{C.R("Outbound_000008")}");
                    }

                    // Removes the label's step rows by ORDER_ID, its lines by HANDLABEL_ID and the
                    // label itself. The dictionary lists the child tables before the label.
                    CommonMethod.Delete(_unity, new Dictionary<Type, string>()
                    {
                        { typeof(handlabel_order_status), "ORDER_ID" },
                        { typeof(handlabel_order_detail), "HANDLABEL_ID" },
                        { typeof(handlabel_order), "HANDLABEL_ID" },
                    }, id);

                    syncResult.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "Y"
                    });
                }
                catch (Exception e)
                {
                    syncResult.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }

            return syncResult;
        }

        /// <summary>
        /// 交接标签关闭
        /// </summary>
        public List<SyncResult> CloseHandlabelOrder(List<string> Ids)
        {
            // All-or-nothing: every found label must have one of the listed statuses, or none is
            // closed. Any exception gives a single "N" result with an empty DATA_ID.
            var syncResult = new List<SyncResult>();
            try
            {
                if (Ids != null && Ids.Count > 0)
                {
                    // The login user is re-read here rather than taken from the cached User value.
                    _user = UserContext.GetLoginUser();
                    // Ids that match no label are skipped silently and get no result entry.
                    var handlabelOrders = _repo.GetByQuery<handlabel_order>(s => Ids.Contains(s.HANDLABEL_ID));
                    if (handlabelOrders != null && handlabelOrders.Count > 0)
                    {
                        // Example: labels A and B are requested and B's status is not in this
                        // list. The method throws naming B, and A is not closed either.
                        var closed = new List<string>() { "10", "50" };
                        var unclosed = handlabelOrders.Where(s => !closed.Contains(s.HANDLABEL_STATUS)).ToList();
                        if (unclosed != null && unclosed.Count > 0)
                        {
                            var ids = unclosed.Select(s => s.HANDLABEL_ID).Distinct().ToList();
                            throw new BusinessException(string.Format(C.R("Outbound_000009"), string.Join(",", ids)));
                        }

                        // Loaded once for all requested labels; each label then picks its own
                        // Closed step row and stamps it with the current user and time.
                        var allStatuss = _repo.GetByQuery<handlabel_order_status>(q =>
                            Ids.Contains(q.ORDER_ID) && q.STATUS == HandLabelStatus.Closed);
                        foreach (var ho in handlabelOrders)
                        {
                            ho.HANDLABEL_STATUS = HandLabelStatus.Closed.ToString();
                            ho.UPDATED_DATE = DateTime.Now;
                            ho.UPDATED_BY = _user.UserID;

                            _repo.Update(ho);

                            handlabel_order_status ss =
                                allStatuss.FirstOrDefault(f => f.ORDER_ID == ho.HANDLABEL_ID);

                            if (ss != null)
                            {
                                ss.EXECUTE_B_DATE = DateTime.Now;
                                ss.EXECUTE_E_DATE = DateTime.Now;
                                ss.EXECUTE_BY = _user.UserID;
                                ss.UPDATED_DATE = DateTime.Now;
                                ss.UPDATED_BY = _user.UserID;
                                _repo.Update(ss);
                            }

                            syncResult.Add(new SyncResult
                            {
                                DATA_ID = ho.HANDLABEL_ID,
                                IS_OK = "Y"
                            });
                        }

                        // A single commit covers every label and step row updated above; it is
                        // only reached when no exception occurred.
                        _unitofWork.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                syncResult.Add(new SyncResult()
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = e.Message
                });
            }


            return syncResult;
        }

        #endregion

        #region 码托

        /// <summary>
        /// Passing the same non-empty id again returns at once, keeping the loaded label and every
        /// cached lookup. A new id reloads the label, or sets it to null for an empty id, and
        /// clears the caches through Reset.
        /// </summary>
        public void Init(string handLabelOrderId)
        {
            if (!string.IsNullOrEmpty(handlabelOrderId) && handlabelOrderId == handLabelOrderId) return;
            handlabelOrderId = handLabelOrderId;
            _order = string.IsNullOrEmpty(handLabelOrderId) ? null : _repo.Get<handlabel_order>(p => p.HANDLABEL_ID == handLabelOrderId, false);
            Reset();
        }

        /// <summary>
        /// Clears the lookups that depend on the label or the request; the request itself and the
        /// options are kept.
        /// </summary>
        private void Reset()
        {
            _details = null;
            _packDetail = null;
            _packingOrder = null;
            AllProcess = null;
        }

        /// <summary>
        /// Only stores the request; PackDetail and the filtered details pick it up the next time
        /// they are built.
        /// </summary>
        public void SetPackingRequest(PackageCodeTrayRequest request)
        {
            this.request = request;
        }

        /// <summary>
        /// The package must resolve to a packing detail before a label is created. The new label
        /// starts with a package count of 0 and is inserted with its step rows through
        /// _unitofWorkWrap, then committed. The instance then works on the new label.
        /// </summary>
        public string Create(string handLabelOrderId, PackageCodeTrayRequest request)
        {
            if (request != null)
            {
                this.request = request;
            }

            CheckPackageNoExist();
            var model = new handlabel_order() { HANDLABEL_STATUS = CartonStatus.New.ToString(), HANDLABEL_ID = handlabelOrderId, TOTAL_PACKAGE_COUNT = 0 };

            InsertHandLabelOrder(new List<handlabel_order>() { model }, _unitofWorkWrap);
            _unitofWorkWrap.Commit();

            _order = model;
            handlabelOrderId = model.HANDLABEL_ID;

            return model.HANDLABEL_ID;
        }

        public void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("Outbound_000012"));
            }
        }

        /// <summary>
        /// Order matters here. Init must load the label before any check; CheckPackageNoExist must
        /// confirm PackDetail before CheckPackageNoAleadyExist and later steps read it.
        /// InterceptOrderBy needs PackingOrder. A null requestDto reuses the stored request, which
        /// must then be set.
        /// </summary>
        public void PackageCodeTray(PackageCodeTrayRequest requestDto)
        {
            if (requestDto != null)
            {
                request = requestDto;
            }

            Init(request.HANDLABEL_ID);
            CheckExist();
            CheckStatusCanCodeTray();
            CheckPackageNoExist();
            CheckPackageNoAleadyExist();
            CheckPackageNoCanCodeTray();
            InterceptOrderBy();

            // The line is inserted and the label totals updated before the packing detail is
            // linked back to the label, and all of it is committed together at the end.
            GenerateHandLabelOrderDetail(PackDetail, PackingOrder);

            UpdateOrderInfo(PackingOrder, PackDetail);
            PackDetail.HANDLABEL_ID = _order.HANDLABEL_ID;
            _repo.Update(PackDetail);
            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Uses the label loaded by the last Init or Create; Init is not called here. Lines are
        /// matched by carton number, deleted, and unlinked from their packing details, after which
        /// the label's count and status are updated and everything is committed.
        /// </summary>
        public void DeleteCodeTrayPackages(List<string> cartonNos)
        {
            request = new PackageCodeTrayRequest()
            {
                HANDLABEL_ID = handlabelOrderId,
                CARTON_NO_LIST = cartonNos,
            };
            CheckExist();
            CheckStatusCanCodeTray();
            // Only lines of the current label are found. Carton numbers that belong to another
            // label are therefore reported as missing by the check below.
            var details = _repo.GetByQuery<handlabel_order_detail>(n => n.HANDLABEL_ID == Order.HANDLABEL_ID && cartonNos.Contains(n.CARTON_NO));
            CheckPackageNoExist(cartonNos, details);
            _unitofWorkWrap.Delete(details);

            CancelHandlabelOrder(cartonNos);

            // The count drops by the number of cartons requested, which equals the lines found
            // once the check above has passed.
            UpdateCancelOrderInfo(cartonNos.Count);
            _unitofWorkWrap.Commit();
        }

        private void CheckPackageNoExist(List<string> cartonNos, List<handlabel_order_detail> details)
        {
            // Any requested carton without a line fails the whole call. Example: cartons C1, C2
            // and C3 with lines for C1 and C2 only throws naming C3.
            if (cartonNos.Count > details.Count)
            {
                var notExistCarton = cartonNos.Except(details.Select(n => n.CARTON_NO)).ToList();
                throw new BusinessException(string.Format(C.R("交接标签[{0}]不存在箱号[{1}]"), Order.HANDLABEL_ID, notExistCarton.Plain()));
            }
        }

        /// <summary>
        /// Clears the label link on each packing detail with a listed carton, and subtracts each
        /// one's THEORY_WEIGHT from the label.
        /// </summary>
        private void CancelHandlabelOrder(List<string> cartonNos)
        {
            var packs = _repo.GetByQuery<shipping_packing_detail>(p => cartonNos.Contains(p.CARTON_NO));
            foreach (shipping_packing_detail pack in packs)
            {
                pack.HANDLABEL_ID = null;
                Order.THEORY_WEIGHT = CommonMethod.GetDecReduce(Order.THEORY_WEIGHT, pack.THEORY_WEIGHT);
            }
        }

        /// <summary>
        /// Runs only while the setting switch is off. The scanned package's shipping order first
        /// goes through the cancel-record interception, which can set its flags. It then blocks
        /// cancelled orders and orders whose shipping is not allowed.
        /// </summary>
        private void InterceptOrderBy()
        {
            if (!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10169"))
            {
                shipping_order order = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == PackingOrder.SHIPPING_ORDER_ID, false);
                _outboundFunction.InterceptOrderByCancelOrderRecord(_unity, new List<shipping_order>() { order }, BusinessOrderType.SHIPPING_ORDER.ToString());
                if ("Y" == order.IS_CANCEL)
                {
                    throw new BusinessException(string.Format(C.R("订单:[{0}]已取消,不能进行码托,请检查"), order.SHIPPING_ORDER_ID) + "![ERROR0001]");
                }

                if ("N" == order.IS_SHIPPING_ALLOWED)
                {
                    throw new BusinessException(string.Format(C.R("订单:[{0}]已被限制出库,不能进行码托,请检查"), order.SHIPPING_ORDER_ID) + "![ERROR0001]");
                }
            }
        }

        /// <summary>
        /// Packages may be added while the label is printed or partly palletised; New is accepted
        /// only when the options allow code-tray without print.
        /// </summary>
        private void CheckStatusCanCodeTray()
        {
            List<int> statusList = new List<int>(3);
            if (Options.IsAllowCodeTrayWithoutPrint)
            {
                statusList.Add(HandLabelStatus.New);
            }

            statusList.Add(HandLabelStatus.Print);
            statusList.Add(HandLabelStatus.PartPallet);

            CheckStatus(statusList.ToArray());
        }

        /// <summary>
        /// Example: a label with 5 packages losing 2 keeps 3 and its status. Losing all 5 brings
        /// the count to 0. The label then goes back to Print if it was printed before, or to New
        /// otherwise, with its carrier cleared. The Pallet step and the palletising user and date
        /// are also reset.
        /// </summary>
        private void UpdateCancelOrderInfo(decimal packageCount)
        {
            Order.TOTAL_PACKAGE_COUNT = Order.TOTAL_PACKAGE_COUNT.GetValueOrDefault() - packageCount;
            if (Order.TOTAL_PACKAGE_COUNT == 0m)
            {
                int status = Order.PRINT_NUMBER > decimal.Zero ? HandLabelStatus.Print : HandLabelStatus.New;
                Order.HANDLABEL_STATUS = status.ToString();
                if (Order.HANDLABEL_STATUS == HandLabelStatus.New.ToString())
                {
                    Order.CARRIER_ID = string.Empty;
                    Order.CARRIER_NAME = null;
                }

                UpdateOrderStatusProcess(HandLabelStatus.Pallet, isCancel: true);
                Order.HEAPPLATE_BY = null;
                Order.HEAPPLATE_DATE = null;
            }

            _repo.Update(_order);
        }

        private void UpdateOrderInfo(shipping_packing packingModel, shipping_packing_detail packingDetail)
        {
            // Each scan adds exactly one package to the label's count.
            const int packageCount = 1;
            SetOrderCarrierInfo(packingModel);

            // Any successful scan leaves the label PartPallet. The Pallet step gets its start time
            // only on the first scan, since UpdateOrderStatusProcess keeps an existing start.
            _order.HANDLABEL_STATUS = HandLabelStatus.PartPallet.ToString();
            UpdateOrderStatusProcess(HandLabelStatus.Pallet);
            _order.HEAPPLATE_BY = User.UserID;
            _order.HEAPPLATE_DATE = DateTime.Now;
            // Example: TOTAL_PACKAGE_COUNT 4 and a detail THEORY_WEIGHT 1.5 become 5 packages,
            // with 1.5 added to the label's theory weight.
            _order.TOTAL_PACKAGE_COUNT = CommonMethod.GetDecPlus(_order.TOTAL_PACKAGE_COUNT, packageCount);
            _order.THEORY_WEIGHT = CommonMethod.GetDecPlus(_order.THEORY_WEIGHT, packingDetail.THEORY_WEIGHT);
            _repo.Update(_order);
        }

        /// <summary>
        /// The label takes the carrier of its first package; UpdateCancelOrderInfo clears it again when the label
        /// falls back to New.
        /// </summary>
        private void SetOrderCarrierInfo(shipping_packing packingModel)
        {
            if (string.IsNullOrEmpty(_order.CARRIER_ID))
            {
                _order.CARRIER_ID = packingModel.CARRIER_ID;
                _order.CARRIER_NAME = packingModel.CARRIER_NAME;
            }
        }

        /// <summary>
        /// Builds one label line from the scanned packing detail. The customer comes from the
        /// packing order and stays null when there is none; the line weight is the carton weight.
        /// </summary>
        private void GenerateHandLabelOrderDetail(shipping_packing_detail packDetail, shipping_packing packingModel)
        {
            handlabel_order_detail handMdl = new handlabel_order_detail();
            handMdl.WH_ID = packDetail.WH_ID;
            handMdl.GUID = Guid.NewGuid().ToString("N");
            handMdl.HANDLABEL_ID = _order.HANDLABEL_ID;
            // Next line id is the current maximum of all the label's lines plus one, starting at 1. Example: existing
            // lines 1, 2, 5 give line 6. (HandLabelDetails holds only the scanned package's lines.)
            var lineIds = _repo.GetQueryableByQuery<handlabel_order_detail>(n => n.HANDLABEL_ID == _order.HANDLABEL_ID).Select(p => p.LINE_ID).ToList();
            handMdl.LINE_ID = lineIds.Any() ? lineIds.Max() + 1 : 1;
            handMdl.CARTON_NO = packDetail.CARTON_NO;
            handMdl.CARTON_TYPE = packDetail.CARTON_TYPE;
            handMdl.WAYBILL_NO = packDetail.WAYBILL_NO;
            handMdl.SHIPPING_ORDER_ID = packDetail.SHIPPING_ORDER_ID;
            handMdl.EXTERNAL_ORDER_ID = packDetail.EXTERNAL_ORDER_ID;
            handMdl.CUSTOMER_ID = packingModel?.CUSTOMER_ID;
            handMdl.CUSTOMER_NAME = packingModel?.CUSTOMER_NAME;
            handMdl.CARTON_QTY = packDetail.CARTON_QTY;
            handMdl.WEIGHT = packDetail.CARTON_WEIGHT;
            this.AutoFillModelData(handMdl);
            _repo.Insert(handMdl);
        }

        /// <summary>
        /// At least one of the three numbers must be given. The package must not already be bound
        /// to any label, and the current label must not already hold a line for it. Duplicate
        /// errors carry the code "HLO000003".
        /// </summary>
        private void CheckPackageNoAleadyExist()
        {
            if (string.IsNullOrEmpty(request.WAYBILL_NO) && string.IsNullOrEmpty(request.CARTON_NO) && string.IsNullOrEmpty(request.PACKAGE_NO))
            {
                throw new BusinessException(C.R("Outbound_000013"));
            }

            if (!string.IsNullOrEmpty(PackDetail.HANDLABEL_ID))
            {
                // For the message only, the number shown prefers CARTON_NO, then WAYBILL_NO, then
                // PACKAGE_NO. This is a different order from the one PackDetail uses to look the
                // package up.
                var packNo = request.PACKAGE_NO;
                if (!string.IsNullOrEmpty(request.CARTON_NO))
                {
                    packNo = request.CARTON_NO;
                }
                else if (!string.IsNullOrEmpty(request.WAYBILL_NO))
                {
                    packNo = request.WAYBILL_NO;
                }

                throw new BusinessException(string.Format(C.R("交接标签[{0}]已存在运单号或箱号[{1}]"), PackDetail.HANDLABEL_ID, packNo), "HLO000003");
            }

            // 判断当前码托单是否已存在运单、箱号、包裹号
            if (!string.IsNullOrEmpty(request.WAYBILL_NO))
            {
                // HandLabelDetails is filtered by the same request, so this finds a line only when
                // the scanned package is already on this label.
                if (HandLabelDetails.FirstOrDefault(p => p.WAYBILL_NO == request.WAYBILL_NO) != null)
                {
                    throw new BusinessException(C.R("Outbound_000014"), "HLO000003");
                }
            }
            else if (!string.IsNullOrEmpty(request.CARTON_NO))
            {
                if (HandLabelDetails.FirstOrDefault(p => p.CARTON_NO == request.CARTON_NO) != null)
                {
                    throw new BusinessException(string.Format(C.R("交接标签[{0}]已存在运单号或箱号[{1}]"), Order.HANDLABEL_ID, request.CARTON_NO),
                        "HLO000003");
                }
            }
            else if (!string.IsNullOrEmpty(request.PACKAGE_NO))
            {
                if (HandLabelDetails.FirstOrDefault(p => p.WAYBILL_NO == request.PACKAGE_NO || p.CARTON_NO == request.PACKAGE_NO) != null)
                {
                    throw new BusinessException(string.Format(C.R("交接标签[{0}]已存在运单号或箱号[{1}]"), Order.HANDLABEL_ID, request.PACKAGE_NO), "HLO000003");
                }
            }
        }

        /// <summary>
        /// Fails when no packing detail matches the request, including when the request has no
        /// number at all.
        /// </summary>
        private void CheckPackageNoExist()
        {
            if (PackDetail == null)
            {
                throw new BusinessException(C.R("Outbound_000015"));
            }
        }

        /// <summary>
        /// The carton must be in Complete or Weight status. When the label already holds packages
        /// (PartPallet), the scan must also match the label's carrier and, for carton scans, its
        /// customer contact data.
        /// </summary>
        private void CheckPackageNoCanCodeTray()
        {
            shipping_packing_detail dModel = PackDetail;
            if (dModel.CARTON_STATUS != CartonStatus.Complete && dModel.CARTON_STATUS != CartonStatus.Weight)
            {
                throw new BusinessException(C.R("Outbound_000016"));
            }

            shipping_packing pModel = PackingOrder;
            if (_order.HANDLABEL_STATUS == HandLabelStatus.PartPallet.ToString())
            {
                // The carrier must equal the label's carrier, except for a carton scan whose
                // packing order has no carrier. Example: a carton packing order with an empty
                // CARRIER_ID passes this check on a label with carrier "K1", while the same scan
                // by waybill fails.
                if ((IsCartonNo && !string.IsNullOrEmpty(pModel.CARRIER_ID)) || !IsCartonNo)
                {
                    if (_order.CARRIER_ID != pModel.CARRIER_ID)
                    {
                        throw new BusinessException(C.R("Outbound_000017"));
                    }
                }

                if (IsCartonNo)
                {
                    List<string> handOrderIds = GetHandLabelOrderIds();
                    string packingOrderId = GetPackingOrderId();

                    // The contact check runs only when the label already holds shipping orders and
                    // the scanned order is not one of them. It then compares the first of those
                    // orders with the scanned one.
                    if (handOrderIds.Count > 0 && !handOrderIds.Contains(packingOrderId))
                    {
                        List<string> tradeOrderIds = new List<string>(2);
                        string handOrderId = handOrderIds.First();
                        tradeOrderIds.Add(handOrderId);
                        tradeOrderIds.Add(packingOrderId);
                        var tradePartners = _repo.GetByQuery<shipping_trade_partner>(n => tradeOrderIds.Contains(n.SHIPPING_ORDER_ID));
                        var cno = !string.IsNullOrEmpty(request.CARTON_NO) ? request.CARTON_NO : request.PACKAGE_NO;
                        // Exactly one trade-partner row per order is expected; any other count
                        // fails with the mismatch message.
                        if (tradePartners.Count != 2)
                        {
                            throw new BusinessException(string.Format(C.R("交接标签[{0}]已码托包裹和扫描包裹[{1}]扫描包裹的客户地址、联系人、电话不一致"), Order.HANDLABEL_ID, cno));
                        }

                        var tradePartner = tradePartners[0];
                        var tradePartner1 = tradePartners[1];
                        // Address, contact and phone are each compared only when at least one side
                        // is non-empty. Example: two empty phones pass, while "123" against an
                        // empty phone fails.
                        if (!string.IsNullOrEmpty(tradePartner.CUSTOMER_ADDRESS) || !string.IsNullOrEmpty(tradePartner1.CUSTOMER_ADDRESS))
                        {
                            if (tradePartner.CUSTOMER_ADDRESS != tradePartner1.CUSTOMER_ADDRESS)
                            {
                                throw new BusinessException(string.Format(C.R("交接标签[{0}]已码托包裹和扫描包裹[{1}]扫描包裹的客户地址、联系人、电话不一致"), Order.HANDLABEL_ID, cno));
                            }
                        }

                        if (!string.IsNullOrEmpty(tradePartner.CUSTOMER_CONTACT) || !string.IsNullOrEmpty(tradePartner1.CUSTOMER_CONTACT))
                        {
                            if (tradePartner.CUSTOMER_CONTACT != tradePartner1.CUSTOMER_CONTACT)
                            {
                                throw new BusinessException(string.Format(C.R("交接标签[{0}]已码托包裹和扫描包裹[{1}]扫描包裹的客户地址、联系人、电话不一致"), Order.HANDLABEL_ID, cno));
                            }
                        }

                        if (!string.IsNullOrEmpty(tradePartner.CUSTOMER_PHONE) || !string.IsNullOrEmpty(tradePartner1.CUSTOMER_PHONE))
                        {
                            if (tradePartner.CUSTOMER_PHONE != tradePartner1.CUSTOMER_PHONE)
                            {
                                throw new BusinessException(string.Format(C.R("交接标签[{0}]已码托包裹和扫描包裹[{1}]扫描包裹的客户地址、联系人、电话不一致"), Order.HANDLABEL_ID, cno));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Distinct shipping order ids behind the label: the label's carton numbers are resolved
        /// through the packing details that carry them.
        /// </summary>
        private List<string> GetHandLabelOrderIds()
        {
            List<string> cartonNos = _repo.GetQueryableByQuery<handlabel_order_detail>(n => n.HANDLABEL_ID == Order.HANDLABEL_ID).Select(n => n.CARTON_NO).ToList();
            return _repo.GetQueryableByQuery<shipping_packing_detail>(n => cartonNos.Contains(n.CARTON_NO)).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
        }

        private string GetPackingOrderId()
        {
            // First throws when no packing detail has this carton. Callers reach this only after
            // PackDetail was found, so at least one exists.
            return _repo.GetQueryableByQuery<shipping_packing_detail>(n => n.CARTON_NO == PackDetail.CARTON_NO).Select(n => n.SHIPPING_ORDER_ID).First();
        }

        /// <summary>
        /// A Closed label is always rejected. With no statuses passed, that is the only check;
        /// otherwise the label's status, read as an integer, must be one of them. The error lists
        /// the allowed statuses by their code-setting names.
        /// </summary>
        public void CheckStatus(params int[] status)
        {
            if (_order.HANDLABEL_STATUS == HandLabelStatus.Closed.ToString())
            {
                throw new BusinessException(string.Format(C.R("Outbound_000018"), _order.HANDLABEL_ID));
            }

            if (status.Length > 0 && !status.Contains(Convert.ToInt32(_order.HANDLABEL_STATUS)))
            {
                SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.HANDLABEL_STATUS);
                throw new BusinessException(C.R(string.Format(C.R("Outbound_000019"), string.Join(", ", status.Select(n => sys.GetDetailName(n.ToString()))))));
            }
        }

        /// <summary>
        /// Moves a PartPallet label to Pallet and stamps the Pallet step as finished by the current
        /// user, committing through _unitofWork.
        /// </summary>
        public void CodeTrayComplete(string handLabelId)
        {
            Init(handLabelId);
            CheckExist();
            CheckStatus(HandLabelStatus.PartPallet);
            _order.HANDLABEL_STATUS = HandLabelStatus.Pallet.ToString();

            UpdateOrderStatusProcess(HandLabelStatus.Pallet, true);

            _repo.Update(_order);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Uses the rows built at creation while AllProcess is set; otherwise it queries the step
        /// row of the current label with that status.
        /// </summary>
        private handlabel_order_status GetProcess(int step)
        {
            return AllProcess != null
                ? AllProcess.FirstOrDefault(n => n.STATUS == step)
                : _repo.GetByQuery<handlabel_order_status>(s => s.ORDER_ID == _order.HANDLABEL_ID && s.STATUS == step).FirstOrDefault();
        }

        /// <summary>
        /// 更新过程
        /// </summary>
        /// <param name="step">状态</param>
        /// <param name="IsComplete">是否完成码托</param>
        /// <param name="isCancel">是否取消码托</param>
        private void UpdateOrderStatusProcess(int step, bool IsComplete = false, bool isCancel = false)
        {
            var process = GetProcess(step);
            // A label without a row for the step cannot change status; this happens when the code
            // setting had no such code at creation.
            if (process == null)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000020"), step));
            }

            if (!isCancel)
            {
                // The start time is set only once; a null or DateTime.MinValue start counts as not
                // started, so repeated scans keep the first start.
                if (!process.EXECUTE_B_DATE.HasValue || process.EXECUTE_B_DATE == DateTime.MinValue)
                {
                    process.EXECUTE_B_DATE = DateTime.Now;
                    process.EXECUTE_BY = User.UserID;
                }

                if (IsComplete)
                {
                    process.EXECUTE_E_DATE = DateTime.Now;
                    process.EXECUTE_BY = User.UserID;
                }
            }
            else
            {
                // Cancelling empties the step completely, so a later scan starts it again from
                // scratch.
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
                process.EXECUTE_BY = null;
            }

            process.UPDATED_DATE = DateTime.Now;
            process.UPDATED_BY = User.UserID;
            _repo.Update(process);
        }

        #endregion

        #region 交接托盘

        /// <summary>
        /// Moves a Pallet label to Handover and stamps the Handover step as finished, committing
        /// through _unitofWork.
        /// </summary>
        public void HandoverComplete(string handLabelId)
        {
            Init(handLabelId);
            CheckExist();
            CheckStatus(HandLabelStatus.Pallet);
            _order.HANDLABEL_STATUS = HandLabelStatus.Handover.ToString();
            UpdateOrderStatusProcess(HandLabelStatus.Handover, true);
            _repo.Update(_order);
            _unitofWork.Commit();
        }

        /// <summary>
        /// 检查交接标签是否可以交接
        /// </summary>
        /// <returns>可交接 true</returns>
        public CheckHandLabelResultDto CheckHandLabelCanHandover(string handLabelId)
        {
            // The result starts as "cannot hand over". Every failure below is thrown and caught
            // into ERROR_MSG, so callers read the outcome from the result rather than from an
            // exception.
            var result = new CheckHandLabelResultDto
            {
                IS_CAN_HANDOVER = false,
                PACKAGE_COUNT = 0,
                ERROR_MSG = C.R("当前托盘不可交接"),
                CantHandoverPackageList = new List<PackageInfo>(),
                AllHandoverPackageList = new List<PackageInfo>()
            };
            try
            {
                Init(handLabelId);
                CheckExist();
                // Package count and carrier are filled before the status check, so they are
                // returned even when the status check fails.
                result.PACKAGE_COUNT = HandLabelDetails.Count;

                result.CARRIER_ID = HandLabelOrder.CARRIER_ID;
                result.CARRIER_NAME = HandLabelOrder.CARRIER_NAME;
                CheckStatus(HandLabelStatus.Pallet);

                List<string> shippingOrderIds = HandLabelDetails.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                var shippingOrders = _repo.GetByQuery<shipping_order>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID));
                // The interception may mark orders as cancelled; the IS_CANCEL filter below reads
                // the flags as they stand after this call.
                _outboundFunction.InterceptOrderByCancelOrderRecord(_unity, shippingOrders, BusinessOrderType.SHIPPING_ORDER.ToString(), true);

                var cancelShippingOrders = shippingOrders.Where(p => p.IS_CANCEL == "Y").ToList();
                if (cancelShippingOrders != null && cancelShippingOrders.Any())
                {
                    var cancelShippingOrderIds = cancelShippingOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Picks of cancelled orders are reverted first. If any revert returns "N", the
                    // failures are reported. Otherwise the cancelled packages are listed and the
                    // check still fails, so any cancelled order blocks handover.
                    var canCelResults = _reviewService.RevertPickAllocateMove(cancelShippingOrderIds, "", whModel.WH_GID, false);
                    if (canCelResults != null)
                    {
                        var isOk = canCelResults.Any(p => p.IS_OK == "N");
                        if (isOk)
                        {
                            throw new BusinessException(C.R($"订单[{string.Join(",", cancelShippingOrderIds)}]已取消,拦截结果：" + string.Join(";", canCelResults.Where(p => p.IS_OK == "N").Select(p => p.DATA_ID + "," + p.ERROR_MSG).ToList())));
                        }
                    }

                    StringBuilder sb = new StringBuilder();
                    var cancelHandDetails = HandLabelDetails.Where(p => cancelShippingOrderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
                    sb.Append(C.R("[包裹,订单]"));
                    foreach (var pack in cancelHandDetails)
                    {
                        sb.Append(C.R($"[{pack.WAYBILL_NO},{pack.SHIPPING_ORDER_ID}]"));
                    }
                    sb.Append(C.R("已取消"));
                    //{包裹，订单}已被取消
                    throw new BusinessException(sb.ToString());
                }

                // Orders are split by whether SO_ID is empty: true holds orders checked one by
                // one, false holds orders checked together with every order sharing their order
                // type and SO_ID.
                var orders = _repo.GetByQuery<v_shipping_list>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)).GroupBy(p => string.IsNullOrEmpty(p.SO_ID)).ToDictionary(k => k.Key, v => v.ToList());

                List<PackageInfo> cantHandoverPackageList = new List<PackageInfo>();
                List<PackageInfo> allHandoverPackageList = new List<PackageInfo>();
                foreach (var order in orders)
                {
                    List<v_shipping_list> orderList = order.Value;
                    if (order.Key)
                    {
                        foreach (var orderItem in orderList)
                        {
                            allHandoverPackageList.AddRange(OrganizationWaybillInfo(new List<v_shipping_list>() { orderItem }));
                            // An order on its own blocks handover when its status is below
                            // Reviewed; each such order's packages on this label go to the blocked
                            // list.
                            if (orderItem.ORDER_STATUS_SC < OrderStatus.Reviewed)
                            {
                                cantHandoverPackageList.AddRange(OrganizationWaybillInfo(new List<v_shipping_list>() { orderItem }));
                            }
                        }

                        continue;
                    }

                    List<string> orderTypeIds = orderList.Select(p => p.ORDER_TYPE_SC).Distinct().ToList();
                    List<string> soIds = orderList.Select(p => p.SO_ID).Distinct().ToList();
                    // The query is not limited to this label, so orders elsewhere that share the
                    // type and SO_ID also count. Example: SO_ID "S1" has two orders, one Reviewed
                    // and one not. All packages of both orders that sit on this label are blocked.
                    var detailOrderList = _repo.GetByQuery<v_shipping_list>(p => orderTypeIds.Contains(p.ORDER_TYPE_SC) && soIds.Contains(p.SO_ID)).GroupBy(p => new
                        {
                            p.ORDER_TYPE_SC,
                            p.SO_ID
                        })
                        .ToDictionary(k => k.Key, v => v.ToList());

                    foreach (var dOrder in detailOrderList)
                    {
                        List<v_shipping_list> dOrderList = dOrder.Value;
                        allHandoverPackageList.AddRange(OrganizationWaybillInfo(dOrder.Value));
                        if (!dOrderList.All(p => p.ORDER_STATUS_SC >= OrderStatus.Reviewed))
                        {
                            cantHandoverPackageList.AddRange(OrganizationWaybillInfo(dOrder.Value));
                        }
                    }
                }

                result.CantHandoverPackageList = cantHandoverPackageList;
                result.AllHandoverPackageList = allHandoverPackageList;
                // Handover is allowed only when no package was blocked; an empty label with no
                // orders passes too.
                if (!cantHandoverPackageList.Any())
                {
                    result.IS_CAN_HANDOVER = true;
                }
            }
            catch (Exception ex)
            {
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Gives one entry per label line of each listed order, taking customer data from the order
        /// row and the waybill from the line. Orders with no line on this label add nothing.
        /// </summary>
        public List<PackageInfo> OrganizationWaybillInfo(List<v_shipping_list> vShippingList)
        {
            List<PackageInfo> packages = new List<PackageInfo>();
            foreach (var orderItem in vShippingList)
            {
                var curDetails = HandLabelDetails.Where(p => p.SHIPPING_ORDER_ID == orderItem.SHIPPING_ORDER_ID).ToList();
                foreach (handlabel_order_detail labelDetailItem in curDetails)
                {
                    PackageInfo package = new PackageInfo()
                    {
                        CUSTOMER_ID = orderItem.CUSTOMER_ID,
                        CUSTOMER_CONTACT = orderItem.CUSTOMER_CONTACT,
                        WAYBILL_NO = labelDetailItem.WAYBILL_NO,
                    };
                    packages.Add(package);
                }
            }

            return packages;
        }

        /// <summary>
        /// Allowed on Pallet or PartPallet labels, and every waybill must be on the label. Matching
        /// lines are batch-deleted, and the count drops by the number of waybills passed. Example:
        /// 6 packages and two waybills leave 4. Commits through _unitofWork.
        /// </summary>
        public void FreeBindPackage(string handLabelId, List<string> waybillNoList)
        {
            Init(handLabelId);
            this.CheckExist();
            this.CheckStatus(HandLabelStatus.Pallet, HandLabelStatus.PartPallet);
            this.CheckWaybillNoExist(waybillNoList);

            _repo.BatchDelete<handlabel_order_detail>(p => p.HANDLABEL_ID == handLabelId && waybillNoList.Contains(p.WAYBILL_NO));
            Order.TOTAL_PACKAGE_COUNT -= waybillNoList.Count;
            AutoFillModelData(Order);
            _repo.Update(Order);

            _unitofWork.Commit();
        }

        /// <summary>
        /// Example: the label holds W1 and W2, and W1 and W3 are requested. W3 is left after the
        /// Except, so the call throws naming it.
        /// </summary>
        private void CheckWaybillNoExist(List<string> waybillNoList)
        {
            List<string> handWaybillList = HandLabelDetails.Select(p => p.WAYBILL_NO).Distinct().ToList();
            waybillNoList = waybillNoList.Except(handWaybillList).ToList();
            if (waybillNoList != null && waybillNoList.Any())
            {
                throw new BusinessException(C.R("运单号" + string.Join(",", waybillNoList) + "在标签" + Order.HANDLABEL_ID + "中不存在，请检查!"));
            }
        }

        #endregion

        /// <summary>
        /// Label lines that match the dynamic query, optionally for one label, are returned with
        /// their label's status code and description. When the query has items, packing details
        /// that match it and are not on the lines found above are added as well, each with its
        /// carton status.
        /// </summary>
        public List<PackageInfo> SearchPackageInfo(string handLabelId, QueryModel queryModel)
        {
            var detailItems = _unitofWork.DataContext.handlabel_order_detail.AsNoTracking().AsQueryable().Where(queryModel).AsQueryable();
            if (!string.IsNullOrEmpty(handLabelId))
            {
                detailItems = detailItems.Where(p => p.HANDLABEL_ID == handLabelId);
            }

            var labelDetails = detailItems.ToList();
            List<PackageInfo> packageInfo = new List<PackageInfo>();

            if (labelDetails != null && labelDetails.Any())
            {
                // Labels are loaded once for all matched lines and mapped to DTOs, so status
                // descriptions are converted once rather than per line.
                var labelIds = labelDetails.Select(p => p.HANDLABEL_ID).Distinct().ToList();
                var labels = _repo.GetByIDs<handlabel_order>(p => p.HANDLABEL_ID, labelIds);
                var labelDtos = new List<HandLabelOrderQueryDTO>();
                WmsAutoMapper.Mapper.Map<List<handlabel_order>, List<HandLabelOrderQueryDTO>>(labels, labelDtos);
                CommonMethod.SetConvertDescription(labelDtos, _unity);
                foreach (handlabel_order_detail labelDetailItem in labelDetails)
                {
                    PackageInfo detail = new PackageInfo()
                    {
                        WAYBILL_NO = labelDetailItem.WAYBILL_NO,
                        HANDLABEL_ID = labelDetailItem.HANDLABEL_ID,
                    };
                    var labelDto = labelDtos.FirstOrDefault(p => p.HANDLABEL_ID == labelDetailItem.HANDLABEL_ID);
                    detail.WAYBILL_STATUS_SC = labelDto?.HANDLABEL_STATUS_CODE;
                    detail.WAYBILL_STATUS_SC_DESC = labelDto?.HANDLABEL_STATUS_DESC;
                    packageInfo.Add(detail);
                }
            }

            //查询未码托的订单
            if (queryModel == null || !queryModel.Items.Any())
            {
                // Without query items, only the label lines are returned.
                return packageInfo;
            }

            // Waybills already found on label lines are excluded, so a package shows up once,
            // under its label.
            var handLabelWaybillNos = labelDetails.Select(p => p.WAYBILL_NO).ToList();
            var notHandDetails = _repo.GetQueryableByQuery<shipping_packing_detail>(p => !handLabelWaybillNos.Contains(p.WAYBILL_NO)).Where(queryModel).ToList();
            if (notHandDetails != null && notHandDetails.Any())
            {
                List<ShippingPackingDetailQueryDTO> detailDTOs = new List<ShippingPackingDetailQueryDTO>();
                WmsAutoMapper.Mapper.Map<List<shipping_packing_detail>, List<ShippingPackingDetailQueryDTO>>(notHandDetails, detailDTOs);
                CommonMethod.SetConvertDescription(detailDTOs, _unity);
                foreach (ShippingPackingDetailQueryDTO detailItem in detailDTOs)
                {
                    PackageInfo detail = new PackageInfo()
                    {
                        WAYBILL_NO = detailItem.WAYBILL_NO,
                        WAYBILL_STATUS_SC = detailItem.CARTON_STATUS.ToString(),
                        WAYBILL_STATUS_SC_DESC = detailItem.CARTON_STATUS_DESC,
                    };
                    packageInfo.Add(detail);
                }
            }

            return packageInfo;
        }

        public void SetOptions(HandLabelOrderOptions options)
        {
            this.Options = options;
        }

        /// <summary>
        /// The weighed weight of the label (beside its THEORY_WEIGHT), set as Volume sets the measures.
        /// </summary>
        public void Weight(decimal weight)
        {
            Order.WEIGHT = weight;
        }

        /// <summary>
        /// Copies the four measures onto the tracked label in memory only; nothing here calls
        /// Update or commits.
        /// </summary>
        public void Volume(SCM.WMS7.DTO.Api.WeighingVolumeDTO weighingVolumeDTO)
        {
            Order.LENGTH = weighingVolumeDTO.LENGTH;
            Order.WIDTH = weighingVolumeDTO.WIDTH;
            Order.HEIGHT = weighingVolumeDTO.HEIGHT;
            Order.VOLUME = weighingVolumeDTO.VOLUME;
        }

        public List<shipping_packing_detail> GetShippingPackingDetails()
        {
            // The packing details linked to this label through HANDLABEL_ID, which PackageCodeTray
            // sets and CancelHandlabelOrder clears.
            return _repo.GetByQuery<shipping_packing_detail>(x => x.HANDLABEL_ID == Order.HANDLABEL_ID, true);
        }

        /// <summary>
        /// Uses HandLabelDetails, so with a request set it checks only the lines of the scanned
        /// package.
        /// </summary>
        private void CheckDetailExist()
        {
            if (HandLabelDetails == null || !HandLabelDetails.Any())
            {
                throw new BusinessException(C.R("交接标签明细不存在或已删除"));
            }
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            // The number generator comes from NextNumGenService.GetInstance rather than from the
            // work context; InsertHandLabelOrder uses it for new label ids.
            _genService = NextNumGenService.GetInstance();
            _outboundService = _unity.Resolve<OutboundInfoService>();
            _outboundFunction = _unity.Resolve<OutboundFunction>();
            whModel = _unity.Resolve<wh_config>();
            _reviewService = _unity.Resolve<ReviewService>();
        }
    }
}
