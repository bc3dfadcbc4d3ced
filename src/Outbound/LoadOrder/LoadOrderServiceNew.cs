/*
 * Keeps one load order and its detail lines in step: Init registers a load id with the
 * related-data cache, and every later read of Order goes through that cache. AddDetail,
 * DeleteDetail and AddDetails check the order and its status, insert or delete detail rows, then
 * add or subtract the lines' weights, volume and planned quantity on the header, merge the
 * external order ids, and move the load status and its Load step. Add creates a new header with
 * its status rows and an event message. LoadComplete and CancelLoadComplete hand the work to flow
 * processors. Add and AddDetails commit the unit of work themselves; AddDetail and DeleteDetail do
 * not call Commit here.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logging.Log4net;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Message.DTO.InternalMessage;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.infrastructure;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder;
using SCM.WMS7.Service.Outbound.LoadOrder.Processor;
using SCM.WMS7.Service.Outbound.ShippingOrder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.LoadOrder
{
    public partial class LoadOrderServiceNew : ILoadOrderServiceNew,
       IHasOptions<LoadOrderOptions>,
       DetailBuilder.ILoadDetailBuilderProvide,
       IHasDataProcessor<SCM.WMS7.Model.Models.load_order_detail>
    {
        private IWmsWorkContext workContext;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ILoadOrderRelatedData relatedData;
        private CacheShippingOrderRelatedData orderRelatedData;
        private IDetailBuilderFactory detailBuilderFactory;
        private ILoadOrderFlowProcessorFactory flowProcessorFactory;
        private IOperationLogProcessor operationLogProcessor;
        private LoadOrderOptions options;
        private CrudRepositoryBase repo;

        /// <summary>
        /// Resolves every collaborator from the work context; options is left null and is only
        /// created on first read of Options or by SetOptins.
        /// </summary>
        public LoadOrderServiceNew(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
            this.unitOfWork = workContext.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = workContext.Resolve<ILoadOrderRelatedData>();
            this.orderRelatedData = workContext.Resolve<CacheShippingOrderRelatedData>();
            this.detailBuilderFactory = workContext.Resolve<IDetailBuilderFactory>();
            this.flowProcessorFactory = workContext.Resolve<ILoadOrderFlowProcessorFactory>();
            this.operationLogProcessor = workContext.Resolve<IOperationLogProcessor>();
            this.repo = workContext.Resolve<CrudRepositoryBase>();
        }


        public load_order Order
        {
            // Not stored on the service: each read asks relatedData, so it reflects whichever load
            // id was last registered and is null when none is registered or the id is not found.
            get { return this.relatedData.GetOrder(); }
        }

        public LoadOrderOptions Options
        {
            // Falls back to a default LoadOrderOptions on first read, so AddDetail can run without
            // SetOptins having been called.
            get { return options ?? (options = new LoadOrderOptions()); }
        }

        public List<load_order_detail> ProcessDetails
        {
            // Filled either by AddDetail from the detail builder or by SetProcessData from
            // outside; DeleteDetail deletes exactly this list.
            get; private set;
        }

        DTO_LOGIN_USER_INFO User
        {
            get { return UserContext.GetLoginUser(); }
        }

        bool HasDetail
        {
            // Judged by the header's TOTAL_LOAD_QTY, not by counting rows, so after a cancel
            // subtracts the planned quantities a total of 0 counts as no details.
            get { return Order.TOTAL_LOAD_QTY > 0; }
        }

        /// <summary>
        /// 处理初始化
        /// </summary>
        /// <param name="loadId"></param>
        public void Init(string loadId)
        {
            // Must run before any member that reads Order; otherwise Order stays null and
            // CheckExist throws.
            relatedData.Register(loadId);
        }

        /// <summary>
        /// 装车添加明细             
        /// </summary>
        public void AddDetail()
        {
            // Existence is checked before the status check because CheckStatus reads
            // Order.LOAD_STATUS directly.
            CheckExist();
            CheckCanChangeDetail();

            // The builder is chosen by the order's LOAD_MODE and produces the new detail rows from
            // the current Options.
            var builder = detailBuilderFactory.Create(Order.LOAD_MODE);

            ProcessDetails = builder.Builder(Options);

            // An empty build throws here, before any insert or header update takes place.
            CheckHasProcessData(ProcessDetails);

            unitOfWork.Insert(ProcessDetails);

            UpdateOrder();

            LogOperation(Operation.NewDetail);
        }

        /// <summary>
        /// 装车撤销明细
        /// </summary>
        public void DeleteDetail()
        {
            CheckExist();
            CheckCanChangeDetail();

            // Nothing is built here; the caller must have supplied the rows through SetProcessData
            // first, or the empty check throws.
            CheckHasProcessData(ProcessDetails);

            unitOfWork.Delete(ProcessDetails);

            UpdateCancelOrder();

            LogOperation(Operation.DeleteDetail);

        }

        /// <summary>
        /// 校验单头是否存在
        /// </summary>
        public void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LOAD_ID"), relatedData.OrderId));
            }
        }
        void CheckHasProcessData(List<load_order_detail> processDetails)
        {
            // Shared by AddDetail and DeleteDetail; it throws when there are no rows to process,
            // naming the load id.
            if (StringHelper.IsEmpty(processDetails))
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]没有待处理明细数据"), C.R("LOAD_ID"), relatedData.OrderId));
            }
        }

        /// <summary>
        /// 校验状态是否明细装车
        /// </summary>
        public void CheckCanChangeDetail()
        {
            this.CheckStatus(LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString());
        }

        void CheckStatus(params string[] status)
        {
            // A Closed order is rejected whatever statuses are allowed; with no arguments, as
            // AddDetails passes when the ignore-status option is set, this is the only check.
            if (this.Order.LOAD_STATUS == CommonStatus.Closed.ToString())
            {
                throw new BusinessException(C.R("Outbound_000092"));
            }
            if (status.Length>0&&!status.Contains(this.Order.LOAD_STATUS))
            {
                // The allowed status codes are turned into their display names so the message
                // lists readable states, joined by commas.
                var e = new SysCodeSetting(SysCodeSetting.LOAD_STATUS, this.workContext);
                throw new BusinessException(String.Format(C.R("{0}[{1}]状态不是{2}"), C.R("LOAD_ID"), this.Order.LOAD_ID, String.Join(",", status.Select(p => e.GetDetailName(p)))));
            }
        }

        /// <summary>
        /// 增加装车-装车单投入量更新
        /// </summary>
        void UpdateOrder()
        {
            this.UpdateOrderInfo(ProcessDetails);

            this.UpdateOrderStatus(ProcessDetails);
        }

        /// <summary>
        /// 撤销装车-装车单投入量更新
        /// </summary>
        void UpdateCancelOrder()
        {
            this.UpdateCancelOrderInfo(ProcessDetails);
            this.UpdateCancelOrderStatus(ProcessDetails);
        }


        /// <summary>
        /// 更新装车单相关数量
        /// <para>增加更新</para>
        /// </summary>
        void UpdateOrderInfo(List<load_order_detail> details)
        {
            // Load date and loader are stamped only on the first add; UpdateCancelOrderInfo clears
            // them again once no quantity remains.
            if (this.Order.LOAD_DATE == null)
            {
                this.Order.LOAD_DATE = DateTime.Now;
                this.Order.LOAD_BY = User.UserID;
            }
            // Totals accumulate on top of the header's current values; e.g. TOTAL_LOAD_QTY 5 plus
            // two lines planned at 3 and 2 gives 10. The quantity uses PLAN_LOAD_QTY, not
            // LOAD_QTY.
            this.Order.TOTAL_GROSS_WGT = this.Order.TOTAL_GROSS_WGT + details.Sum(p => p.TOTAL_GROSS_WGT);
            this.Order.TOTAL_NET_WGT = this.Order.TOTAL_NET_WGT + details.Sum(p => p.TOTAL_NET_WGT);
            this.Order.TOTAL_VOLUME = this.Order.TOTAL_VOLUME + details.Sum(p => p.TOTAL_VOLUME);
            this.Order.TOTAL_LOAD_QTY = this.Order.TOTAL_LOAD_QTY + details.Sum(p => p.PLAN_LOAD_QTY);

            // Each distinct shipping order's external id is appended with UniqueAppend, so a
            // comma-separated id already present is not added twice.
            List<string> shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            this.Order.ORDER_EXTERNAL_ID = this.Order.ORDER_EXTERNAL_ID.UniqueAppend(this.GetExtIds(shippingOrderIds), ',');

        }
        /// <summary>
        /// 更新装车单相关状态
        /// <para>只处理装车状态的</para>
        /// </summary>
        /// <param name="details"></param>
        void UpdateOrderStatus(List<load_order_detail> details)
        {
            // An empty list leaves the status untouched.
            if (details.Count == 0)
            {
                return;
            }
            var status = LoadOrderStatus.Load;
            var step = relatedData.GetStatus(status);
            // Only when some line carries an actual LOAD_QTY does the order move to PartLoad and
            // the Load step get its start time and executor. The step is taken from the cache
            // first and otherwise read through the unit of work.
            if (details.Any(n => n.LOAD_QTY > 0))
            {
                step = step ?? this.unitOfWork.Get<load_status>(n => n.ORDER_ID == this.Order.LOAD_ID && n.STATUS == LoadOrderStatus.Load);
                step.EXECUTE_B_DATE = DateTime.Now;
                step.EXECUTE_BY = User.UserID;
                this.Order.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();
            }
        }



        /// <summary>
        /// 撤销更新装车单相关数量
        /// <para>减少更新</para>
        /// </summary>
        void UpdateCancelOrderInfo(List<load_order_detail> details)
        {
            // Mirrors UpdateOrderInfo by subtracting the same four sums, so the rows passed must
            // be the same rows that were once added.
            this.Order.TOTAL_GROSS_WGT = this.Order.TOTAL_GROSS_WGT - details.Sum(p => p.TOTAL_GROSS_WGT);
            this.Order.TOTAL_NET_WGT = this.Order.TOTAL_NET_WGT - details.Sum(p => p.TOTAL_NET_WGT);
            this.Order.TOTAL_VOLUME = this.Order.TOTAL_VOLUME - details.Sum(p => p.TOTAL_VOLUME);
            this.Order.TOTAL_LOAD_QTY = this.Order.TOTAL_LOAD_QTY - details.Sum(p => p.PLAN_LOAD_QTY);

            List<string> shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var loadId = this.Order.LOAD_ID;
            // Reads the stored detail rows of this load for the affected shipping orders, to tell
            // whether any remain after this delete.
            var loadedDetails = repo.GetByQuery<load_order_detail>(p => p.LOAD_ID == loadId && shippingOrderIds.Contains(p.SHIPPING_ORDER_ID), true, false);
            // A shipping order is kept only when its stored rows outnumber the rows in this batch;
            // e.g. 3 stored and 2 deleted keeps it, while 3 stored and 3 deleted drops it from the
            // list to cut.
            shippingOrderIds = shippingOrderIds.Where(id => (loadedDetails?.Count(p => p.SHIPPING_ORDER_ID == id) ?? 0) <= details.Count(p => p.SHIPPING_ORDER_ID == id)).ToList();
            // Cutout removes the external ids only of shipping orders that have no other details
            // left on the load.
            this.Order.ORDER_EXTERNAL_ID = this.Order.ORDER_EXTERNAL_ID.Cutout(this.GetExtIds(shippingOrderIds), ',');
            // Checked after the subtraction, so a TOTAL_LOAD_QTY of 0 or less resets the load date
            // and loader.
            if (!HasDetail)
            {
                this.Order.LOAD_DATE = null;
                this.Order.LOAD_BY = null;
            }
        }

        /// <summary>
        /// Reverts the order to New and clears the Load step's execution data only when no quantity
        /// remains; a partial cancel leaves the status as it was. Unlike the add path, the step
        /// here is taken only from the cache.
        /// </summary>
        void UpdateCancelOrderStatus(List<load_order_detail> details)
        {
            if (details.Count == 0)
            {
                return;
            }
            var status = LoadOrderStatus.Load;
            var step = relatedData.GetStatus(status);
            if (!HasDetail)
            {
                step.EXECUTE_B_DATE = null;
                step.EXECUTE_BY = null;
                this.Order.LOAD_STATUS = LoadOrderStatus.New.ToString();
            }

        }

        /// <summary>
        /// 根据出库单号获取外部单号
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        IEnumerable<string> GetExtIds(List<string> shippingOrderIds)
        {
            // Each id is registered in turn on orderRelatedData, which changes that cache's
            // current shipping order as a side effect; ToList runs this at once. Missing orders
            // and empty external ids are dropped, and duplicates are removed.
            return shippingOrderIds.Select(n =>
            {
                orderRelatedData.Register(n);
                return orderRelatedData.GetOrder()?.EXTERNAL_ORDER_ID;
            }).Where(n => !String.IsNullOrEmpty(n)).Distinct().ToList();
        }

        /// <summary>
        /// 装车完成
        /// </summary>
        public void LoadComplete()
        {
            this.CheckExist();
            // The Load flow processor carries out the completion for this load id; the log entry
            // and the event message follow only if it returns without throwing.
            this.flowProcessorFactory.CreateProcess(LoadOrderStatus.Load).Exceute(this.Order.LOAD_ID);
            this.LogOperation(Operation.LoadComplete);
            // The content is null, so SaveMessage serialises the order header itself.
            SaveMessage("装车订单消息处理", null);
        }

        /// <summary>
        /// 取消装车完成
        /// </summary>
        public void CancelLoadComplete()
        {
            this.CheckExist();
            // Reverses completion through the cancel processor for the Load status, then logs and
            // sends the event with the header as content.
            this.flowProcessorFactory.CreateCancelProcess(LoadOrderStatus.Load).Cancel(this.Order.LOAD_ID);
            this.LogOperation(Operation.CancelLoadComplete);
            SaveMessage("取消装车", null);
        }

        /// <summary>
        /// 设置待处理数据
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(List<SCM.WMS7.Model.Models.load_order_detail> processData)
        {
            // Must be called before DeleteDetail, which has no other source for the rows to
            // remove.
            ProcessDetails = processData;
        }

        public void SetOptins(LoadOrderOptions options)
        {
            // Stores the options in the field, which is also what AddDetails checks for its
            // ignore-status flag.
            this.options = options;
        }

        void LogOperation(Operation operation)
        {
            // Reads Order.LOAD_ID, so it must be called only after the order is known to exist.
            this.operationLogProcessor.Log(new OperationInfo() { BussnessId = this.Order.LOAD_ID, OperationModule = OperationModule.LOAD_ORDER, Operation = operation });
        }

        bool IsContainerDetailType
        {
            // A LOAD_MODE of "10" sends AddDetails down the shipping-container path; a null Order
            // gives false.
            get { return "10" == Order?.LOAD_MODE; }
        }
        #region New
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public string Add(LoadOrderEditDTO order)
        {
            // The DTO must be present and carry a LOAD_MODE that appears among the active LoadMode
            // system codes; otherwise it throws before anything is written.
            if (order == null)
                throw new BusinessException(C.R("装车单信息不能为空"));
            if (string.IsNullOrEmpty(order.LOAD_MODE))
                throw new BusinessException(C.R("LOAD_MODE") + ",不能为空");
            else
            {
                var loadmode = repo.GetQueryableByQuery<sys_code_detail>(n => "LoadMode" == n.SYS_CODE_TYPE && "Y" == n.IS_ACTIVE).Select(n => n.SYS_CODE).ToList();
                if (!loadmode.Contains(order.LOAD_MODE))
                {
                    throw new BusinessException(C.R("LOAD_MODE") + ",数据有误");
                }
            }
            SearchParameters builder = new SearchParameters();
            load_order model = new load_order();
            // IS_TRANSFER defaults to "N", and a LOAD_ID is taken from the numbering sequence when
            // the caller gives none.
            if (string.IsNullOrEmpty(order.IS_TRANSFER))
                order.IS_TRANSFER = "N";
            if (string.IsNullOrEmpty(order.LOAD_ID))
                order.LOAD_ID = GeneralLoadId();
            WmsAutoMapper.Mapper.Map(order, model);
            CommonMethod.AutoFillModelData(model, workContext);
            // The status is set after mapping, so a new order always starts as New whatever the
            // DTO held.
            model.LOAD_STATUS = LoadOrderStatus.New.ToString();
            repo.Insert(model);

            //写入初始状态
            SysCodeSetting s = new SysCodeSetting(SysCodeSetting.LOAD_STATUS, workContext);
            var s1 = s.Details;
            // Status codes in this list get no load_status row; every other LOAD_STATUS system
            // code gets one per new order.
            List<string> exp = new List<string>() { "20", "40" };
            List<load_status> listStatus = new List<load_status>();
            foreach (var d in s1)
            {
                if (!exp.Contains(d.SYS_CODE))
                {
                    load_status l = new load_status();
                    l.GUID = CommonMethod.GenerateGUID();
                    l.SEQ_NO = Convert.ToDecimal(d.SEQ_NO);
                    // int.Parse throws if a status system code is not numeric.
                    l.STATUS = int.Parse(d.SYS_CODE);
                    l.STATUS_NAME = d.SYS_CODE_DESCR_CH;
                    l.ORDER_ID = model.LOAD_ID;
                    l.WH_ID = model.WH_ID;
                    // Only the row whose sequence number equals the New status is stamped as begun
                    // and ended now.
                    if (l.SEQ_NO == LoadOrderStatus.New)
                    {
                        l.EXECUTE_B_DATE = System.DateTime.Now;
                        l.EXECUTE_E_DATE = System.DateTime.Now;
                    }
                    CommonMethod.AutoFillModelData(l, workContext);
                    listStatus.Add(l);
                }
            }
            unitOfWork.Insert(listStatus);

            //拼接消息
            LoadOrderEditDTO content = new LoadOrderEditDTO();
            // The message content is built from the saved model, not the incoming DTO, so it
            // carries the generated id and the filled-in fields.
            WmsAutoMapper.Mapper.Map(model, content);
            if (!string.IsNullOrEmpty(model.CARRIER_ID))
            {
                var carrier = repo.GetByID<carrier>(model.CARRIER_ID);
                if (carrier != null)
                {
                    //承运商-供应商化改造 承运商查询供应商  
                    var serviceProviderGID = User.TTID + ".ATO-IB." + carrier.CARRIER_ID;
                    builder.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "ServiceProviderGID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo,
                        Value = serviceProviderGID,
                    });

                    var serviceProviderList = SCMConfigrationClinet.GetInstance().GetQueryServiceProviderModeList(ref builder);
                    if (serviceProviderList != null && serviceProviderList.Count > 0)
                    {
                        content.ServiceProviderGid = serviceProviderList.First().ServiceProviderGID;
                        content.ServiceProviderID = serviceProviderList.First().ServiceProviderID;
                    }

                }
            }

            // Registering and seeding the cache with the new header and an empty detail list lets
            // Order, SaveMessage and LogOperation work before the commit.
            relatedData.Register(model.LOAD_ID);
            relatedData.SetData(model, new List<load_order_detail>());

            //发送消息
            SaveMessage("装车单新增", content);

            LogOperation(Operation.New);

            // Committed last, so the header, status rows, event and log are written in one unit of
            // work.
            unitOfWork.Commit();

            return model.LOAD_ID;
        }

        /// <summary>
        /// 新增明细数据
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="details"></param>
        public void AddDetails(string loadId, List<load_order_detail> details)
        {
            // A null or empty list is rejected before the order is even looked up.
            if (details == null || !details.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("无需要处理数据");
            }

            this.Init(loadId);

            CheckExist();
            // Reads the options field instead of the Options property, so when no options were set
            // the strict New/PartLoad check applies.
            if (options != null && options.IsIgnoreLoadStatusAddDetail)
            {
                CheckStatus();
            }
            else
            {
                this.CheckStatus(LoadOrderStatus.New.ToString(),LoadOrderStatus.PartLoad.ToString());
            }

            // Container-mode loads mark their shipping containers; every other mode marks the pick
            // detail rows as loaded.
            if (this.IsContainerDetailType)
            {
                UpdateShippingContainer(details);
            }
            else
            {
                UpdateShippingPickDetail(details);
            }

            // Header totals and status are updated with the same rows that were inserted, then
            // everything is committed together.
            unitOfWork.Insert(details);

            this.UpdateOrderInfo(details);
            this.UpdateOrderStatus(details);

            unitOfWork.Commit();
        }

        private void UpdateShippingContainer(List<load_order_detail> details)
        {
            var containerIds = details.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();

            var containers = repo.GetByQuery<shipping_container>(p => containerIds.Contains(p.SHIPPING_CONTAINER_ID), true, false);
            // Only the Load-status rows of these containers are fetched; a container without one
            // is left unchanged by the loop below.
            var containerStatuses = repo.GetByQuery<shipping_container_status>(p => containerIds.Contains(p.ORDER_ID) &&
                                        p.STATUS == ShippingContainerStatus.Load, true, false);
            String useId = this.User.UserID;
            DateTime currentTime = DateTime.Now;
            foreach (var containerModel in containers)
            {
                shipping_container_status statusModel = containerStatuses.FirstOrDefault(p => p.ORDER_ID == containerModel.SHIPPING_CONTAINER_ID);
                if (statusModel != null)
                {
                    statusModel.EXECUTE_B_DATE = currentTime;
                    statusModel.EXECUTE_E_DATE = currentTime;
                    statusModel.EXECUTE_BY = useId;
                    statusModel.UPDATED_DATE = currentTime;
                    statusModel.UPDATED_BY = useId;

                    // The container is tied to this load and marked Load, with the same user and
                    // time as its status row.
                    containerModel.LOAD_ID = this.Order.LOAD_ID;
                    containerModel.STATUS = ShippingContainerStatus.Load;
                    containerModel.UPDATED_DATE = currentTime;
                    containerModel.UPDATED_BY = useId;
                }
            }
        }

        private void UpdateShippingPickDetail(List<load_order_detail> details)
        {
            var pickIds = details.Select(p => p.PICK_ID).Distinct().ToList();
            var pickDetails = repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID), true, false);
            // Falls back to the unit of work when the repository returns no rows.
            pickDetails = pickDetails == null || !pickDetails.Any() ? unitOfWork.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID)) : pickDetails;
            pickDetails.ForEach(n =>
            {
                // Every pick detail row with a matching PICK_ID is flagged as loaded, not just one
                // per line.
                n.IS_LOAD = "Y";
            });
        }
        #endregion New

        /// <summary>
        /// 保存消息: 事件日志(内容为空时用装车单本身)写入本仓库的 event_log, 随本工作单元一起提交
        /// </summary>
        private void SaveMessage(string eventCode, object content)
        {
            var loginUser = UserContext.GetLoginUser();
            // The load id fills both trailing identifiers, and a missing login user passes a null
            // TTID.
            Tools.MessageTool.SaveEventLogToWms("WMS", C.R(eventCode), JsonConvert.SerializeObject(content ?? this.Order), loginUser,
                this.workContext, loginUser?.TTID, null, this.Order.LOAD_ID, this.Order.LOAD_ID);
        }

        /// <summary>
        /// A new load order number from the warehouse's LOAD_ORDER sequence.
        /// </summary>
        private string GeneralLoadId()
        {
            return NextNumGenService.GetInstance().GenNextNumStr("LOAD_ORDER", CommonMethod.GetWh(workContext));
        }
    }
}
