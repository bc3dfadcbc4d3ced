/*
 * Turns received goods on a receipt line straight into shipping allocations, and optionally picks,
 * inside one database transaction. Confirm checks the distribute lines, records the receipt
 * through ReceivingProcessor, and then allocates each shipping order line through
 * AllocationProcessor using the location and lot of its receiving row. It picks through
 * PickProcessor when a shipping container id was set, updates the line's distribute status, saves,
 * and then attaches the picks to that container. ConfirmDirectOnly receives quantities per receipt
 * and SKU, works out whether every group is fully received, and hands the finished lines to
 * DistributeService. InitReceivingInfo and SetSysSetting must run before Confirm, because Confirm
 * reads _detail and passes _sysSetting to the processors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.DistributeOnlyStrategy;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    /// <summary>
    /// 入库分配
    /// </summary>
    public partial class DistributeProcess : IDistributeProcess, IHasSysSetting
    {
        /// <summary>
        /// The receipt line being distributed. InitReceivingInfo sets it, Confirm reads it
        /// throughout, and IsDistributeComplete reads its distribute status.
        /// </summary>
        private receipt_detail _detail;
        private IWmsWorkContext _unity;
        private LotAttributeInfo _recevingLotInfo;
        /// <summary>
        /// Confirm searches this list for the related data that has registered a line's shipping
        /// order; while it is null, the default instance below is used instead.
        /// </summary>
        private List<ShippingOrderRelatedData> _relatedDatas;
        private ShippingOrderRelatedData _defalutRelatedDate;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Set through SetSysSetting; Confirm hands it to all three processors before they run.
        /// </summary>
        private CacheSysSetting _sysSetting;
        private CacheOwnerInfo _cacheOwnerInfo;
        private ShippingContainerService _containerService;
        private NextNumGenProvide _nextNumGenProvide;

        /// <summary>
        /// Starts at the int default and is raised to Picked only by the ShippingContainerId
        /// setter; Confirm picks after allocating only when this is at least Picked.
        /// </summary>
        private Int32 _toShippingStep;

        /// <summary>
        /// Takes the work context, unit of work, repository, owner cache, shipping container service and the orders' related
        /// data (the default one, when no list is set) that its methods read (nothing set them), as MultiDistributeProcess.
        /// </summary>
        public DistributeProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            // All dependencies are resolved once from the work context; Confirm opens its
            // transaction on this unit of work's DataContext.
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _containerService = unity.Resolve<ShippingContainerService>();
            _defalutRelatedDate = unity.Resolve<ShippingOrderRelatedData>();
        }

        /// <summary>
        /// 出货包裹号
        /// 有些地方拆分入库明细，一次性执行里面的操作，因此，下面这两个属性要放到外面
        /// </summary>
        private string _shippingContainerId;
        /// <summary>
        /// Setting a non-empty id makes Confirm pick as well as allocate and attach the picks to
        /// this container; setting it back to empty keeps the raised step.
        /// </summary>
        public string ShippingContainerId 
        { 
            get { return _shippingContainerId; }
            set 
            {
                _shippingContainerId = value;
                if (!string.IsNullOrEmpty(_shippingContainerId))
                {
                    _toShippingStep = SCM.WMS7.DTO.Enum.OrderStatus.Picked;
                }
            }
        }

        /// <summary>
        /// 已经分配完毕
        /// </summary>
        public bool IsDistributeComplete { get { return _detail.DISTRIBUTE_STATUS_SC == ProcessStatus.Complete; } }
        /// <summary>
        /// 本次分配生成的拣货明细
        /// </summary>
        public List<shipping_pick_detail> PickDetails { get; private set; }
        /// <summary>
        /// 入库单
        /// </summary>
        public receipt_detail Detail { get { return _detail; } }

        public NextNumGenProvide NextNumGenProvide
        {
            get
            {
                return _nextNumGenProvide;
            }

            set
            {
                _nextNumGenProvide = value;
            }
        }

        /// <summary>
        /// Must run before Confirm, because CheckCanConfirm throws while _detail is null.
        /// </summary>
        public void InitReceivingInfo(receipt_detail detail, LotAttributeInfo lotInfo)
        {
            _detail = detail;
            _recevingLotInfo = lotInfo;
        }

        /// <summary>
        /// Loads the receipt line by receipt id and line id; if the repository yields null, Confirm
        /// later rejects it in CheckCanConfirm.
        /// </summary>
        public void InitReceivingInfo(string receiptId, decimal lineId, LotAttributeInfo lotInfo)
        {
            this.InitReceivingInfo(this._crud.GetByID<receipt_detail>(receiptId, lineId), lotInfo);
        }

        public void SetSysSetting(CacheSysSetting sysSetting)
        {
            _sysSetting = sysSetting;
        }

        public void Confirm(List<DistributeDetailQueryDTO> details)
        {
            //删除数量为0
            var detailReceives = DropUselessData(details);

            // The checks below all run before the transaction opens, so rejected input leaves the
            // database untouched.
            this.CheckCanConfirm();

            this.CheckCanDistribute(detailReceives);

            this.CheckShippingContainerCustomer(detailReceives);

            #region 进订单解析至下一步
            // Fresh processors are resolved for each Confirm; the loop below reuses the same
            // allocation and pick processors for every line.
            var processorReceive = _unity.Resolve<ReceivingProcessor>();
            var processorAllocat = _unity.Resolve<AllocationProcessor>();
            var processorPick = _unity.Resolve<PickProcessor>();

            // Receiving, allocation, picking, the status update and the container attach all
            // happen inside this transaction, and any exception rolls all of them back.
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            // One options object is shared by the allocation and pick steps for every line.
            var options = new ShippingOrderOptions() { IsNotReloadDetail = true };
            // Builds one receiving-history row per distribute line, in order and line order, with
            // the line's quantity and the receipt line's pack and size. Volume and weights are per
            // unit times EXPECTED_QTY: for VOLUME 0.5 and EXPECTED_QTY 10, every row gets 5,
            // whatever its own quantity.
            var datas = (from n in detailReceives.OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.LINE_ID)
                         select new ReceiptDetailHistoryEditDTO
                         {
                             RECEIVED_QTY = n.DISTRIBUTE_QTY,
                             PACK_ID = _detail.PACK_ID,
                             PACK_QTY = _detail.PACK_QTY,
                             UOM_ID = _detail.UOM_ID,
                             EA_UOM_ID = _detail.EA_UOM_ID,
                             LENGTH = _detail.LENGTH,
                             WIDTH = _detail.WIDTH,
                             HEIGHT = _detail.HEIGHT,
                             VOLUME = _detail.VOLUME * _detail.EXPECTED_QTY,
                             GROSS_WGT = _detail.GROSS_WGT* _detail.EXPECTED_QTY,
                             NET_WGT = _detail.NET_WGT* _detail.EXPECTED_QTY,


                             CASE_ID = _detail.CASE_ID,
                             LPN_ID = _detail.LPN_ID,
                         }).ToList();

            processorReceive.SetSysSetting(_sysSetting);
            processorAllocat.SetSysSetting(_sysSetting);
            processorPick.SetSysSetting(_sysSetting);            
            try
            {
                // Records the receipt of all rows in one run against _detail, tagged with the
                // operate name, before any allocation is made.
                processorReceive.Init(_detail);

                processorReceive.SetOptions(new ReceiptOptions() { Operate = "DistributeProcess_Confirm" });

                processorReceive.SetProcessData(datas);
                processorReceive.Exceute();

                // Reset on every Confirm; it collects the pick details that allocation produces
                // for all lines and is what the container step attaches.
                this.PickDetails = new List<shipping_pick_detail>();
                var i = 0;
                foreach (var n in detailReceives.OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.LINE_ID))
                {
                    // Each distribute line is paired with its receiving-history row by position.
                    // The rows in datas were built from detailReceives sorted by order and line,
                    // the same order this loop walks, so each line meets its own row.
                    var d = datas[i++]
                              ;
                    ShippingOrderRelatedData shorRelated = null;
                    if (_relatedDatas != null)
                    {
                        // Takes the first related data that has registered this order; if none
                        // has, shorRelated stays null.
                        shorRelated = _relatedDatas.FirstOrDefault(n2 => n2.IsRegisteredOrder(n.SHIPPING_ORDER_ID));
                    }
                    else
                    {
                        // The default related data registers each order before its details are
                        // read, so a single instance serves every order in this confirm.
                        _defalutRelatedDate.Register(n.SHIPPING_ORDER_ID);
                        shorRelated = _defalutRelatedDate;

                    }

                    // Points the allocation at the shipping order line that matches the distribute
                    // line's order id and line id.
                    processorAllocat.SetProcessData(shorRelated.GetDetails()
                                                               .FirstOrDefault(n2 => n2.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID
                                                                                  && n2.LINE_ID == n.LINE_ID), true, true);

                    var owner = _cacheOwnerInfo.GetOwner(_detail.OWNER_ID);
                    // The SKU lookups fall back to the receipt owner when SKU_OWNER_ID is empty;
                    // for example, with an empty SKU owner and owner A, both the SKU and its rule
                    // are looked up under A.
                    var skuOwnerID = !string.IsNullOrEmpty(_detail.SKU_OWNER_ID) ? _detail.SKU_OWNER_ID : _detail.OWNER_ID;
                    var sku = _cacheOwnerInfo.GetSku(skuOwnerID, _detail.SKU_ID);
                    var skuRule = _cacheOwnerInfo.GetSkuRule(skuOwnerID, _detail.SKU_ID);
                    processorAllocat.SetProcessRelatedData(null, null, null, null,
                                                           owner, sku, skuRule,
                                                           shorRelated.GetDetails(),
                                                           shorRelated.GetOrderProcess(),
                                                           shorRelated.GetAllProcess(),
                                                           null, null, null);
                    processorAllocat.SetOptions(options);
                    processorAllocat.IgnoreStatus();
                    // With no matching order line, the whole confirm stops; the throw rolls back
                    // the transaction, including the receiving already recorded.
                    if (processorAllocat.Detail == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }

                    //执行分配
                    var detailPicks = new List<ShippingPickDetailQueryDTO>() { 
                        new ShippingPickDetailQueryDTO()
                        {
                             // One manual pick per distribute line: the quantity comes from the
                             // distribute line, while LOC, LOT, KEY_LOT, LPN and case are read
                             // from that line's receiving row after Exceute (the row construction
                             // above leaves LOC and LOT unset). UDF1 holds the row GUID, and UDF3
                             // and UDF4 hold the receipt id and line.
                             WH_ID= processorAllocat.Detail.WH_ID,
                             SHIPPING_ORDER_ID= processorAllocat.Detail.SHIPPING_ORDER_ID,
                             ORDER_LINE_ID= processorAllocat.Detail.LINE_ID,
                              ORDER_STATUS_SC= SCM.WMS7.DTO.Enum.OrderStatus.New.ToString(),
                              OWNER_ID= processorAllocat.Detail.OWNER_ID,
                              SKU_ID= processorAllocat.Detail.SKU_ID,
                              SKU_NAME=processorAllocat.Detail.SKU_NAME,
                              ALLOCATED_QTY = n.DISTRIBUTE_QTY,
                              PACK_ID= processorAllocat.Detail.PACK_ID,
                              PACK_QTY = processorAllocat.Detail.PACK_QTY.GetValueOrDefault(),
                              UOM_ID= processorAllocat.Detail.UOM_ID,
                              EA_UOM_ID= processorAllocat.Detail.EA_UOM_ID,
                              LOC= d.LOC,
                              LOT = d.LOT,
                              KEY_LOT = d.KEY_LOT,
                              LPN_ID = d.LPN_ID,
                              CASE_ID = d.CASE_ID,
                              PICK_UDF1=d.GUID,
                              PICK_UDF2 = C.R("Processor_Distribute_000002"),
                              PICK_UDF3 = _detail.RECEIPT_ID,
                              PICK_UDF4 = _detail.LINE_ID.ToString()
                       }
                    };

                    processorAllocat.ManualExceute(detailPicks);
                    // Adds the picks this allocation produced, so that after the loop PickDetails
                    // holds the picks of every line.
                    PickDetails.AddRange(processorAllocat.PickDetails);





                    //分配后执行拣货
                    if (_toShippingStep >= SCM.WMS7.DTO.Enum.OrderStatus.Picked)
                    {
                        // Picks exactly the picks just allocated for this order line, with the
                        // same shared options.
                        processorPick.SetProcessData(processorAllocat.Detail, true,true);
                        processorPick.SetOptions(options);
                        processorPick.IgnoreStatus();
                        processorPick.ManualExceute(processorAllocat.PickDetails);
                    }
                }

                // Called with isCancel false, so the distribute status becomes Complete when the
                // receipt line is Received and Processing otherwise, unless it is locked.
                this.UpdateReceiptStatus(false);

                // Saves the unit of work before the container step, while the transaction is still
                // open.
                this._unitofWork.Commit(true);

                //生成出货包裹
                if (!string.IsNullOrEmpty(ShippingContainerId))
                {
                    // The customer is taken from the first line with a positive quantity.
                    // CheckShippingContainerCustomer checked those lines to be sure there is a
                    // single customer.
                    _containerService.SetData(ShippingContainerId, detailReceives.First().CUSTOMER_ID);
                    _containerService.Attached(PickDetails);
                }


                trans.Commit();
            }
            catch (Exception ex)
            {
                // Rolls back everything since BeginTransaction and rethrows to the caller.
                trans.Rollback();

                throw ex;
            }
            finally
            {
                // The transaction is disposed whether Confirm succeeded or threw.
                if (trans != null)
                {
                    trans.Dispose();
                }
            }

            #endregion


        }

        /// <summary>
        /// 直接入库上架
        /// </summary>
        /// <param name="receiveds"></param>
        /// <summary>
        /// The QC of the SKU on the receipts must be done before the goods are distributed: a QC line of those receipts and SKU still
        /// below Complete stops the distribution (as the case-level check of BaseInfoService.281 does).
        /// </summary>
        private void CheckQcHistoryCompleted(List<string> receiptIds, string skuId, DistributeReceivingOptions options)
        {
            // Collects the distinct receipt ids that still have a QC line for this SKU below
            // Complete.
            var openQcReceiptIds = _unity.Resolve<CrudRepositoryBase>().GetByQuery<qc_detail>(q => receiptIds.Contains(q.RECEIPT_ID) && q.SKU_ID == skuId
                && q.QC_STATUS_SC < SCM.WMS7.DTO.Enum.QcStatus.Complete).Select(q => q.RECEIPT_ID).Distinct().ToList();
            if (openQcReceiptIds.Count > 0)
            {
                // The message lists every blocking receipt id, comma-joined, together with the
                // SKU.
                throw new BusinessException(C.R("RECEIPT_ID") + ":" + string.Join(",", openQcReceiptIds) + "," + C.R("SKU_ID") + ":" + skuId + "," + C.R("QC_STATUS_SC"));
            }
        }

        public bool ConfirmDirectOnly(List<DistributeOnlyDetailDTO> receiveds,
            bool partReceived,
            DistributeReceivingOptions options, bool isAutoDistributeConfig, List<receipt_detail> details2)
        {
            var processorReceive = _unity.Resolve<ReceivingProcessor>();
            var processorAllocat = _unity.Resolve<AllocationProcessor>();
            var processorPick = _unity.Resolve<PickProcessor>();
            // Stays null until the first group is judged. After that it only drops from true to
            // false, so a single group that is not fully received makes the method return false;
            // partReceived sets it to true.
            bool? _isCompleted = null;
            var service = _unity.Resolve<DistributeService>();
            var details=new List<receipt_detail>();
            var options2 = new ShippingOrderOptions();
            // All receiving and distribution for every entry share this transaction, and the using
            // block disposes it.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {





                    foreach (var received in receiveds)
                    {
                        var isFinish = false;

                        //每次都要重新找是因为，前一次增减数量的原因
                        var detailReceives = details2.Where(n => n.RECEIPT_ID == received.ReceiptId
                                                               && n.SKU_ID == received.SkuId)
                                                    .ToList();

                        if (!partReceived)
                        {
                            if (received.ReceivedQty > 0)
                            {

                                //修改数量
                                var tmpReceivedQty = received.ReceivedQty;
                                // Spreads the quantity over the group's lines in order. For open
                                // quantities of 6 and 5 and a received quantity of 8, the first
                                // line takes 6 and the last line takes 2. The last line takes
                                // whatever remains, even above its open quantity.
                                foreach (var n in detailReceives)
                                {
                                    var isLast = n == detailReceives.Last();
                                    var d = n.EXPECTED_QTY.GetValueOrDefault() - n.RECEIVED_QTY.GetValueOrDefault();
                                    // Lines with nothing open are skipped unless they are last, so
                                    // the remainder always has a line to land on.
                                    if (d > 0 || isLast)
                                    {
                                        if (tmpReceivedQty < d || isLast)
                                        {
                                            d = tmpReceivedQty;

                                        }

                                        tmpReceivedQty -= d;

                                        var datas = new List<ReceiptDetailHistoryEditDTO>()
                                        {

                                            new ReceiptDetailHistoryEditDTO()
                                            {
                                                RECEIPT_ID= n.RECEIPT_ID,
                                                RECEIPT_LINE_ID= n.LINE_ID,

                                                OWNER_ID = n.OWNER_ID,
                                                SKU_ID= n.SKU_ID,
                                                SKU_NAME = n.SKU_NAME,
                                                RECEIVED_QTY = d,
                                                EXPECTED_QTY = n.EXPECTED_QTY.GetValueOrDefault(),
                                                PACK_ID = n.PACK_ID,
                                                PACK_QTY =  n.PACK_QTY,
                                                UOM_ID = n.UOM_ID,
                                                EA_UOM_ID = n.EA_UOM_ID,
                                                LPN_ID = received.LpnId,
                                                LENGTH = n.LENGTH,
                                                WIDTH = n.WIDTH,
                                                HEIGHT =n.HEIGHT,
                                                VOLUME = n.VOLUME * n.EXPECTED_QTY,
                                                GROSS_WGT = n.GROSS_WGT * n.EXPECTED_QTY,
                                                NET_WGT = n.NET_WGT * n.EXPECTED_QTY,
                                            }


                                        };

                                        // Each line is received separately with its own history
                                        // row, under the entry's LPN and its partial lot
                                        // attributes (OnlyPartLot).
                                        processorReceive.Init(n);
                                        processorReceive.SetOptions(new ReceiptOptions() { Operate = "DistributeProcess_Confirm" });
                                        var lot = AutoMapperTool.Map<LotAttributeDTO, LotAttributeEditDTO>(received.LotInfo);
                                        var lotInfo = new LotAttributeInfo();
                                        lotInfo.Lot = lot;
                                        lotInfo.OnlyPartLot = true;
                                        processorReceive.SetLotAttributeInfo(lotInfo);
                                        processorReceive.SetProcessData(datas);
                                        processorReceive.Exceute();

                                        // Stops once the quantity is used up, so later lines of
                                        // the group are not touched.
                                        if (tmpReceivedQty <= 0)
                                        {
                                            break;
                                        }
                                    }
                                }


                            }

                            // A group counts as fully received only if every line's status reads
                            // Received after the receiving above.
                            var isAllReceive = detailReceives.Count(n => n.RECEIPT_STATUS_SC == ReceiptStatus.Received) == detailReceives.Count;
                            if (_isCompleted == null)
                            {
                                _isCompleted = isAllReceive;
                            }
                            else if (_isCompleted.Value == true && isAllReceive == false)
                            {
                                _isCompleted = false;

                            }
                            isFinish = isAllReceive;

                        }
                        else
                        {
                            // With partReceived, nothing is received here; every group counts as
                            // finished and the overall result becomes true.
                            isFinish = true;

                            _isCompleted = true;
                        }




                        if (isFinish)
                        {


                            // A group is skipped entirely if any of its lines is already
                            // Processing or Complete, so it is not distributed twice.
                            if (detailReceives.Any(n => n.DISTRIBUTE_STATUS_SC == ProcessStatus.Processing || n.DISTRIBUTE_STATUS_SC == ProcessStatus.Complete))
                            {
                                continue;
                            }

                            details.AddRange(detailReceives.ToList());
                           
                        }







                    }

                    // Distribution runs only when some group was collected and either auto
                    // distribution is configured or partReceived is set.
                    if (details.Count > 0 && (isAutoDistributeConfig || partReceived))
                    {
                        // The QC check covers every entry's receipt, but only for the first
                        // entry's SKU.
                        this.CheckQcHistoryCompleted(receiveds.Select(n => n.ReceiptId).ToList(),
                                                     receiveds.First().SkuId,
                                                    options);
                        var distributeStrategy = _unity.Resolve<DistributeOnlyStrategyByLpnPoolForMetro>();
                        if (options.IsDistributeBySku)
                        {
                            // Only lines that are partly or fully received are distributed,
                            // grouped per receipt and SKU when distributing by SKU.
                            var vaildDistributeStatus = new int[] {
                            ReceiptStatus.PartReceived,
                            ReceiptStatus.Received};


                            foreach (var group in details.Where(n =>
                            {
                                return vaildDistributeStatus.Contains(n.RECEIPT_STATUS_SC);
                            }
                            ).GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID }))
                            {
                                service.Init(group.ToList(), false, false, false);
                                service.SetOptions(null, options2);
                                service.ConfirmOnly(null, partReceived, distributeStrategy);
                            }

                        }
                        else
                        {
                            //多个不同入库单的情况下，同一个入库必须一次性传递
                            foreach (var d in details)
                            {
                                if (d.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || d.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                                {
                                    // Outside SKU mode, each eligible line is distributed on its
                                    // own for its whole received quantity.
                                    service.Init(d, d.RECEIVED_QTY.GetValueOrDefault(), false, false, "");
                                    service.SetOptions(null, options2);
                                    service.ConfirmOnly(null, partReceived, distributeStrategy);
                                }


                            }
                        }


                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
            }

            // Returns false when there were no entries, since _isCompleted is then still null.
            return _isCompleted.GetValueOrDefault();
        }


        #region 私有




        /// <summary>
        /// 更新入库单状态
        /// </summary>
        /// <returns></returns>
        private void UpdateReceiptStatus(bool isCancel, bool? isComplated = null)
        {
            //锁定的不更新状态
            if (_detail.DISTRIBUTE_STATUS_SC == ProcessStatus.Lock)
            {
                // A locked line keeps its distribute status, including during cancel.
                return;
            }

            var status = 0;
            if (isCancel == false)
            {
                // For example, with isComplated left null, a Received line becomes Complete, while
                // a PartReceived line becomes Processing.
                status = isComplated.GetValueOrDefault() || _detail.RECEIPT_STATUS_SC == ReceiptStatus.Received ? ProcessStatus.Complete : ProcessStatus.Processing;
            }
            else
            {
                status = ProcessStatus.New;
            }

            
            // The status is assigned only when it differs from the current value.
            if (_detail.DISTRIBUTE_STATUS_SC != status)
            {
                _detail.DISTRIBUTE_STATUS_SC = status;
            }
        }


        /// <summary>
        /// 去除无用数据
        /// </summary>
        /// <returns></returns>
        private List<DistributeDetailQueryDTO> DropUselessData(List<DistributeDetailQueryDTO> details)
        {
            //删除数量为0
            var detailReceives = details.Where(n => n.DISTRIBUTE_QTY > 0).ToList();

            // Returns a new list holding only the lines with a positive quantity; zero and
            // negative lines are dropped, and the caller's list is left as it is.
            return detailReceives;
        }

        /// <summary>
        /// 检查是否能够分配
        /// </summary>
        private void CheckCanConfirm()
        {
            if (_detail == null)
            {
                throw new BusinessException(C.R("Processor_Distribute_000004"));
            }
        }

        /// <summary>
        /// 检查数据有效性
        /// </summary>
        /// <param name="details"></param>
        private void CheckCanDistribute(List<DistributeDetailQueryDTO> details)
        {
            // This also rejects input whose lines all had zero quantity, because the filtering
            // runs first.
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Distribute_000005"));
            }
        }

        /// <summary>
        /// 检查出货包裹单
        /// </summary>
        /// <param name="detailReceives"></param>
        private void CheckShippingContainerCustomer(List<DistributeDetailQueryDTO> detailReceives)
        {
            if (!string.IsNullOrEmpty(ShippingContainerId))
            {
                // Applies only when a container id is set; a null customer counts as one distinct
                // value, so mixing it with another customer fails.
                if (detailReceives.Select(n => n.CUSTOMER_ID).Distinct().Count() > 1)
                {
                    throw new BusinessException(C.R("Processor_Distribute_000006"));
                }
            }
        }


        #endregion
    }
}
