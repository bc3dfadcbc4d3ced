/*
 * Builds an outbound wave from a set of shipping orders and removes orders from an existing wave.
 * Create runs CreateOrder, then CreateDetails, CreateStatus and RegisterMessage, and the last
 * three read the wave held in the order field. Every row is queued on the request's unit of work,
 * and the caller commits it. Removal goes the other way: SetRelateData, then Init, load the wave
 * and its details, and DeleteDetail checks them, deletes one detail and then deletes or closes the
 * wave once no details are left. CreateLog, or Create's log argument, and SetWaveUdfValue must
 * come before Create for their values to reach the wave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkSpace;
using Quantum.Framework.Utility;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Extension;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Model.Output;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Json;
using SCM.WMS7.Model.Extension;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inbound.ASN;
using SCM.WMS7.Service.Outbound.Wave;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.SqlLanguage;
using SCM.WMS7.Service.Common.Rule.Hs.DTO;
using SCM.WMS7.Service.Common.Rule.Handling;
using SCM.WMS7.Service.Common.Rule.Handling.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework.Infrastructure.MQShare;
using Quantum.Framework.MsgHub;
using SCM.WMS7.DTO.Model.Input;
using SCM.WMS7.Service.Common.Rule.HandlingRule;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Enum.Template;
using SCM.WMS7.Service.Common.Rule.HandlingRule.Common.Enum;
using SCM.WMS7.Service.Common.Rule.HandlingRule.Shipping;
using SCM.WMS7.DTO.Model.Common;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 执行波次处理程序
    /// </summary>
    public partial class WaveService : IWaveService
    {
        /// <summary>
        /// The request's shipping order cache: Register(id) selects an order and GetOrder returns
        /// it. CreateOrder and CheckOrderStatus rely on that order of calls.
        /// </summary>
        private CacheShippingOrderRelatedData orderRelatedData;

        /// <summary>
        /// The constructor replaces this value with the injected context.
        /// </summary>
        private IWmsWorkContext unity = Quantum.FrameWorkCore.ContainerFactory.GetContainer();

        /// <summary>
        /// Null until SetRelateData is called. Init, the checks, Close, WaveId and the delete path
        /// all read through it.
        /// </summary>
        private IWaveRelatedData waveRelatedData;

        /// <summary>
        /// Repository for reads, the detail and wave deletes, and the label update. Create's
        /// inserts go through unitOfWork instead.
        /// </summary>
        private CrudRepositoryBase repo = new CrudRepositoryBase();

        /// <summary>
        /// The constructor replaces this with the request's unit of work.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork = new UnitOfWorkWrap<scmwmsContext>();//当前事务

        /// <summary>
        /// Made by the container (registered for IWaveService): the request's work context, its shipping order
        /// cache, which the wave's order checks read, and its unit of work.
        /// </summary>
        public WaveService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.orderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            // The request's unit of work, whose commit saves the wave (a wrap of its own is never committed).
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// The wave built by the last Create. GetOrder returns it, and it is null before any
        /// Create.
        /// </summary>
        private wave order;
        /// <summary>
        /// Set by CreateLog or by Create's log argument. SetLogData writes its counts, and
        /// CreateOrder copies its identity onto the wave.
        /// </summary>
        private wave_log log;
        /// <summary>
        /// Starts true and only Close sets it to false, so callers can tell when a removal closed
        /// the wave.
        /// </summary>
        private bool isReloadStatus = true;

        #region 属性
        public bool IsReloadStatus
        {
            get //表示被重新设置状态被关闭了
            {
                return isReloadStatus;
            }
        }

        /// <summary>
        /// Lazily filled cache for LoginUser.
        /// </summary>
        DTO_LOGIN_USER_INFO loginUser;
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Fetched on first use and reused after that. A null result is fetched again on
                // the next read.
                if (loginUser == null)
                    loginUser = UserContext.GetLoginUser();
                return loginUser;
            }
        }
        #endregion

        public wave GetOrder()
        {
            return order;
        }

        public void SetRelateData(IWaveRelatedData waveRelatedData)
        {
            this.waveRelatedData = waveRelatedData;
        }

        /// <summary>
        /// Does nothing when no log has been set, so a wave built without a log keeps no counts.
        /// </summary>
        public void SetLogData(decimal queryCount, decimal genCount)
        {
            if(log == null)
            {
                return;
            }

            log.WAVE_QUERY_ORDER_COUNT = queryCount;
            log.WAVE_GEN_ORDER_COUNT = genCount;
        }

        /// <summary>
        /// Optional UDF values for the next wave. CreateOrder copies only UDF1, 2, 3, 5, 6 and 10
        /// from it.
        /// </summary>
        wave waveUdfValue;
        public void SetWaveUdfValue(wave udfValue)
        {
            this.waveUdfValue = udfValue;
        }

        /// <summary>
        /// 生成波次单
        /// </summary>
        public string Create(string templateId, List<string> shippingOrderIds, wave_log log = null)
        {
            // Must run first: CreateDetails, CreateStatus and RegisterMessage all read
            // order.WAVE_ID and order.WH_ID.
            order = CreateOrder(templateId, shippingOrderIds, log);

            // 生成波次明细（生成出库单明细）
            CreateDetails(shippingOrderIds);

            CreateStatus(templateId, shippingOrderIds);

            // Queued last, so the message carries the final wave id and the full order list.
            this.RegisterMessage(shippingOrderIds);
            return order.WAVE_ID;
        }

        /// <summary>
        /// 记录生成波次日志: the log of one wave run of the template (transaction id and identity from the time, as
        /// OutboundInfoService.ExecWave builds it); SetLogData fills its counts and Create stamps its identity on the waves.
        /// </summary>
        public wave_log CreateLog(string templateId)
        {
            // TRANSACTION_ID is the time to ten-thousandths of a second plus two digits from
            // Next(0, 99), which gives 0 to 98. For example, 7 is padded to "07". WAVE_IDENTITY
            // and WAVE_EXECUTE_DATE read the clock again, so they can differ slightly from that
            // prefix.
            log = new wave_log
            {
                TRANSACTION_ID = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0'),
                WH_ID = CommonMethod.GetWhGid(unity),
                WAVE_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmssffff"),
                WAVE_EXECUTE_DATE = DateTime.Now,
                WAVE_TEMPLATE_ID = templateId,
                WAVE_TEMPLATE_NAME = repo.GetByID<wave_template>(templateId)?.WAVE_TEMPLATE_NAME
            };
            return log;
        }

        /// <summary>
        /// 生成波次单头: the wave of the orders - the wave id the orders already carry (set when they were grouped), else
        /// a new WAVE number - with the template's settings (as OutboundFunction builds a wave header), the order totals
        /// (UpdateOrderInfos), the log's identity and the UDF values set with SetWaveUdfValue; saved with the unit of work.
        /// </summary>
        private wave CreateOrder(string templateId, List<string> shippingOrderIds, wave_log log)
        {
            // A non-null argument wins. A null argument keeps the log made earlier by CreateLog,
            // if there is one.
            this.log = log ?? this.log;
            var template = repo.GetByID<wave_template>(templateId);
            // Read through the request's order cache: the orders' wave id is set in memory before the wave is made.
            var waveId = shippingOrderIds.Select(n => { orderRelatedData.Register(n); return orderRelatedData.GetOrder()?.WAVE_ID; }).FirstOrDefault(n => !string.IsNullOrEmpty(n));
            // With no template found, every template-derived field is null.
            var waveModel = new wave
            {
                WAVE_ID = !string.IsNullOrEmpty(waveId) ? waveId : unity.Resolve<NextNumGenService>().GenNextNumStr(Quantum.FrameWorkCore.Enum.ManualSeqKeyCodeEnum.WAVE.ToString(), null),
                WAVE_STATUS_SC = OrderStatus.New.ToString(),
                WAVE_TEMPLATE_ID = templateId,
                WAVE_TEMPLATE_NAME = template?.WAVE_TEMPLATE_NAME,
                WAVE_TYPE = template?.WAVE_TYPE,
                WAVE_OPERATION_MODE = template?.WAVE_OPERATION_MODE,
                WAVE_STOCKUP_MODE = template?.WAVE_STOCKUP_MODE,
                CARRIER_ID = template?.CARRIER_ID,
                CARRIER_NAME = template?.CARRIER_NAME,
                PRINT_POINT_ID = template?.PRINT_POINT_ID,
                PRINT_POINT_NAME = template?.PRINT_POINT_NAME,
                IS_ALLOCATE_WAYBILL = template?.IS_ALLOCATE_WAYBILL,
                IS_PRINT_ORDERDETAIL = template?.IS_PRINT_ORDERDETAIL,
                IS_PRINT_ORDERINVOICE = template?.IS_PRINT_ORDERINVOICE,
                IS_PRINT_WAYBILL = template?.IS_PRINT_WAYBILL,
                WAVE_IDENTITY = this.log?.WAVE_IDENTITY ?? string.Empty,
                WH_ID = CommonMethod.GetWhGid(unity)
            };
            // Only non-null UDF values are taken. A null UDF value leaves the model's own value in
            // place.
            if (waveUdfValue != null)
            {
                waveModel.WAVE_UDF1 = waveUdfValue.WAVE_UDF1 ?? waveModel.WAVE_UDF1;
                waveModel.WAVE_UDF2 = waveUdfValue.WAVE_UDF2 ?? waveModel.WAVE_UDF2;
                waveModel.WAVE_UDF3 = waveUdfValue.WAVE_UDF3 ?? waveModel.WAVE_UDF3;
                waveModel.WAVE_UDF5 = waveUdfValue.WAVE_UDF5 ?? waveModel.WAVE_UDF5;
                waveModel.WAVE_UDF6 = waveUdfValue.WAVE_UDF6 ?? waveModel.WAVE_UDF6;
                waveModel.WAVE_UDF10 = waveUdfValue.WAVE_UDF10 ?? waveModel.WAVE_UDF10;
            }
            // Totals are filled before the auto-fill and the insert, so the queued row already
            // carries them.
            UpdateOrderInfos(waveModel, shippingOrderIds);
            CommonMethod.AutoFillModelData(waveModel, unity);
            // Queued only. Nothing is saved until the unit of work commits.
            unitOfWork.Insert<wave>(waveModel);
            return waveModel;
        }

        /// <summary>
        /// 生成波次状态: the wave's step rows (as OutboundFunction builds them: Created, Stockup, PickedDone, CheckDone,
        /// PackDone and WaveFinished of the OrderStatus codes; a large-sales wave has no check or pack step), Created done now.
        /// </summary>
        private void CreateStatus(string templateId, List<string> shippingOrderIds)
        {
            // Six steps, and each value serves as both SEQ_NO and STATUS.
            var steps = new List<int> { OrderOptionStep.Created, OrderOptionStep.Stockup, OrderOptionStep.PickedDone, OrderOptionStep.CheckDone, OrderOptionStep.PackDone, OrderOptionStep.WaveFinished };
            // A LargeSales wave keeps four rows: Created, Stockup, PickedDone and WaveFinished.
            if (order.WAVE_TYPE == WaveType.LargeSales)
            {
                steps.Remove(OrderOptionStep.CheckDone);
                steps.Remove(OrderOptionStep.PackDone);
            }
            // Step names come from the OrderStatus system codes. A code missing from the
            // dictionary falls back to the step number as text.
            var names = CommonMethod.GetSysCodeDictonary("OrderStatus", unity);
            foreach (var step in steps)
            {
                var status = new wave_status
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    SEQ_NO = step,
                    STATUS = step,
                    STATUS_NAME = names.TryGetValue(step.ToString(), out var name) ? name?.ToString() : step.ToString(),
                    WAVE_ID = order.WAVE_ID,
                    WH_ID = order.WH_ID
                };
                // Only the Created step is stamped as done, with the current user and the same
                // begin and end moment. The other steps are left for later stages to fill.
                if (step == OrderOptionStep.Created)
                {
                    status.EXECUTE_BY = LoginUser?.UserID;
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
                CommonMethod.AutoFillModelData(status, unity);
                unitOfWork.Insert<wave_status>(status);
            }
        }

        /// <summary>
        /// The wave-created message of the new wave and its orders, registered on the work context so it is sent with the commit.
        /// </summary>
        private void RegisterMessage(List<string> shippingOrderIds)
        {
            // The id is the wave id plus a fresh GUID, so two messages for the same wave never
            // share an id. Info carries the wave id and the order ids as given.
            unity.RegisterMessage(new MessageInfo
            {
                ID = order.WAVE_ID + Guid.NewGuid().ToString("N"),
                LoginCustomer = LoginUser,
                UserSession = UserContext.GetUserSessionID(),
                WH_ID = order.WH_ID,
                Message = new Quantum.FrameWorkCore.WebUI.Message.MessageOperationInfo() { Info = new { order.WAVE_ID, ShippingOrderIds = shippingOrderIds } }
            });
        }

        /// <summary>
        /// 生成波次明细（生成出库单明细）
        /// </summary>
        /// <param name="shippingOrderIds">出库单号</param>
        private void CreateDetails(List<string> shippingOrderIds)
        {
            int lineNo = 1;
            foreach (string shippingOrderId in shippingOrderIds)
            {
                wave_detail model = new wave_detail();
                model.WH_ID = CommonMethod.GetWhGid(unity);
                model.WAVE_ID = order.WAVE_ID;
                model.SHIPPING_ORDER_ID = shippingOrderId;
                model.LINE_ID = lineNo++;

                CommonMethod.AutoFillModelData(model, unity);
                unitOfWork.Insert<wave_detail>(model);
            }
        }   

        /// <summary>
        /// 更新波次单的订单汇总信息
        /// </summary>
        /// <param name="waveModel">波次单模型</param>
        /// <param name="shippingOrderIds">出库单号</param>
        private void UpdateOrderInfos(wave waveModel, List<string> shippingOrderIds)
        {
            // Counts list entries, duplicates included.
            waveModel.ORDER_COUNT = shippingOrderIds.Count;
            if (shippingOrderIds.Count > 0)
            {
                // Detail lines of all the orders are grouped by owner, SKU, LPN and case. This
                // uses a repository resolved from the context, not the repo field.
                var orders = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                    .GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.LPN_ID, n.CASE_ID });
                // ToList runs the grouped query. For example, two lines with the same owner, SKU,
                // LPN and case and quantities 3 and 5 become one row with ORDER_QTY 8. If none of
                // the ids has detail lines, dtos is empty and the First call below throws.
                var dtos = orders.Select(n => new
                {
                    n.Key.OWNER_ID,
                    n.Key.SKU_ID,
                    n.Key.LPN_ID,
                    n.Key.CASE_ID,
                    ORDER_QTY = n.Sum(m => m.ORDER_QTY),
                    ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY),
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                    SHIPPED_QTY = n.Sum(m => m.SHIPPED_QTY),
                    REVIEWED_QTY = n.Sum(m => m.REVIEWED_QTY),
                    STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY)
                }).ToList();

                //波次分配和波次释放都是单货主
                waveModel.OWNER_ID = dtos.First().OWNER_ID;

                // Quantity totals sum over all groups, so they equal the sum over all detail
                // lines.
                waveModel.TOTAL_ORDER_QTY = dtos.Sum(s => s.ORDER_QTY);
                // Distinct SKUs across groups. For example, groups (A, LPN1), (A, LPN2) and (B)
                // give 2.
                waveModel.SKU_COUNT = dtos.Select(n => n.SKU_ID).Distinct().Count();// 波次释放时貌似没计算该信息，需要重新计算
                // Empty case ids and the "N/A" placeholder are not counted. LPNs on the next line
                // follow the same rule.
                waveModel.TOTAL_CASE_COUNT = dtos.Where(n => !string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A").Select(n => n.CASE_ID).Distinct().Count();
                waveModel.TOTAL_LPN_COUNT = dtos.Where(n => !string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().Count();
                waveModel.TOTAL_ALLOCATED_QTY = dtos.Sum(s => s.ALLOCATED_QTY);
                waveModel.TOTAL_PICKED_QTY = dtos.Sum(s => s.PICKED_QTY);
                waveModel.TOTAL_REVIEWED_QTY = dtos.Sum(s => s.REVIEWED_QTY);
                waveModel.TOTAL_SHIPPED_QTY = dtos.Sum(s => s.SHIPPED_QTY);
                waveModel.TOTAL_STOCKUP_QTY = dtos.Sum(s => s.STOCKUP_QTY);
                return;
            }
            // With no orders, every total is reset to zero and the owner to null.
            waveModel.OWNER_ID = null;
            waveModel.ORDER_COUNT = 0;
            waveModel.TOTAL_ORDER_QTY = 0;
            waveModel.SKU_COUNT = 0;
            waveModel.TOTAL_CASE_COUNT = 0;
            waveModel.TOTAL_LPN_COUNT = 0;
            waveModel.TOTAL_ALLOCATED_QTY = 0;
            waveModel.TOTAL_PICKED_QTY = 0;
            waveModel.TOTAL_REVIEWED_QTY = 0;
            waveModel.TOTAL_SHIPPED_QTY = 0;
            waveModel.TOTAL_STOCKUP_QTY = 0;
        }

        /// <summary>
        /// 删除波次单明细
        /// </summary>
        /// <param name="waveId">波次号</param>
        /// <param name="shippingOrderId">出库单号</param>
        public void DeleteDetail(string waveId, string shippingOrderId, bool isDeleteWave = true)
        {
            // Init loads the wave, and then the two checks throw a BusinessException if the wave
            // or this order's detail is missing.
            Init(waveId);
            CheckExist();
            CheckDetailExist(shippingOrderId);

            // Taken from the details Init loaded, not read again.
            wave_detail model = GetDetail(shippingOrderId);

            repo.Delete<wave_detail>(model);

            // Decides whether the wave outlives this removal.
            UpdateOrder(shippingOrderId, isDeleteWave);
        }

        /// <summary>
        /// 更新（或删除、关闭波次）当最后一条删除时是否也进行删除wave或是直接关闭波次
        /// </summary>
        private void UpdateOrder(string shippingOrderId, bool isDeleteWave = true)
        {
            // Rows of the removed order are left out of the count, so the deleted detail never
            // counts even if the delete is not yet visible to this query.
            if (HasDetail(WaveId, shippingOrderId))
                return;

            // When false, the last removal closes the wave instead of deleting its header.
            if (isDeleteWave == false)
            {
                // 关闭波次单
                Close();
                return;
            }
            //删除波次单主档
            repo.Delete<wave>(waveRelatedData.GetOrder());
        }

        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        /// <returns></returns>
        private wave_detail GetDetail(string shippingOrderId)
        {
            // First detail of that order, or null.
            return waveRelatedData.GetDetails().FirstOrDefault(f => f.SHIPPING_ORDER_ID == shippingOrderId);
        }

        /// <summary>
        /// 检查出库单状态，打开状态才可以被删除
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        private void CheckOrderStatus(string shippingOrderId)
        {
            // Selects the order in the shared cache before reading it. A missing order has a null
            // status and also fails the check.
            orderRelatedData.Register(shippingOrderId);
            if (orderRelatedData.GetOrder()?.ORDER_STATUS_SC != OrderStatus.New)
                throw new BusinessException(C.R("出库单:[{0}]非开放状态不能删除").FormatWith(shippingOrderId));
        }

        /// <summary>
        /// 关闭波次单
        /// </summary>
        private void Close()
        {
            // Throws if the wave is gone. Otherwise the status becomes Closed through the unit of
            // work, and IsReloadStatus turns false.
            CheckExist();
            wave model = waveRelatedData.GetOrder();
            model.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
            unitOfWork.Update(model);
            isReloadStatus = false;
        }

        /// <summary>
        /// 检查波次单是否还包括指定出库单的明细
        /// </summary>
        /// <param name="waveId">波次号</param>
        /// <param name="shippingOrderId">出库单号</param>
        /// <returns></returns>
        private bool HasDetail(string waveId, string shippingOrderId)
        {
            // True if the wave has any detail of another order.
            return repo.GetQueryableByQuery<wave_detail>(w => w.WAVE_ID == waveId && w.SHIPPING_ORDER_ID != shippingOrderId).Any();
        }

        /// <summary>
        /// 检查波次单明细是否存在
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        private void CheckDetailExist(string shippingOrderId)
        {
            // Searches the details Init loaded for this order.
            if (waveRelatedData.GetDetails().FirstOrDefault(f => f.SHIPPING_ORDER_ID == shippingOrderId) == null)
                throw new BusinessException(C.R("波次单[{0}],出库单号:[{1}],波次单明细不存在或已删除").FormatWith(waveRelatedData.WaveId, shippingOrderId) + "!");
        }

        /// <summary>
        /// 检查波次单是否存在
        /// </summary>
        public void CheckExist()
        {
            // Fails when Init found no wave for the registered id.
            if (waveRelatedData.GetOrder() == null)
                throw new BusinessException(C.R("波次单[{0}]不存在或已删除").FormatWith(waveRelatedData.WaveId) + "!");
        }

        /// <summary>
        /// The id last passed to Init.
        /// </summary>
        protected string WaveId => waveRelatedData.WaveId;

        public void Init(string waveId)
        {
            // Later GetOrder and GetDetails calls on the related data return this wave.
            waveRelatedData.Register(waveId);
        }

        public void UpdateWaveLabel(List<string> orderIds, SetValueOption saveType, string labelIds)
        {
            // Each wave's LABEL is merged with labelIds by saveType through SetString. Unlike
            // Create, this method commits the unit of work itself.
            repo.GetByIDs<wave>(x => x.WAVE_ID, orderIds).ForEach(c => c.LABEL = CommonMethod.SetString(saveType, c.LABEL, labelIds));
            unitOfWork.Commit();
        }

        public List<string> SearcWaveIds(QueryModel search)
        {
            // Applies the dynamic query model to waves, then projects the matches to wave ids.
            return repo.GetQueryableByQuery<wave>().Where(search).Distinct().Select(n => n.WAVE_ID).ToList();
        }

        public List<wave> SearchWaves(SearchParameters search, string sqlWhere)
        {
            // One page of waves, filtered by the search parameters and the extra SQL condition.
            return repo.GetByPage<wave>(search, sqlWhere).ToList();
        }

        public List<string> SearchStockupDetailWaveIds(QueryModel search)
        {
            // Stockup detail rows matching the query model, projected to their wave ids.
            return repo.GetQueryableByQuery<shipping_stockup_detail>().Where(search).Distinct().Select(n => n.WAVE_ID).ToList();
        }

        public List<string> SearchVStockupDetailWaveIds(QueryModel search)
        {
            // Same as above, over the stockup detail view.
            return repo.GetQueryableByQuery<v_shipping_stockup_detail>().Where(search).Distinct().Select(n => n.WAVE_ID).ToList();
        }
    }
}
