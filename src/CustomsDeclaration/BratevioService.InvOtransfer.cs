/*
 * Saves inter-warehouse transfer orders and can allocate and confirm them in the same pass. It
 * also confirms up to ten orders at once, writes UDF values in bulk, refreshes owner-name fields
 * and hands history invoice generation to a processor. The constructor resolves its dependencies
 * once from the work context. The save, batch-confirm and UDF paths lock each order id under the
 * warehouse GID and turn off auto-commit on the processors. They then commit once through
 * InvOtransferAppService, whose callback sends the event log in a background task. In
 * SaveInvOtransfer, a CacheInvOtransferRelatedData instance carries the header, details, status
 * rows and picks from the create step through allocate and confirm.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.DependencyInjection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Applications.QuantumLock;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvOtransfer;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.CustomsDeclaration;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.CustomsDeclaration.Bratevio;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 仓间调拨服务
    /// </summary>
    public class BratevioService : IBratevioService
    {
        private IWmsWorkContext _unity;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Supplies WH_GID, which scopes every lock taken in this class.
        /// </summary>
        private  WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private ISkuPackService _skuPackService;
        /// <summary>
        /// BatchOtransferConfirm declares a local of the same name, so that method uses a freshly
        /// resolved instance rather than this field.
        /// </summary>
        private CacheOwnerInfo cacheOwnerInfo;
        /// <summary>
        /// 工作单元
        /// </summary>
        public Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return this._unitofWork;
            }
        }
        /// <summary>
        /// 工作单元包装对象
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                // Resolved from the work context on every read, unlike _unitOfWorkWrap, which the
                // constructor resolves once; SaveInvOtransfer goes through this property,
                // FullOtransferOwnerName through the field.
                return _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            }
        }

        /// <summary>
        /// 订单服务
        /// </summary>
        private IShippingOrderService _orderService;

        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Fetched on first read and then reused; if the session returns null, the next
                // read asks again.
                if (this._user == null)
                {
                    this._user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }

                return this._user;
            }
        }

        /// <summary>
        /// 会话id
        /// </summary>
        private string _ssid;

        /// <summary>
        /// 会话id
        /// </summary>
        private string UserSSID
        {
            get
            {
                // Same lazy caching as LoginUser: a null session id is looked up again on the next
                // read.
                if (this._ssid == null)
                {
                    this._ssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                }

                return this._ssid;
            }
        }

        /// <summary>
        /// 调拨单编辑模型
        /// </summary>
        private InvOtransferEditDTO _order;

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public BratevioService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this._unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            this._whModel = unity.Resolve<WHConfigQueryDTO>();
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._skuPackService = unity.Resolve<ISkuPackService>();
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
         }
         /// <summary>
        /// 新建/编辑调拨单
        /// </summary>
        /// <param name="data"></param>
        /// <param name="processStatus">处理类型，默认10 仅创建调拨单，20 创建并分配 30 创建并分配和确认</param>
        /// <returns></returns>
        public string SaveInvOtransfer(InvOtransferEditDTO data
            , int processStatus = 10)
        {
            // Kept in a field so that service.SetParam and the detail check below read this same
            // DTO.
            this._order = data;
            // An empty id means a new order; a non-empty id means an edit of an existing one.
            string otransferId = data.OTRANSFER_ID;
            // The header and every detail are reset to New because an edited order is rebuilt from
            // scratch, not updated in place.
            data.OTRANSFER_STATUS_SC = InvOtransferStatus.New.ToString();
            data?.detailList?.ForEach(n => {
                n.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
            });

            // The lock is keyed by the incoming id and the warehouse and held for up to 180
            // seconds; disposing the using block releases it.
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransferProcessingDescr"))
            {
                locker.SetWhId(this._whModel.WH_GID);
                locker.SetExpireTime(180 * 1000);//加锁时间180秒
                locker.Init(otransferId);
                locker.Lock();

                // Stops detail saves inside this block from committing on their own, so the single
                // commit below covers all of create, allocate and confirm.
                UnitOfWorkWrap.ProhibitCommit();//禁止块中的明细表保存时自动保存数据
                var option = new InvOTransferOptions
                {
                    IsWholeOrderAllocated = true
                };
                var allocateProcessor = _unity.Resolve<AllocateProcessor>();
                var confirmProcessor = _unity.Resolve<ConfirmProcessor>();
                var service = _unity.Resolve<InvOtransferServiceNew>();
                var cacheRelated=_unity.Resolve<CacheInvOtransferRelatedData>();
                // Editing first cancels the existing picks so their allocations are released, then
                // removes the old details, status rows and header before they are created again.
                if (!string.IsNullOrEmpty(otransferId)) //编辑
                {
                    cacheRelated.Register(otransferId, null);
                    if(cacheRelated.GetOrder()==null)
                        throw new BusinessException(C.R("OTRANSFER_ID") + "，数据不存在或已删除");
                    var picks = cacheRelated.GetPicks();
                    if (picks.Any())
                    {
                        // Cancel runs with order updating enabled (false), while allocate and
                        // confirm below pass true.
                        allocateProcessor.SetIsAutoCommit(false);
                        allocateProcessor.SetIgnoreUpdateOrder(false);
                        allocateProcessor.SetRelatedData(cacheRelated);
                        allocateProcessor.SetCancelProcessData(picks);
                        allocateProcessor.Cancel(cacheRelated.OrderId);
                    }
                    UnitOfWorkWrap.UnitOfWork.DataContext.RemoveRange(cacheRelated.GetDetails());//明细缓存有变，直接清除再创建
                    UnitOfWorkWrap.UnitOfWork.DataContext.RemoveRange(cacheRelated.GetAllProcess());
                    UnitOfWorkWrap.UnitOfWork.DataContext.RemoveRange(cacheRelated.GetOrder());
                }
                service.SetParam(_order);
                // Create returns the new order id, which replaces otransferId and becomes this
                // method's return value.
                otransferId = service.Create();
                var createOrder = service.Order;
                if (!StringHelper.IsEmpty(_order.detailList))
                {
                    // Each detail takes the SKU owner and target SKU owner from the created
                    // header, so detail rows match the header.
                    data.detailList.ForEach(n => {
                        n.SKU_OWNER_ID = createOrder.SKU_OWNER_ID;
                        n.TO_SKU_OWNER_ID = createOrder.TO_SKU_OWNER_ID;
                    });

                    service.CreateDetails(data.detailList);
                }
                var details = service.Details;

                // The cache is reset and filled with the new header, details and status rows so
                // the processors never see the removed records.
                cacheRelated.Reset();
                cacheRelated.Register(otransferId, null);
                cacheRelated.AttachOrder(createOrder);
                cacheRelated.AttachDetails(details);
                cacheRelated.AttachProcesss(service.InvOtransferStatuss);

                // Here 10 only creates, 20 also allocates and 30 also confirms; for example 25
                // allocates but does not confirm, because confirm needs exactly 30.
                if (processStatus >= 20)
                {
                    allocateProcessor.SetOptions(option);
                    allocateProcessor.SetIsAutoCommit(false);
                    allocateProcessor.SetIgnoreUpdateOrder(true);
                    allocateProcessor.SetRelatedData(cacheRelated);
                    allocateProcessor.SetProcessData(details);
                    allocateProcessor.Exceute(otransferId);
                }

                if (processStatus == 30)
                {
                    confirmProcessor.SetIsAutoCommit(false);
                    confirmProcessor.SetIgnoreUpdateOrder(true);
                    confirmProcessor.SetRelatedData(cacheRelated);
                    // Confirm works on the rows produced by the allocate step, so it depends on
                    // that step having run.
                    confirmProcessor.SetProcessData(allocateProcessor.ProcessData);
                    confirmProcessor.Exceute(otransferId);
                }

                // This is the only commit for the whole save; if anything above throws, it is
                // skipped and the lock is still released.
                _unity.Resolve<InvOtransferAppService>().Commit(() =>
                {
                    new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                    {
                        //发送APP事件日志
                        var _msgSend = taskUnity.Resolve<MessageTool>();
                        _msgSend.SendEventLog(taskUnity, null);
                    });
                });
            }

            return otransferId;
        }

        /// <summary>
        /// 调拨批量确认（一次最多10单）
        /// </summary>
        /// <param name="otransferIds"></param>
        public void BatchOtransferConfirm(List<string> otransferIds)
        {
            // A batch of 11 or more ids throws before any lock is taken.
            if (otransferIds.Count > 10)
            {
                throw new BusinessException("该接口最多支持一次提交10单");
            }
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransferProcessingDescr"))
            {
                locker.SetWhId(this._whModel.WH_GID);
                locker.SetExpireTime(30 * 60 * 1000);//加锁时间30分钟
                // A single locker is re-initialised for each id, so all orders in the batch are
                // locked before any work starts, for up to 30 minutes.
                foreach (var otransferId in otransferIds)
                {
                    locker.Init(otransferId);
                    locker.Lock();
                }
                var confirmProcessor = _unity.Resolve<ConfirmProcessor>();
                var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
                confirmProcessor.SetIsAutoCommit(false);

                foreach (var otransferId in otransferIds)
                {
                    // A fresh cache is resolved for each order so that related data from one order
                    // does not carry into the next.
                    var cacheRelated = _unity.Resolve<CacheInvOtransferRelatedData>();
                    cacheRelated.Register(otransferId, null);
                    var order = cacheRelated.GetOrder();
                    // Only picks still in New status are confirmed; an order with none throws and
                    // aborts the whole batch, so the commit below is not reached.
                    var picks = cacheRelated.GetPicks().Where(n => n.OTRANSFER_STATUS_SC == InvOtransferStatus.New).ToList();
                    if (!picks.Any())
                        throw new BusinessException(C.R("OTRANSFER_ID") + ",没有需要处理的数据");
                    var skuIds = picks.Select(n => n.SKU_ID).Distinct().ToArray();
                    // Outbound SKU info is cached for the distinct SKUs under the SKU owner,
                    // falling back to OWNER_ID when the SKU owner is null.
                    cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, skuIds);
                    confirmProcessor.SetIsAutoCommit(false);
                    confirmProcessor.SetIgnoreUpdateOrder(true);
                    confirmProcessor.SetRelatedData(cacheRelated);
                    confirmProcessor.SetProcessData(picks);
                    confirmProcessor.Exceute(cacheRelated.OrderId);
                }
                
                _unity.Resolve<InvOtransferAppService>().Commit(() =>
                {
                    new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                    {
                        //发送APP事件日志
                        var _msgSend = taskUnity.Resolve<MessageTool>();
                        _msgSend.SendEventLog(taskUnity, null);
                    });
                });
            }
        }

        /// <summary>
        /// 批量更新UDF
        /// </summary>
        /// <param name="otransferIds"></param>
        /// <param name="udfSetting"></param>
        public void BatchUpdateOtransferUdf(List<string> otransferIds,UDFSettingDTO udfSetting)
        {
            // Null settings return at once, without locking or loading anything.
            if (udfSetting == null)
                return;
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransferProcessingDescr"))
            {
                locker.SetWhId(this._whModel.WH_GID);
                locker.SetExpireTime(5 * 60 * 1000);//加锁时间5分钟
                foreach (var otransferId in otransferIds)
                {
                    locker.Init(otransferId);
                    locker.Lock();
                }
                // All requested orders are loaded in one query and then matched by id in the loop.
                var orders = this._repo.GetByIDs<inv_otransfer>(n => n.OTRANSFER_ID, otransferIds, false);
                foreach (var otransferId in otransferIds)
                {
                    // Any missing id throws before the commit, so no order in the batch is
                    // updated.
                    var order = orders.FirstOrDefault(n => n.OTRANSFER_ID == otransferId);
                    if (order == null)
                        throw new BusinessException(C.R("OTRANSFER_ID") + otransferId + ",数据不存在或已删除");

                    // Applies the UDF settings to the order using the "OTR_" field prefix.
                    order.Extend(udfSetting, "OTR_");
                }
                // Commits with no callback, so no event log is sent for UDF updates.
                _unity.Resolve<InvOtransferAppService>().Commit((Action)null);
            }
        }

        /// <summary>
        /// 调拨单Owner名称字段刷新
        /// </summary>
        /// <param name="otransferId"></param>
        public void FullOtransferOwnerName(string otransferId)
        {
            // A missing order returns quietly; this method takes no lock.
            var order = this._repo.GetByID<inv_otransfer>(otransferId);
            if (order == null)
                return;

            // Source and target owners are fetched in one query and matched by id.
            var ownerIds = new List<string> { order.OWNER_ID, order.TO_OWNER_ID };
            var owners = this._repo.GetByIDs<owner>(n => n.OWNER_ID, ownerIds, true);
            // OTR_UDF7 gets the source owner name and OTR_UDF8 the target owner name; an owner
            // that is not found yields null.
            order.OTR_UDF7 = owners.FirstOrDefault(n => n.OWNER_ID == order.OWNER_ID)?.OWNER_NAME;
            order.OTR_UDF8 = owners.FirstOrDefault(n => n.OWNER_ID == order.TO_OWNER_ID)?.OWNER_NAME;
            // Commits through the unit-of-work wrapper resolved in the constructor.
            this._unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 生成历史数据发票
        /// </summary>
        /// <param name="search"></param>
        /// <param name="sqlWhere"></param>
        public void CreateHistoryInvoice(SearchParameters search, string sqlWhere)
        {
            // Init must run before Exceute because it supplies the search parameters and SQL
            // filter the process works from.
            var process = _unity.Resolve<HistoryInvoiceProcess>();
            process.Init(search, sqlWhere);
            process.Exceute();
        }
    }
}
