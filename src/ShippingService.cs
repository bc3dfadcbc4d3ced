/*
 * Serves outbound shipping orders: query methods pass search parameters to the base-data helper or
 * the CRUD repository and map rows to DTOs, while update methods change orders, packing details,
 * EDI flags and line statuses and then commit through the unit of work. State for one order is
 * kept in fields: the order header, plus detail, lot, UDF and process lists that are loaded from
 * the order's id on first read and cached after that. Cancelling runs the registered step
 * processors in descending step order and cancels each detail through them. It then runs the
 * processors that need no per-detail work, and finally marks the detail lines, the header and the
 * closing process row as closed or complete with raw SQL. SetIsCommit decides whether CloseDetail
 * commits itself or leaves the commit to an outer unit-of-work wrap. Setting IsSetCustomStep makes
 * cancellation first add a custom processor for each step of the order that has none.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Quantum.Framework;
using System.Text;
using System.Linq.Expressions;
using SCM.Contract.Cloud.Log.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration.ConvertValue;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.CustomizedProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Tran;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.ConvertKey;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Data.Common;
using Autofac.Features.Indexed;
using Quantum.Applications;
using Quantum.Applications.Extension;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Stockup;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        /// <summary>
        /// These repository and service fields are resolved once from the work context in the
        /// constructor and shared by every method below.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        private IWmsWorkContext _unity;
        // 出库单头
        private shipping_order _order = null;
        // 出库步骤信息
        private List<ShippingStepProcessorInfo> _processInfo;
        // 出库单头所有流程步骤  如果不存档则取不到 需要强制刷新
        private List<shipping_process_list> _allProcess;
        // 出库单明细
        private List<shipping_order_detail> _detail = null;
        // 出库批属档
        private List<shipping_detail_lot> _detailLots = null;
        // 出库自定义档
        private List<shipping_detail_udf> _detailUdfs = null;
        // 出库处理器
        private ShippingProcessor _shippingProcessor = null;
        // bom主档
        private List<bom> _boms = null;
        // bom明细档
        private List<bom_detail> _bomDetails = null;
        // 缓存货主的相关信息
        private CacheOwnerInfo _cacheOwnerInfo = null;
    
        // sku包装
        private ISkuPackService _skuPackService = null;

        private OutboundInfoService _outboundInfoService;

        private ShippingContainerService _shippingcontainerservice;

        /// <summary>
        /// Unlike the other collaborators, this is not resolved in the constructor; it is only set
        /// through SetAdditionalProcess.
        /// </summary>
        private IDisassemblyBomAdditionalProcess<shipping_order_detail> _disassemblyBomAdditionalProcess;

        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return _unitofWork;
            }

        }

        /// <summary>
        /// Resolved in the constructor. CloseDetail passes it to the operation log when committing
        /// is switched off, so that logging joins the outer unit of work.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }

        // 手动调用Commit
        private bool _isCommit = true;
        /// <summary>
        /// When false, CloseDetail does not call _unitofWork.Commit. It also routes each
        /// operation-log call through unitOfWorkWrap instead of committing on its own.
        /// </summary>
        public void SetIsCommit(bool isCommit)
        {
            _isCommit = isCommit;
        }
        /// <summary>
        /// Read only by CancelToOpenMian. When true, custom step processors are added before the
        /// order flow is checked.
        /// </summary>
        public bool IsSetCustomStep { get; set; } = false; 
        /// <summary>
        /// The work context and what the class reads from it (the class had no constructor, so its fields stayed
        /// null). The step processors start empty; SetCustomStepProcessor adds the order's steps.
        /// </summary>
        public ShippingService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Each dependency comes from the same work context, so all of them share the context's
            // unit of work.
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _skuPackService = unity.Resolve<ISkuPackService>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _shippingcontainerservice = unity.Resolve<ShippingContainerService>();
            // Starts empty. SetCustomStepProcessor also re-creates the list if it has become null.
            _processInfo = new List<ShippingStepProcessorInfo>();
        }
        /// <summary>
        /// 设置自定义Bom插件
        /// </summary>
        public void SetAdditionalProcess(IDisassemblyBomAdditionalProcess<shipping_order_detail> process)
        {
            _disassemblyBomAdditionalProcess = process;
        }

        /// <summary>
        /// 属性 出库明细
        /// </summary>
        protected List<shipping_order_detail> Details
        {
            get
            {
                // _order must be set before the first read, or this dereferences null. Once
                // loaded, the list stays cached even if _order is later replaced.
                if (_detail == null)
                {
                    _detail = GetDetails(_order.SHIPPING_ORDER_ID);
                }
                return _detail;
            }
        }
        /// <summary>
        /// 属性 出库明细批属档
        /// </summary>
        protected List<shipping_detail_lot> DetailLots
        {
            get
            {
                if (_detailLots == null)
                {
                    // Same lazy pattern as Details: the list is keyed on the current _order id and
                    // never refreshed once filled.
                    _detailLots = GetDetailLots(_order.SHIPPING_ORDER_ID);
                }
                return _detailLots;
            }
        }
        /// <summary>
        /// 属性 出库自定义档
        /// </summary>
        protected List<shipping_detail_udf> DetailUdfs
        {
            get
            {
                if (_detailUdfs == null)
                {
                    _detailUdfs = GetDetailUdfs(_order.SHIPPING_ORDER_ID);
                }
                return _detailUdfs;
            }
        }
        /// <summary>
        /// 属性 出库流程信息
        /// </summary>
        protected List<shipping_process_list> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    // The first read fixes the list for the rest of this instance's life, and
                    // SetCustomStepProcessor builds its steps from it.
                    _allProcess = GetShippingProcessList(_order.SHIPPING_ORDER_ID);
                }
                return _allProcess;
            }
        }
    

        #region 查询
        /// <summary>
        /// 出库交易对象(收货人、发货人、物流公司、承运公司、工厂、技术供应商)
        /// </summary>
        public List<ShippingTradePartnerQueryDto> GetShippingTradePartnerQueryByParam(SearchParameters seachParameters)
        {
            // Maps shipping_trade_partner rows to query DTOs through the generic query-mode
            // helper.
            return _baseDataEx.GetQueryModeList<shipping_trade_partner, ShippingTradePartnerQueryDto>(seachParameters);
        }

        /// <summary>
        /// 查询出库单头
        /// </summary>
        public List<ShippingOrderQueryDTO> Search(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<v_shipping_list, ShippingOrderQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 查询出库单头(EF数据模型)
        /// </summary>

        public List<v_shipping_list> SearchVList(SearchParameters searchParameters)
        {
            // Returns the view's entity rows rather than DTOs, materialised with ToList.
            return _crud.Search<v_shipping_list>(searchParameters).ToList();
        }
        /// <summary>
        /// 查询出库单头VList
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        public List<v_shipping_list> SearchVList(Expression<Func<v_shipping_list, bool>> where)
        {
            return _crud.GetByQuery(where);
        }
        /// <summary>
        /// 根据指定出库单号获取出库单信息
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public ShippingOrderEditDTO GetShippingOrderByIds(string orderId)
        {
            // Reads the single view row for this id and maps it to the edit DTO.
            return _crud.Get<v_shipping_list>(q => q.SHIPPING_ORDER_ID == orderId).Map<v_shipping_list, ShippingOrderEditDTO>();
        }

        /// <summary>
        /// 查询出库单头
        /// </summary>
        public List<shipping_order> GetAll(List<string> shippingOrderIds)
        {
            // A null or empty id list returns an empty list without touching the database.
            if (shippingOrderIds == null || shippingOrderIds.Count == 0)
            {
                return new List<shipping_order>();
            }
            // Builds one In condition on SHIPPING_ORDER_ID covering every id and passes the id
            // count along with it.
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(shippingOrderIds.Count, new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = shippingOrderIds });
            return this._baseDataEx.Search<shipping_order>(searchParameters);
        }

        /// <summary>
        /// 查询出库单明细
        /// </summary>
        public List<ShippingOrderDetailQueryDTO> SearchDetail(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<v_shipping_detail_list, ShippingOrderDetailQueryDTO>(searchParameters);

        }
        /// <summary>
        /// 查询出库单步骤信息
        /// </summary>
        public List<ShippingProcessQueryDTO> SearchOrderProcess(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<shipping_process, ShippingProcessQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 查询出库单拣配明细档
        /// </summary>

        public List<shipping_pick_detail> SearchPickDetails(SearchParameters searchParameters)
        {
            return _baseDataEx.Search<shipping_pick_detail>(searchParameters);
        }

        /// <summary>
        /// 查询波次明细
        /// </summary>
        public List<WaveDetailQueryDTO> SearchWaveDetails(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<v_wave_detail_list, WaveDetailQueryDTO>(searchParameters);
        }
        #endregion

        #region 更新
        /// <summary>
        /// 更新运输单号
        /// </summary>
        public void UpdateWaybillNo(string waybillNo)
        {
            // The order must already be loaded into _order. The change is only marked on the
            // entity, and nothing here commits, so the caller must commit.
            CheckOrderExist();
            _order.WAYBILL_NO = waybillNo;
            _order.AutoFillModelData(_unity, true, true);
        }
        /// <summary>
        /// 更新自定义
        /// </summary>
        public void UpdateShippingUdf(ShippingOrderUdfEditDTO udfDto)
        {
            CheckOrderExist();
            // If the order has no UDF row, nothing is changed, but the commit below still runs.
            var shippingUdf = _crud.Get<shipping_udf>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID);
            if (shippingUdf != null)
            {
                shippingUdf.Extend<shipping_udf, ShippingOrderUdfEditDTO>(udfDto);
                shippingUdf.AutoFillModelData(_unity, true, true);
            }
            // Saves every change the unit of work is tracking, not only the UDF row.
            _unitofWork.Commit();
        }

        public void UpdateShippingEdiFlg(List<string> Id)
        {
            // An explicit database transaction wraps the flag updates, so all listed orders are
            // marked together or not at all.
            IDbContextTransaction longCreateTran = null;
            longCreateTran = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                // Every order whose id is in the list gets IS_EDI_SYNC set to "Y". An empty list
                // matches no rows, but the commits still run.
                _crud.GetByQuery<shipping_order>(s => Id.Contains(s.SHIPPING_ORDER_ID)).ForEach(data => {
                    data.IS_EDI_SYNC = "Y";
                    _crud.Update(data);
                    });


                // Commit(true) saves the tracked changes inside the open transaction, and the
                // transaction itself is committed afterwards.
                _unitofWork.Commit(true);
                longCreateTran.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failing rollback is only logged at debug level, so the original exception
                    // is the one that reaches the caller.
                    longCreateTran.Rollback();
                }
                catch (Exception rollEx)
                {
                    LogEx.LogDebug(rollEx.Message);
                }
                throw ex;
            }
            finally
            {
                // Runs on both success and failure, so the transaction is always released.
                longCreateTran.Dispose();
            }
        }
        /// <summary>
        /// 更新指定装箱子档的客户运单号及备注信息
        /// </summary>
        public string UpdateShippingPackingDetailUDFByDHL(ShippingPackingDetailQueryDTO shippingPackingDetailQueryDTO)
        {
            // Never reassigned, so the method returns an empty string whenever it succeeds.
            string Result = string.Empty;

            try
            {
                // The packing detail is looked up by its composite key of packing id and carton
                // number.
                var sPackingDetail = _crud.GetByID<shipping_packing_detail>(shippingPackingDetailQueryDTO.SHIPPING_PACKING_ID ,shippingPackingDetailQueryDTO.CARTON_NO);

                sPackingDetail.SPD_UDF10 = shippingPackingDetailQueryDTO.SPD_UDF10;

                sPackingDetail.SPD_REMARK = shippingPackingDetailQueryDTO.SPD_REMARK;

                _crud.Update(sPackingDetail);

                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {

                // Any failure is rethrown as a plain Exception that carries only the original
                // message.
                throw new Exception(ex.Message);
            }

            return Result;
        }

        /// <summary>
        /// 出库行关闭
        /// </summary>
        public List<SyncResult> CloseDetail(string shippingorderid, string lineids)
        {
            var shippingOrderIds = shippingorderid;
            List<SyncResult> syncResults = new List<SyncResult>();
            // The line ids arrive comma-separated, and empty entries are dropped, so "3,,5" gives
            // [3, 5]. A non-numeric entry makes decimal.Parse throw before anything is changed.
            List<decimal> lineidlist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => decimal.Parse(t)).ToList();
            // All detail lines and stockup rows of the order are loaded. The line filter is
            // applied later, in memory.
            var detail = _crud.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderIds);
            var stockupdetail = _crud.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderIds);
            OutboundCommonMethod OutboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            if (detail != null)
            {
                // Set when any selected line is still New. Later it decides whether the header
                // status is recomputed from the details.
                bool hasAllocation = false;
                foreach (var item in detail.Where(q => lineidlist.Contains(q.LINE_ID)).ToList())
                {
                    if (item.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        hasAllocation = true;
                    }
                    // Allocated or picked lines, fully or partly, are not closed; each one adds a
                    // failed result naming its line id and moves on to the next line.
                    if (item.ORDER_STATUS_SC == OrderStatus.Allocated || item.ORDER_STATUS_SC == OrderStatus.PartAllocated)
                    {
                        syncResults.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("Outbound_000400"), item.LINE_ID)
                        });
                        continue;
                    }
                    else if (item.ORDER_STATUS_SC == OrderStatus.Picked || item.ORDER_STATUS_SC == OrderStatus.PartPicked)
                    {
                        syncResults.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("Outbound_000401"), item.LINE_ID)
                        });
                        continue;
                    }
                    else if ((item.ALLOCATED_QTY??0) > 0 || (item.PICKED_QTY ??0) > 0)
                    {
                        syncResults.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = C.R("LINE_ID") + C.R($":{item.LINE_ID}") + C.R("Outbound_001113")
                        });
                        continue;
                    }
                    item.ORDER_STATUS_SC = CommonStatus.Closed;
                    item.AutoFillModelData(_unity, true, true);
                    // Every stockup row of the whole order that is not yet closed gets closed, not
                    // only the rows for this line.
                    stockupdetail.Where(q => q.A_STATUS_SC != CommonStatus.Closed).ToList().ForEach(q => q.A_STATUS_SC = CommonStatus.Closed);
                    // One operation-log entry is written for each line that gets closed. When
                    // commits are off, it is written through unitOfWorkWrap.
                    if (_isCommit)
                    {
                        OutboundCommonMethod.ShippingOrderOperationNew(shippingorderid, string.Empty, "OutboundInfoService_000032", string.Empty, "BaseInfoService_000065", _unity);
                    }
                    else
                    {
                        OutboundCommonMethod.ShippingOrderOperationNew(shippingorderid, string.Empty, "OutboundInfoService_000032", string.Empty, "BaseInfoService_000065", _unity, null, unitOfWorkWrap:unitOfWorkWrap);
                    }
                }
                // Finds the order's process row for the Closed step, if there is one.
                var shippingProcess = _crud.GetByQuery<shipping_process_list>(q => q.ORDER_ID == shippingOrderIds && q.EXECUTE_OPSTEP_SC == CommonStatus.Closed).FirstOrDefault();
                // Built from the same tracked entities that were just changed, so lines closed
                // above already count as Closed.
                var existsStatus = detail.Select(q => q.ORDER_STATUS_SC).Distinct().ToList();
                if (shippingProcess != null)
                {
                    // True when some line still has a status other than Closed and that status
                    // value is above zero; the default of 0 stands for "none found". The closing
                    // step is then marked as in progress with a start date.
                    if (existsStatus.FirstOrDefault(q => q != CommonStatus.Closed) > 0)
                    {
                        shippingProcess.PROCESS_STATUS = 20;
                        shippingProcess.EXECUTE_B_DATE = DateTime.Now;
                        if (hasAllocation)
                        {
                            var order = _crud.GetByID<shipping_order>(shippingOrderIds);
                            // Recomputes the header status from the now-updated detail list, but
                            // only when a New line was among those selected.
                            order.ORDER_STATUS_SC = OutboundCommonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, _unity, detail);
                        }
                    }
                }
                // When every line of the order is Closed, the header is closed and the closing
                // step is marked complete with an end date.
                if(existsStatus.Count==1 && existsStatus.FirstOrDefault() == CommonStatus.Closed)
                {
                    shipping_order shippingOrder = _crud.GetByID<shipping_order>(shippingOrderIds);
                    if (shippingOrder != null)
                    {
                        shippingOrder.ORDER_STATUS_SC = CommonStatus.Closed;
                        shippingOrder.AutoFillModelData(_unity, true, true);
                        if (shippingProcess != null)
                        {
                            shippingProcess.PROCESS_STATUS = 30;
                            shippingProcess.EXECUTE_E_DATE = DateTime.Now;
                        }
                    }
                }
                // The process row is only touched when it exists.
                shippingProcess?.AutoFillModelData(_unity, true, true);
                if (_isCommit)
                {
                    _unitofWork.Commit();
                }

                // A single "Y" result is appended only when no line failed. If detail was null,
                // the result list comes back empty.
                if (syncResults.FirstOrDefault(q => q.IS_OK == "N") == null)
                {
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
            }
            return syncResults;
        }


        #endregion
        #region 取消出库
        private void CancelToOpenMian()
        {
            // Custom processors must be registered before the flow check and the loops below read
            // _processInfo.
            if(IsSetCustomStep)
            {
                SetCustomStepProcessor(_order.SHIPPING_ORDER_ID);
            }
            CheckOrderFlow();
            // 依次执行取消方法
            foreach (var processInfo in _processInfo.Where(n => n.IsNeedProcess).OrderByDescending(n => n.Step))
            {
                // A step runs only when its Status list contains the order's current status.
                if (processInfo.Status.Contains(_order.ORDER_STATUS_SC))
                {
                    foreach (var shippingOrderDetail in Details)
                    {
                        // For each detail line, the processor is loaded with that line and the
                        // order, and then CancelAll runs once for that line.
                        processInfo.Processor.SetProcessData(shippingOrderDetail, true, true, _order,true);
                        // Because this option is set, the processor works on the detail passed in
                        // above rather than reloading it.
                        processInfo.Processor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
                        processInfo.Processor.CancelAll();
                    }
                }
            }
            // 执行不需要处理的步骤
            foreach (var processInfo in _processInfo.Where(n => !n.IsNeedProcess && n.OrderProcessor != null))
            {
                // Processors that need no per-detail work run once, taking the order id.
                processInfo.OrderProcessor.Exceute(_order.SHIPPING_ORDER_ID);
            }
        }

        /// <summary>
        /// 取消出库为关闭出库单
        /// </summary>
        public void CancelToClosed(string shippingOrderId)
        {
            // Init receives the id before the existence check reads _order.
            Init(shippingOrderId);
            CheckOrderExist();
            try
            {
                // 2.取消明细
                if (_order.ORDER_STATUS_SC != OrderStatus.New)
                {
                    CancelToOpenMian();
                }
                // One builder collects all three update statements, and they run together in a
                // single raw SQL call.
                StringBuilder sql = new StringBuilder();
                string condition = $"SHIPPING_ORDER_ID";
                // 3.取消详情状态为已关闭
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_ORDER_DETAIL", new Dictionary<string, object>() { { "ORDER_STATUS_SC", CommonStatus.Closed } }, new Dictionary<string, object>() { { condition, _order.SHIPPING_ORDER_ID } }, sql);
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_ORDER", new Dictionary<string, object>() { { "ORDER_STATUS_SC", CommonStatus.Closed } }, new Dictionary<string, object>() { { condition, _order.SHIPPING_ORDER_ID } }, sql);
                // The order's Closed process row is marked Complete, with its start and end dates
                // both set to now.
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_PROCESS_LIST", new Dictionary<string,object> () { { "PROCESS_STATUS",ProcessStatus.Complete},{ "EXECUTE_B_DATE ",DateTime.Now},{ "EXECUTE_E_DATE",DateTime.Now} }, new Dictionary<string, object>() { { "ORDER_ID",_order.SHIPPING_ORDER_ID}, { "EXECUTE_OPSTEP_SC", CommonStatus.Closed } }, sql);
                if(sql.Length>0)
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(sql.ToString());
                }
                // 4.保存主档数据
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                // The exception is rethrown to the caller after nothing else is done.
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Each processing step of the order (other than New, Closed and Cancelled) that has no processor yet
        /// gets a custom step processor (CustomProcessor), which resets that step when the order is reversed
        /// from its current status - as ReceiptReverseGoBack does for receipts.
        /// </summary>
        private void SetCustomStepProcessor(string shippingOrderId)
        {
            // Guards against the list having been set to null after construction.
            _processInfo ??= new List<ShippingStepProcessorInfo>();
            // New, Closed and Cancelled are never given a custom processor.
            var skipSteps = new int[] { OrderStatus.New, OrderOptionStep.Closed, OrderOptionStep.Cancelled };
            // Steps come from AllProcess, which is loaded for _order, so shippingOrderId should be
            // that same order's id.
            foreach (var p in AllProcess.Where(n => n.ORDER_ID == shippingOrderId && !skipSteps.Contains(n.EXECUTE_OPSTEP_SC)))
            {
                // A step that already has a processor keeps it, so calling this twice adds no
                // duplicates.
                if (_processInfo.Any(n => n.Step == p.EXECUTE_OPSTEP_SC))
                {
                    continue;
                }
                // Each step gets its own processor instance from the container, told which step it
                // stands for and how that step is described.
                var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.CustomProcessor>();
                processor.CustomStep = p.EXECUTE_OPSTEP_SC;
                processor.CustomStepDescription = p.EXECUTE_OPSTEP_DESCR;
                // The Status list holds only the order's status at the time of this call, so the
                // status check in cancellation matches these entries as long as the order keeps
                // that status.
                _processInfo.Add(new ShippingStepProcessorInfo
                {
                    Step = p.EXECUTE_OPSTEP_SC,
                    Status = new List<int> { _order.ORDER_STATUS_SC },
                    IsNeedProcess = true,
                    Processor = processor
                });
            }
        }
    }
}
