/*
 * Receives goods against one inbound receipt line, reverses such receiving, and splits receiving
 * rows for QC. Callers bind the processor to a receipt and line first, and may set parameters, lot
 * attributes and palletized rows through SetPara, SetPalletizeds and SetParLot. Exceute then
 * checks each receiving DTO, turns it into a receipt_detail_history row, fills lot keys and
 * locations, and saves inventory transactions and stock. After that it updates the detail line,
 * optionally the receipt header, and sends messages. IsForward is false while receiving and true
 * while cancelling, and CheckReceiptStatus and UpdateDetail branch on it. Data holds the rows
 * saved by the last Exceute, and ExceuteAfterFlag and UpdateInvLotAttr read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility.Extension;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Lot;
using SCM.WMS7.Service.Common.Lpn;
using SCM.WMS7.Service.Common.LPN;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using SCM.WMS7.Service.Common.QuaProcessor;
using SCM.WMS7.Service.InventoryTrans;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.Common;
using SCM.WMS7.Service.Common.PickingGroup;
using SCM.WMS7.Service.Common.SkuMutex;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SCM.WMS7.Service.Common.SkuVolume;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.IService;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Model;
using SCM.WMS7.Service.Common.TaskModel;
using Dapper;
using Quantum.Framework.WebApp.WorkContext;
using SCM.WMS7.DTO.Other.ClientPrint;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 收货处理器
    /// </summary>
    public partial class ReceivingProcessor : InboundProcessor
    {
        /// <summary>
        /// Lot attributes given through the first SetPara overload. In Exceute they are mapped onto
        /// the lot row built from the detail, and they take priority over DetailLot.
        /// </summary>
        private LotAttributeEditDTO  _lotAttr = null;//DTO批次属性
        private LotAttributeDTO _extendLotAttr = null;//拓展属性
        /// <summary>
        /// When true, Exceute copies the lot row's values onto each history row and then overlays
        /// _extendLotAttr. The first SetPara overload always sets it.
        /// </summary>
        private bool _setlotAttr=false;//是否设置批次属性
        /// <summary>
        /// May stay null. Then CheckIsReceiving and CheckReceiptDate are skipped, GetReceiptQty
        /// still converts to pack units, and CheckReceivingRule keeps its shelf check on.
        /// </summary>
        private ReceivingParameter _para = null;
        /// <summary>
        /// Passed to UpdateOperation inside the save step of Exceute, so it labels the tracking log
        /// of each receiving.
        /// </summary>
        private string _opertionName = "";//操作类型

        #region 借出转还物
        /// <summary>
        /// Resolved in InitUnity. It serves the duplicate RDL line check, UpdateDetail's date
        /// lookup and the row query in CancelAll.
        /// </summary>
        private CrudRepository<receipt_detail_history> _historyCrud;

        /// <summary>
        /// Holds the rows saved by the last Exceute. ExceuteAfterFlag reads it right after each
        /// call to attach serial numbers, and UpdateInvLotAttr reads it to update lot receipt
        /// dates.
        /// </summary>
        private List<receipt_detail_history> _data = null;
        /// <summary>
        /// 借出收货数据
        /// </summary>
        public List<receipt_detail_history> Data
        {
            get { return _data; }
            set { _data = value; }
        }

        #endregion

        /// <summary>
        /// Optional callback. UpdateDetail calls it only when Options.TrackDetail is on, after the
        /// in-memory detail has taken the new quantity, dates and status.
        /// </summary>
        public Action UpdateDetailReceivedFunc { get; set; }
        #region
        /// <summary>
        /// Created anew in every Exceute, bound to the current receipt and line, with the owner,
        /// SKU, key-lot and lot column names of receipt_detail_history.
        /// </summary>
        private GenerateLotAttribute<receipt_detail_history> _generateLotAttribute = null;
        /// <summary>
        /// 批次属性处理方法
        /// </summary>
        private GenerateLotAttribute<receipt_detail_history> GenerateLotAttributeService { get { return _generateLotAttribute; } set { _generateLotAttribute = value; } }
        #endregion
        #region
        private ReceiptDetailDeclineMessage _message = null;
        #endregion
        #region show

        /// <summary>
        /// Passed to _inboundfunction.CheckReceiptStatus so that the receipt's process checks use
        /// the receiving step.
        /// </summary>
        protected override int Step => ReceiptStep.Receiving;

        protected ReceiptOptions Options => _options;
        protected override string Description => "Processor_DetailProcessor_000009".R();
        #endregion
        #region

        /// <summary>
        /// Set by SetPalletizeds. Exceute reloads it from the database when the palletized flow is
        /// on, and UpdateInvLotAttr matches saved rows to it by RDL line.
        /// </summary>
        private List<receipt_detail_lpn> _receiptDetailLpns;

        #endregion
        #region
        private InboundFunction _function;
        private WMSCrudRepository _repo;
        /// <summary>
        /// Read in UpdateDetail. A null rule detail counts as overage rejected.
        /// </summary>
        private validation_in_rule_detail ValidationInRuleDetail => _inboundfunction.ValidationInRuleDetail;

        #endregion

        #region SetPara
        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="lotAttr"></param>
        /// <param name="para"></param>
        public void SetPara(LotAttributeEditDTO lotAttr, ReceivingParameter para, string opertionName= "手工收货")
        {
            // Unlike the other overload, this one always turns _setlotAttr on and leaves
            // _extendLotAttr unchanged. Exceute then maps lotAttr onto the detail's lot row and
            // copies that row onto every history row.
            _lotAttr = lotAttr;
            _setlotAttr = true;
            _para = para;
            _opertionName = opertionName;

        }
        public void SetPara(bool setlotAttr, ReceivingParameter para, string opertionName= "手工收货", LotAttributeDTO extendLotAttr=null)
        {
            // Leaves _lotAttr as it was. When setlotAttr is true and _lotAttr is null, Exceute
            // uses DetailLot as the lot row and then overlays extendLotAttr through NonMap.
            _setlotAttr = setlotAttr;
            _para = para;
            _opertionName = opertionName;
            _extendLotAttr = extendLotAttr;
        }

        public void SetPalletizeds(List<receipt_detail_lpn> detailLpns)
        {
            // A null or empty list resets the flag to null, so HasPalletizedFlow is worked out
            // again from AllProcess. A non-empty list forces the palletized flow on.
            if (detailLpns == null || detailLpns.Count == 0)
            {
                _receiptDetailLpns = null;
                _hasPalletizedFlow = null;
            }
            else
            {
                _receiptDetailLpns = detailLpns;
                _hasPalletizedFlow = true;
            }
        }

        public void SetParLot(LotAttributeDTO partLot)
        {
            // Only replaces the extend attributes. They are applied in Exceute only when
            // _setlotAttr is true.
            _extendLotAttr = partLot;
        }
        #endregion
        #region

        private bool _noCheckIsReceiving;
        #endregion

        #region 收货锁
        private SkuReceivingMutexService _skuMutexService;
        #endregion
        #region 收货默认值处理
        private DataDefaultRuleReceiveDetailProcessor _dataDefaultReceiveDetailProcessor;
        /// <summary>
        /// Resolved on first use and then reused for every row and every later call on this
        /// processor.
        /// </summary>
        private DataDefaultRuleReceiveDetailProcessor dataDefaultRuleReceiveDetailProcessor => _dataDefaultReceiveDetailProcessor ??= _unity.Resolve<DataDefaultRuleReceiveDetailProcessor>();

        #endregion


        private List<putaway_detail> _putawayDetailList = null;
        private List<putaway_task_detail> _putawayTaskDetailList = null;

        public List<putaway_detail> PutawayDetailList {

            get {
                // Loaded on first access with every putaway detail of the bound receipt and kept
                // until Reset. Cancel filters it per history row by FROM_GUID.
                if (_putawayDetailList == null)
                {
                    _putawayDetailList =
                        _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == _order.RECEIPT_ID);
                }
                return _putawayDetailList;
            }
        }

        public List<putaway_task_detail> PutawayTaskDetailList
        {

            get
            {
                // Loaded and cached like PutawayDetailList. Cancel picks from it the tasks of the
                // putaway lines it is about to remove.
                if (_putawayTaskDetailList == null)
                {
                    _putawayTaskDetailList = _repo.GetByQuery<putaway_task_detail>(p => p.RECEIPT_ID == _order.RECEIPT_ID);
                }
                return _putawayTaskDetailList;
            }
        }
        /// <summary>
        /// Three states: null means not worked out yet, while true or false comes from
        /// SetPalletizeds, the setter or the AllProcess check.
        /// </summary>
        private bool? _hasPalletizedFlow;

        public bool HasPalletizedFlow
        {
            get
            {
                // True when any process step of the receipt is the palletized step. The result is
                // cached until Reset or SetPalletizeds clears it.
                if (!_hasPalletizedFlow.HasValue)
                    _hasPalletizedFlow = AllProcess.Any(n => n.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                return _hasPalletizedFlow.Value;
            }
            set { _hasPalletizedFlow = value; }
        }

        #region 按行收货

        private Func<ReceiptDetailHistoryEditDTO, string> generateGUID;

        /// <summary>
        /// 自定义GUID生成方法
        /// </summary>
        /// <param name="func">委托</param>
        public void SetGenerateGUIDFunc(Func<ReceiptDetailHistoryEditDTO, string> func)
        {
            // When set, Exceute and GenreateGUID take row GUIDs from this delegate instead of
            // CommonMethod.GenerateGUID.
            generateGUID = func;
        }


        public ReceivingProcessor(CacheOwnerInfo cacheOwnerInfo) : base(cacheOwnerInfo)
        {

        }

        public ReceivingProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Also takes the inbound functions, the repository and the receiving rows' repository that this processor reads
        /// (nothing set them), once with the base's services.
        /// </summary>
        public override bool InitUnity()
        {
            // The processor's own services are resolved only when the base initialisation reports
            // success, so a failed init leaves them as they were.
            var init = base.InitUnity();
            if (init)
            {
                _function = _inboundfunction;
                _repo = _unity.Resolve<WMSCrudRepository>();
                _historyCrud = _unity.Resolve<CrudRepository<receipt_detail_history>>();
            }
            return init;
        }

        protected override void Reset()
        {
            base.Reset();
            // Clears the palletized flag and both putaway caches so the next run reloads them for
            // whatever receipt is bound then.
            _hasPalletizedFlow = null;
            _putawayDetailList = null;
            _putawayTaskDetailList = null;

        }

        protected override string[] GenerateSysIds()
        {
            // Six setting codes handed to the base processor. "SYS-10007" is also read by its
            // literal in Exceute when a row has no location.
            return new string[] { "SYS-10007", "SYS-10030", "SYS-10011", "SYS-10018", "SYS-10047",
                                    "SYS-10157" }; //设置收货方法
        }
        public void Exceute()
        {
            // Builds a single DTO from the bound detail and DetailLot and rejects it before any
            // check when its quantity is zero or less, then runs the batch path.
            var rdhs = GenerateRDH();
            LogEx.LogInfo("组织收货数据".R());
            if (rdhs.First().RECEIVED_QTY <= 0)
                throw new BusinessException("Processor_DetailProcessor_000010".R());
            Exceute(rdhs);
        }



        /// <summary>
        /// 按行生成收货明细方法
        /// </summary>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH()
        {
            // The quantity and other values of this DTO come from GenerateReceiptDetailHistory, so
            // this one-line path depends entirely on the current detail and lot.
            var rdh = _inboundfunction.GenerateReceiptDetailHistory(_detail, DetailLot);
            return new List<ReceiptDetailHistoryEditDTO> { rdh };
        }

        private void CheckIsReceiving()
        {
            // A line whose ASYNC_STATUS holds the Received name is waiting for the background
            // receiving path and must not be received by hand. The check runs only when _para is
            // set and IsNoCheckReceiving is off.
            if (_detail.ASYNC_STATUS == ReceiptStatus.Received.ToString())
            {
                throw new BusinessException(
                    $"订单{_detail.RECEIPT_ID},行号{_detail.LINE_ID},正在收货");
            }
        }
        #region 从后台异步收货
        /// <summary>
        /// 根据入库单异步收货（由后台从前台组织好的临时表转入收货临时表后调用）
        /// </summary>
        public void ExceuteAfterFlag(string receiptId)
        {
            _repo.GetByID<receipt>(receiptId);
            //1检查收货单详细状态
            var receiptDetail = _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.ASYNC_STATUS == ReceiptStatus.Received.ToString());
            // Restricts the lot rows to the flagged lines so the per-line lookup inside the loop
            // never matches rows of other lines.
            var lineIds = receiptDetail.Select(n => n.LINE_ID).ToList();
            var receiptDetailLot =
                _repo.GetByQuery<receipt_detail_lot>(
                    n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID));
            // A receipt with no flagged lines stops here before any parameter or data is changed.
            if (!receiptDetail.Any())
                throw new BusinessException($"订单{receiptId},没有需要处理的异步数据");
            decimal qty = 0;
            receipt_detail_lot _detaillot;
            ReceiptDetailHistoryEditDTO modifyModel;


            //批次级别序列号
            List<receipt_serial_detail_history> _lotserial = _repo.GetByQuery<receipt_serial_detail_history>(n => n.RECEIPT_ID == receiptId && n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New);
            // Replaces any earlier parameters so Exceute skips CheckIsReceiving. That check would
            // otherwise reject these very lines, because their ASYNC_STATUS is Received.
            _para = new ReceivingParameter()
            {
                IsNoCheckReceiving = true
            };
            foreach (var item in receiptDetail)
            {
                //如果异步表与明细的差异不够收货则直接跳过该行
                qty = CommonMethod.GetDecReduce(item.ASYNC_QTY, item.RECEIVED_QTY);
                // The amount still to receive is the gap between ASYNC_QTY and RECEIVED_QTY as
                // given by GetDecReduce. A line with no gap is skipped without receiving or
                // committing anything.
                if (qty == 0) continue;
                _detaillot = receiptDetailLot.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID && n.LINE_ID == item.LINE_ID);
                // Builds one DTO per line with the gap as its quantity and rebinds the processor
                // to this line through SetProcessData. Exceute therefore checks and saves against
                // this line's detail and lot.
                modifyModel = _function.GenerateReceiptDetailHistory(item, _detaillot);
                modifyModel.RECEIVED_QTY = qty;
                SetProcessData(item, _detaillot, null);
                Exceute(new List<ReceiptDetailHistoryEditDTO> { modifyModel });

                // Only serials of this line still in the New status are candidates. Cancel puts
                // serials back to New, so they can be attached again.
                List<receipt_serial_detail_history> rdh_LotSerial = _lotserial.Where(n => n.RECEIPT_ID == item.RECEIPT_ID && n.RECEIPT_LINE_ID == item.LINE_ID
                && n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New).ToList();
                if (rdh_LotSerial.Any())
                {
                    // Walks the rows just saved by Exceute through Data. Each row takes as many
                    // New serials as its received quantity, truncated to a whole number.
                    foreach (var im in Data)
                    {
                        //获取与生成收货明细数量相等的序列号
                        var _lotList = rdh_LotSerial.Where(n => n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New).Take(Convert.ToInt32(im.RECEIVED_QTY)).ToList();
                        if (_lotList.Any())
                        {
                            foreach (var cr in _lotList)
                            {

                                // Extend copies the row's values onto the serial, which would
                                // overwrite its creator and creation date. Those two are saved
                                // first and written back after.
                                var createdBy = cr.CREATED_BY;
                                var date = cr.CREATED_DATE;
                                cr.Extend(im, "", false);
                                cr.CREATED_BY = createdBy;
                                cr.CREATED_DATE = date;
                                cr.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.Received;
                                cr.RDH_GUID = im.GUID;
                                CommonMethod.ConvertNULL(cr);
                                CommonMethod.AutoFillModelData(cr, _unity);
                            }

                            // The row's creation is stamped with the current time and with the
                            // creator of the first serial it took, so the row follows whoever
                            // recorded the serials.
                            im.CREATED_DATE = DateTime.Now;
                            im.CREATED_BY = _lotList.First().CREATED_BY;
                        }

                    }

                }
                // Commits this line's work, then clears ROW_VERSION on the detail and commits
                // again so the cleared value is saved as well. The cancel branch of UpdateDetail
                // clears it the same way.
                _unitofWork.Commit();
                if (!string.IsNullOrEmpty(item.ROW_VERSION)) item.ROW_VERSION = null;
                _unitofWork.Commit();
            }
            // The receipt header is updated once, after every flagged line has been processed.
            UpdateReceipt(_unity);
            _unitofWork.Commit();
        }
        #endregion
        /// <summary>
        /// 执行收货方法。可自己组织收货DTO，批量收货
        /// </summary>
        /// <param name="rdhs">收货DTO</param>
        public void Exceute(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            LogEx.LogInfo("按行开始收货".R());
            // 用到的变量初始化
            InitUnity();

            #region 变更工作单元
            // When the processor runs in a changed unit of work, the detail is copied into it
            // through CopyUnityData, so the later updates act on the copy.
            if (ChangeUnity)
            {
                _detail = this.CopyUnityData<receipt_detail, ReceiptDetailEditDTO>(_detail);
            }
            #endregion
            #region
            LogEx.LogInfo("收货容器初始化".R());
            #endregion
            #region 初始化
            // Only manual receiving with parameters set is blocked for lines waiting on background
            // receiving. A null _para skips this check.
            if (_para!=null && !_para.IsNoCheckReceiving)
                CheckIsReceiving();
            #endregion
            // Marks the run as forward receiving. CheckReceiptStatus runs its full checks and
            // UpdateDetail adds quantities instead of taking them away.
            IsForward = false;

            // The first six repositories serve only the over-receiving branch further down, and
            // the last five only the pallet count for each row.
            var _putawayDetailCrud = _unity.Resolve<CrudRepository<putaway_detail>>();
            var _rDetailCrud = _unity.Resolve<CrudRepository<receipt_detail>>();
            var _receiptCrud = _unity.Resolve<CrudRepository<receipt>>();
            var _qcDetailHistoryCrud = _unity.Resolve<CrudRepository<qc_detail_history>>();
            var _receiptProcessCrud = _unity.Resolve<CrudRepository<receipt_process>>();
            var _receiptProcessListCrud = _unity.Resolve<CrudRepository<receipt_process_list>>();
            var _skuLpnSettingCrud= _unity.Resolve<CrudRepository<sku_lpn_setting>>();
            var _validationInRuleCrud= _unity.Resolve<CrudRepository<validation_in_rule>>();
            var _skuRuleCrud = _unity.Resolve<CrudRepository<sku_rule>>();
            var _ownerrule = _unity.Resolve<CrudRepository<owner>>();
            var _receiptPalletsDetailCrud= _unity.Resolve<CrudRepository<receipt_pallets_detail>>();


            // Entity rows built from the DTOs, one per DTO and in the same order. Every later step
            // and the save work on this list.
            var rdhModels = new List<receipt_detail_history>();
            #region 检查收货数据
            LogEx.LogInfo("收货数据检查".R());
            // The existence check and the status check both run before any row is built, so a
            // closed or missing receipt fails with nothing written.
            CheckExist();
            #endregion
            #region 检查收货状态
            LogEx.LogInfo("收货单据状态检查".R());
            CheckReceiptStatus();
            #endregion

            #region 检查收货锁
            LogEx.LogInfo("收货获取货品数据".R());
            // Runs before empty locations get their default, so a row without LOC is compared only
            // with the other SKUs in this batch and not with stock on a location.
            CheckSkuMutex(rdhs);
            #endregion

            #region 货品数据
            // SKU and lot template come from the bound detail, so every DTO in the batch is
            // treated as that SKU whatever its own SKU_ID says.
            var _sku = _cacheOwnerInfo.GetSku(_detail.SKU_OWNER_ID, _detail.SKU_ID);
            #endregion
            #region 批次模板数据
            LogEx.LogInfo("收货获取批次模板数据".R());
            var lotTemplateDetails = _cacheOwnerInfo.GetLotTemplateDetails(_sku.LOT_TEMPLATE_ID);
            #endregion

            LogEx.LogInfo("收货明细开始循环处理".R());
            foreach (var rdh in rdhs)
            {
                #region 收货检查（公共模块）
                // Each DTO is checked for a positive quantity and an allowed receipt date before
                // any entity is built from it.
                CheckReceivedQty(rdh.EXPECTED_QTY, rdh.RECEIVED_QTY, rdh.PACK_QTY);
                CheckReceiptDate(rdh.RECEIPT_DATE);
                // A row carrying an RDL line ID is rejected when a history row with the same
                // receipt, line and RDL line already exists. This stops one palletized sub-line
                // from being received twice.
                if (!string.IsNullOrEmpty(rdh.RDL_LINE_ID))
                {
                    if (_historyCrud.Get(q => q.RECEIPT_ID == rdh.RECEIPT_ID
                                              && q.RECEIPT_LINE_ID == rdh.RECEIPT_LINE_ID
                                              && q.RDL_LINE_ID == rdh.RDL_LINE_ID) != null)
                    {
                        throw new BusinessException("Processor_000093".R());
                    }
                }
                #endregion


                #region 设置列值
                #region 货位
                // A missing location is chosen by GetReceivingLoc from the setting read here, the
                // SKU's location record, its SKU rule and the owner. The chosen value is written
                // back onto the DTO.
                if (string.IsNullOrEmpty(rdh.LOC))
                {
                    var skulocCrud = _unity.Resolve<CrudRepository<sku_loc>>();
                    var _loc = _cacheOwnerInfo.GetSkuLoc(_detail.SKU_OWNER_ID, _detail.SKU_ID);
                    var receivingLocSetting = SysSetting.Get(_detail.OWNER_ID, "SYS-10007");
                    rdh.LOC = _inboundfunction.GetReceivingLoc(_unity, receivingLocSetting, _sku, _loc, _cacheOwnerInfo.GetSkuRule(_detail.SKU_OWNER_ID, _detail.SKU_ID), _cacheOwnerInfo.GetOwner(_detail.OWNER_ID));
                }
                #endregion


                #endregion
                #region 收货默认值处理
                // The default-value rule is set up for each row's owner and applied to the row
                // only when that owner has a setting.
                dataDefaultRuleReceiveDetailProcessor.Init(rdh.OWNER_ID);
                if (dataDefaultRuleReceiveDetailProcessor.HasSetting)
                {
                    dataDefaultRuleReceiveDetailProcessor.SetReceiptDetailHistoryData(rdh);
                    dataDefaultRuleReceiveDetailProcessor.SetDataDefault(rdh);
                }

                #endregion

                #region 批次属性
                // The lot row always starts from the detail's own values, and the history entity
                // from the DTO as it stands after the default rules.
                var detaillot = WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail_lot>(_detail);
                var rdhmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, receipt_detail_history>(rdh);

                // Explicit attributes from SetPara win. Without them, _setlotAttr swaps the mapped
                // copy for DetailLot.
                if (_lotAttr != null)
                {
                    WmsAutoMapper.Mapper.Map(_lotAttr, detaillot);
                }
                else if (_setlotAttr)
                {
                    detaillot = DetailLot;
                }
                // Row GUIDs come from the custom delegate when one is set, otherwise from
                // CommonMethod.GenerateGUID.
                rdhmodel.GUID = generateGUID != null ? generateGUID.Invoke(rdh) : CommonMethod.GenerateGUID();//明细ID成功生成
                // While the detail is still New or Arrival and has a receipt date, a row without
                // its own date takes the detail's date. GetReceiptDate then falls back to now and
                // applies the date format setting.
                if (new List<int> { ReceiptStatus.New, ReceiptStatus.Arrival }.Contains(_detail.RECEIPT_STATUS_SC) && _detail.RECEIPT_DATE != null && _detail.RECEIPT_DATE != DateTime.MinValue
                    && (rdhmodel.RECEIPT_DATE == null || rdhmodel.RECEIPT_DATE == DateTime.MinValue))
                {
                    rdhmodel.RECEIPT_DATE = _detail.RECEIPT_DATE;
                }
                rdhmodel.RECEIPT_DATE = GetReceiptDate(rdhmodel.RECEIPT_DATE);
                // A detail without a first receipt date gives the row its own receipt date as the
                // first one. After this, RECEIVED_QTY is turned into pack units by GetReceiptQty,
                // so the DTO's quantity is counted in the line's unit.
                rdhmodel.FIRST_RECEIPT_DATE = _detail.FIRST_RECEIPT_DATE == null || _detail.FIRST_RECEIPT_DATE == DateTime.MinValue ? rdhmodel.RECEIPT_DATE : _detail.FIRST_RECEIPT_DATE;
                //转换成包转单位的数量
                rdhmodel.RECEIVED_QTY = GetReceiptQty(rdhmodel.RECEIVED_QTY, rdhmodel.PACK_QTY);
                rdhmodel.EA_UOM_ID = _detail.EA_UOM_ID;
                // The DTO takes the entity's GUID so the rows can be matched back after lot keys
                // and locations are settled.
                rdh.GUID = rdhmodel.GUID;
                // With _setlotAttr on, the lot row's values overwrite the row's lot fields, and
                // the extend attributes are laid on top through NonMap.
                if (_setlotAttr)
                {
                    WmsAutoMapper.Mapper.Map(detaillot, rdhmodel);
                    if (_extendLotAttr != null)
                        rdhmodel.NonMap(_extendLotAttr, true);
                }
                if (String.IsNullOrEmpty(rdhmodel.SKU_OWNER_ID))
                {
                    rdhmodel.SKU_OWNER_ID = _detail.SKU_OWNER_ID;
                }

                // Lot attribute defaults are filled before the mandatory attribute check, so
                // defaulted values count toward the template's required fields.
                _inboundfunction.SetLotAttrDefaultValue(_unity, rdhmodel);

                CheckLotAttribute(rdhmodel, detaillot, _sku,lotTemplateDetails);


                #endregion

                #region 设置收货DTO基础参数
                // Empty LPN and case IDs become "N/A", and a pack quantity of zero or less becomes
                // 1. Inventory lookups such as CheckInventory match LPN_ID and CASE_ID as stored
                // here.
                rdhmodel.LPN_ID = string.IsNullOrEmpty(rdhmodel.LPN_ID) ? "N/A" : rdhmodel.LPN_ID;
                rdhmodel.CASE_ID = string.IsNullOrEmpty(rdhmodel.CASE_ID) ? "N/A" : rdhmodel.CASE_ID;
                rdhmodel.PACK_QTY = rdhmodel.PACK_QTY <= 0 ? 1 : rdhmodel.PACK_QTY;
                // Creator and creation date mapped from the DTO are dropped before
                // AutoFillModelData. The pallet row below copies whatever the row holds
                // afterwards.
                rdhmodel.CREATED_BY = null;
                rdhmodel.CREATED_DATE = null;
                CommonMethod.ConvertNULL(rdhmodel);
                CommonMethod.AutoFillModelData(rdhmodel, _unity);
                _function.FullReceiptDetailHistoryTotal(ref rdhmodel);
                // The row is inserted into the repository now, but the inventory transaction and
                // stock update happen only in the save step further down.
                _repo.Insert(rdhmodel);
                #endregion
                #region 收货增加托盘自算
                // The SKU's validation rule takes precedence. The owner's rule is used only when
                // the SKU has no rule or its rule has no validation rule ID.
                var skuRule = _skuRuleCrud.GetByID(rdhmodel.OWNER_ID,rdhmodel.SKU_ID);
                var owner = _ownerrule.GetByID(rdhmodel.OWNER_ID);
                //根据货品验证规则
                if (skuRule != null && !string.IsNullOrEmpty(skuRule.VALIDATION_IN_RULE_ID))
                {
                    var validationInRule = _validationInRuleCrud.GetByID(skuRule.VALIDATION_IN_RULE_ID);
                    if (validationInRule.CALCULATION_SKU_PALLENT == IsTure.Y)
                    {
                        var skuLpnSetting = _skuLpnSettingCrud.Get(s => s.OWNER_ID == rdhmodel.OWNER_ID
                            && s.SKU_ID == rdhmodel.SKU_ID);
                        if (skuLpnSetting != null)
                        {
                            var palletDetails = _receiptPalletsDetailCrud.Get(s => s.GUID == rdhmodel.GUID);
                            // A pallet record already stored under this row's GUID is left
                            // unchanged. Otherwise a new one is built from the SKU's LPN setting.
                            if (palletDetails == null)
                            {
                                palletDetails = new receipt_pallets_detail();
                                palletDetails.GUID = rdhmodel.GUID;
                                palletDetails.RECEIPT_ID = rdhmodel.RECEIPT_ID;
                                palletDetails.RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID;
                                palletDetails.LPN_CODE = skuLpnSetting.LPN_CODE;
                                palletDetails.LPN_NAME = skuLpnSetting.LPN_NAME;
                                // Pallets are counted by dividing the received quantity by the
                                // standard count widened by the tolerance percentage, then
                                // rounding up. With no tolerance, 250 received against 100 per
                                // pallet gives 2.5, so 3.
                                palletDetails.PALLET_QTY = Math.Ceiling((decimal)(rdhmodel
                                    .RECEIVED_QTY / (skuLpnSetting
                                        .STANDARD_NUMBER * (1 + (skuLpnSetting.TOLERANCE_RATIO ?? 0) / 100))));
                                palletDetails.CREATED_BY = rdhmodel.CREATED_BY;
                                palletDetails.CREATED_DATE = rdhmodel.CREATED_DATE;
                                palletDetails.UPDATED_BY = rdhmodel.UPDATED_BY;
                                palletDetails.UPDATED_DATE = rdhmodel.UPDATED_DATE;
                                CommonMethod.AutoFillModelData(palletDetails, _unity);
                                CommonMethod.ConvertNULL(palletDetails);
                                _receiptPalletsDetailCrud.Insert(palletDetails);
                            }
                        }
                    }

                }else if (owner != null && !string.IsNullOrEmpty(owner.VALIDATION_IN_RULE_ID))
                {
                    // Same pallet count as the SKU branch, driven by the owner's validation rule.
                    var validationInRule = _validationInRuleCrud.GetByID(owner.VALIDATION_IN_RULE_ID);
                    if (validationInRule.CALCULATION_SKU_PALLENT == IsTure.Y)
                    {
                        var skuLpnSetting = _skuLpnSettingCrud.Get(s => s.OWNER_ID == rdhmodel.OWNER_ID
                                                                        && s.SKU_ID == rdhmodel.SKU_ID);
                        if (skuLpnSetting != null)
                        {
                            var palletDetails = _receiptPalletsDetailCrud.Get(s => s.GUID == rdhmodel.GUID);
                            if (palletDetails == null)
                            {
                                palletDetails = new receipt_pallets_detail();
                                palletDetails.GUID = rdhmodel.GUID;
                                palletDetails.RECEIPT_ID = rdhmodel.RECEIPT_ID;
                                palletDetails.RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID;
                                palletDetails.LPN_CODE = skuLpnSetting.LPN_CODE;
                                palletDetails.LPN_NAME = skuLpnSetting.LPN_NAME;
                                palletDetails.PALLET_QTY = Math.Ceiling((decimal)(rdhmodel
                                    .RECEIVED_QTY / (skuLpnSetting
                                        .STANDARD_NUMBER * (1 + (skuLpnSetting.TOLERANCE_RATIO ?? 0) / 100))));
                                palletDetails.CREATED_BY = rdhmodel.CREATED_BY;
                                palletDetails.CREATED_DATE = rdhmodel.CREATED_DATE;
                                palletDetails.UPDATED_BY = rdhmodel.UPDATED_BY;
                                palletDetails.UPDATED_DATE = rdhmodel.UPDATED_DATE;
                                CommonMethod.AutoFillModelData(palletDetails, _unity);
                                CommonMethod.ConvertNULL(palletDetails);
                                _receiptPalletsDetailCrud.Insert(palletDetails);
                            }
                        }
                    }
                }
                // The row joins the batch only after all its checks and its insert have passed, so
                // a failing row stops the whole batch.
                rdhModels.Add(rdhmodel);
                rdh.GUID = rdhmodel.GUID;//作业完成，将GUID放入新的集合后又在循环里重新设置列
                #endregion
            }
            LogEx.LogInfo("收货验证超收规则".R());
            // Runs once for the whole batch. It either throws on the first failing result or
            // returns the excess quantity allowed by the rule.
            var excessQty = CheckReceivingRule(rdhModels);
            #region 检查是否允许入库确认
            // Extra goods received on a receipt that has already passed QC or putaway reopen that
            // step. The totals below decide which one.
            if (excessQty > 0)
            {
                var _proces = _receiptProcessCrud.GetByQuery(n => n.RECEIPT_ID == _order.RECEIPT_ID).FirstOrDefault();
                var receiptprocesslist = _receiptProcessListCrud.GetByQuery(n => n.RECEIPT_ID == _order.RECEIPT_ID);
                var _detailslist = _rDetailCrud.GetByQuery(p => p.RECEIPT_ID == _order.RECEIPT_ID);
                var _putawaylist = _putawayDetailCrud.GetByQuery(p => p.RECEIPT_ID == _order.RECEIPT_ID);
                var _qclist = _qcDetailHistoryCrud.GetByQuery(p => p.RECEIPT_ID == _order.RECEIPT_ID);
                var _receipt = _receiptCrud.GetByQuery(p => p.RECEIPT_ID == _order.RECEIPT_ID).FirstOrDefault();
                var qcUpdated = false;
                // QC is reopened only on a received receipt whose QC step is complete and putaway
                // step new, and whose QC total covers both the received and the original totals.
                if (_receipt.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    if (receiptprocesslist.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Qc)?.PROCESS_STATUS == ProcessStatus.Complete
                    && receiptprocesslist.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway)?.PROCESS_STATUS == ProcessStatus.New
                    && _qclist.Sum(p => p.QC_QTY) >= _detailslist.Sum(p => p.RECEIVED_QTY) && _qclist.Sum(p => p.QC_QTY) >= _detailslist.Sum(p => p.ORIGINAL_QTY))
                    {
                        //更新QC状态至processing
                        var pt = _receipt.PT_STATUS_SC;
                        // PT_STATUS_SC is set to the QC processing value for a moment, because
                        // UpdateCurrentProcess copies it into the QC step. The earlier value is
                        // then put back, so the header itself is unchanged.
                        _receipt.PT_STATUS_SC = QcStatus.Processing;
                        UpdateCurrentProcess(receiptprocesslist.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Qc), _receipt);
                        _receipt.PT_STATUS_SC = pt;
                        qcUpdated = true;

                    }

                }
                // Putaway is reopened when QC was not, the receipt is received with putaway
                // complete, and the putaway total lies between the original and the received
                // totals.
                if (!qcUpdated && _receipt.PT_STATUS_SC == PutawayStatus.Complete
                && _receipt.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    if (_detailslist.Sum(p => p.RECEIVED_QTY) >= _putawaylist.Sum(p => p.PUTAWAY_QTY) &&
                        _putawaylist.Sum(p => p.PUTAWAY_QTY) >= _detailslist.Sum(p => p.ORIGINAL_QTY))
                    {
                        _receipt.PT_STATUS_SC = PutawayStatus.Processing;
                        UpdateCurrentProcess(receiptprocesslist.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway), _receipt);
                    }
                }

            }
            #endregion

            #region 生成批次属性
            LogEx.LogInfo("收货生成批次属性".R());
            GenerateLotAttributeService = new GenerateLotAttribute<receipt_detail_history>(_unity, _detail.RECEIPT_ID, _detail.LINE_ID, nameof(receipt_detail_history.OWNER_ID), nameof(receipt_detail_history.SKU_ID), nameof(receipt_detail_history.KEY_LOT), nameof(receipt_detail_history.LOT), TransType.IN);
            GenerateLotAttributeService.SetData(lotTemplateDetails);
            // Key lots and lots are generated for the whole batch in one pass, and the new lot
            // records are inserted.
            GenerateLotAttribute(rdhModels, _sku);
            #endregion

            #region 更新DTO
            LogEx.LogInfo("收货更新DTO".R());
            // Locations are checked only after lot generation, because the mixed-lot check in
            // CheckLoc compares KEY_LOT, which is set in the step above.
            foreach (var rdhmodel in rdhModels)
            {
                //检查货位，如果没有指定库位，则自动分配库位
                CheckLoc(rdhmodel);
                // The caller's DTOs get the final date, lot keys, GUID, LPN, case and pack values,
                // matched by GUID.
                var rdhdto = rdhs.FirstOrDefault(n => n.GUID == rdhmodel.GUID);
                if (rdhdto != null)
                {
                    rdhdto.RECEIPT_DATE = rdhmodel.RECEIPT_DATE;
                    rdhdto.LOT = rdhmodel.LOT;
                    rdhdto.KEY_LOT = rdhmodel.KEY_LOT;
                    rdhdto.GUID = rdhmodel.GUID;
                    rdhdto.LPN_ID = rdhmodel.LPN_ID;
                    rdhdto.CASE_ID = rdhmodel.CASE_ID;
                    rdhdto.PACK_ID = rdhmodel.PACK_ID;
                    rdhdto.PACK_QTY = rdhmodel.PACK_QTY;
                }

            }
            #endregion
            #region 更新收货的拆托记录
            // When the palletized flow is on, the sub-line rows of the received RDL lines are
            // reloaded, marked received, and have PALLETIZED_QTY multiplied by PACK_QTY. For
            // example 4 packs of 12 become 48.
            if (HasPalletizedFlow)
            {
                var crud = _unity.Resolve<CrudRepository<receipt_detail_lpn>>();
                string[] rdlLineIds = rdhs.Select(n => n.RDL_LINE_ID).Distinct().ToArray();
                _receiptDetailLpns = crud.GetByQuery(n => n.RECEIPT_ID == _order.RECEIPT_ID && rdlLineIds.Contains(n.LINE_ID));
                foreach (var item in _receiptDetailLpns)
                {
                    item.IS_RECEIVED = IsTure.Y;
                    item.PALLETIZED_QTY = item.PALLETIZED_QTY * item.PACK_QTY;
                    CommonMethod.AutoFillModelData(item, _unity);
                }
            }
            #endregion
            #region 保存收货
            // The save runs in this order: stock per row, the SKU's last location, the tracking
            // log, commit, detail update, queued SQL, commit, and then the header when
            // SyncUpdateOrder is on.
            Action action = () =>
            {
                LogEx.LogInfo("收货循环保存明细".R());
                foreach (var dt in rdhModels)
                {
                    Save(dt);
                }
                LogEx.LogInfo("收货更新SKU最后入库货位".R());
                // The SKU's last inbound location takes the location of the last DTO in the batch.
                UpdataSkuLoc(rdhs.Last().LOC);//最终入库库位更新到货品库位
                LogEx.LogInfo("收货添加追踪日志".R());
                UpdateOperation(_opertionName);
                _unitofWork.Commit();
                NewData = rdhModels;
                LogEx.LogInfo("收货更新明细".R());
                UpdateDetail(rdhModels, excessQty);
                // SQL that earlier steps queued in _execSql is run here in one statement and the
                // buffer is emptied, unless multiple-statement mode keeps it for later.
                if (!_ismulexecSql && _execSql != null && _execSql.Length > 0)
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(_execSql.ToString());
                    _execSql = new StringBuilder();
                }
                _unitofWork.Commit();

                if (SyncUpdateOrder)
                {
                    LogEx.LogInfo("收货更新主单".R());
                    UpdateReceipt();
                    _unitofWork.Commit();
                }
            };


            // With NeedWorkUnit the whole save runs in its own database transaction, rolled back
            // and rethrown on any failure. Otherwise it runs inside whatever transaction the
            // caller holds.
            if (NeedWorkUnit)
            {
                using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        action();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw ex;
                    }
                }
            }
            else{
                action();
            }
            #endregion

            // Set only after saving succeeds. ExceuteAfterFlag reads this list right after each
            // call.
            Data = rdhModels;
            #region 消息中心
            LogEx.LogInfo("收货完成发送消息".R());
            // Errors from message sending are caught and dropped, so they neither surface nor undo
            // the receiving already saved.
            try
            {
                _message.Init(_detail);
                _message.Send();
                _incommonmethod.SendReceivingMessage(Order,null,IsForward);
            }
            catch (Exception)
            {
            }
            #endregion

        }

        /// <summary>
        /// 生成并设置收货记录的批次键和批次, 新生成的批次键和批次写入数据库
        /// </summary>
        private void GenerateLotAttribute(List<receipt_detail_history> rdhs, sku skuModel)
        {
            // Key lots are generated before lots. Only the records the service returns as new are
            // inserted, and the rows themselves take their values from the service.
            var keylots = GenerateLotAttributeService.GenerateAndSetKeyLot(rdhs);
            var lots = GenerateLotAttributeService.GenerateAndSetLot(rdhs);
            foreach (var keylot in keylots)
            {
                _repo.Insert(keylot);
            }
            foreach (var lot in lots)
            {
                _repo.Insert(lot);
            }
        }

        /// <summary>
        /// 单据状态
        /// </summary>
        /// <param name="process"></param>
        /// <param name="receipt"></param>

        private void UpdateCurrentProcess(receipt_process_list process, receipt receipt)
        {
            // The receiving step is New at zero, Processing while partly received, and Complete
            // once the total reaches the expected total. For example 0, 40 and 100 out of 100 give
            // those three states. Putaway and QC copy the header's PT_STATUS_SC.
            switch (process.EXECUTE_RPSTEP_SC)
            {
                case ReceiptStep.Receiving:
                    if (receipt.TOTAL_RECEIVED_QTY <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else if (receipt.TOTAL_RECEIVED_QTY > 0 && receipt.TOTAL_RECEIVED_QTY < receipt.TOTAL_EXPECTED_QTY)
                    {
                        process.PROCESS_STATUS = ProcessStatus.Processing;
                    }
                    else
                    {
                        process.PROCESS_STATUS = ProcessStatus.Complete;
                    }
                    break;
                case ReceiptStep.Putaway:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
                case ReceiptStep.Qc:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
            }
            // Start and end times follow the step status: New clears both, Processing keeps or
            // sets the start and clears the end, and Complete keeps or sets the start and stamps
            // the end now.
            switch(process.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = null;
                    break;
                case ProcessStatus.Processing:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    break;
                case ProcessStatus.Complete:
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    break;
            }
            CommonMethod.AutoFillModelData(process, _unity);
        }
        /// <summary>
        /// 更新明细
        /// </summary>
        private void UpdateDetail(List<receipt_detail_history> rdhModels, decimal excessQty = 0)
        {
            // The owner's work setting is registered in the setting cache before it is read
            // through SysSetting below.
            var cacheSysSetting = _unity.Resolve<CacheSysSetting>();
            cacheSysSetting.Register(_detail.OWNER_ID, IotConst.SYS10030);

            #region 更新收货进度明细
            decimal? totalReceivedQty = 0;

            // Existing rows of the line supply only the latest receipt date and the earliest first
            // receipt date. The quantity comes from the rows passed in.
            var query = _historyCrud.GetByQuery(q => q.RECEIPT_ID == _detail.RECEIPT_ID && q.RECEIPT_LINE_ID == _detail.LINE_ID);
            //收货明细主单表日期
            DateTime? maxReceiptDate = query.Max(m => m.RECEIPT_DATE);
            DateTime? minFirstReceiptDate = query.Min(m => m.FIRST_RECEIPT_DATE);

            var cache = CacheManager.GetCache();
            CommonHelper.GetWarehouseFromSession();
            var user = UserContext.GetLoginUser();
            var _executeSql = this._executeSql;

                // The quantity is the sum of the rows passed in: positive when receiving, and the
                // rows being removed when cancelling.
                totalReceivedQty = rdhModels.Sum(n => n.RECEIVED_QTY);

            // Dates are merged by taking the later of the stored maximum and the new rows'
            // maximum. A line with no first receipt date uses that merged receipt date.
            if (!maxReceiptDate.HasValue)
            {
                maxReceiptDate = rdhModels.Max(m => m.RECEIPT_DATE);
            }
            else
            {
                maxReceiptDate = (new List<DateTime?>() { rdhModels.Max(m => m.RECEIPT_DATE), maxReceiptDate }).Max();
            }
            if (minFirstReceiptDate == null || minFirstReceiptDate == DateTime.MinValue)
            {
                minFirstReceiptDate = maxReceiptDate;
            }

            var owner_work_setting = SysSetting.Get(IotConst.SYS10030);

            // For a cancellation the removed quantity is capped at what the line holds, so 15
            // removed from a line holding 10 counts as 10. The status is then worked out from the
            // negative quantity.
            if (IsForward)
            {
                //更新状态
                if (totalReceivedQty > _detail.RECEIVED_QTY)
                {
                    totalReceivedQty = _detail.RECEIVED_QTY;
                }

                var status = _incommonmethod.GetReceiptDetailStatus(_detail.RECEIPT_ID, _detail.LINE_ID, _unity, _detail, Process, totalReceivedQty.Value * -1
                    );

                // The update must change exactly one detail row. Any other count throws, which
                // rolls back when the caller's transaction wraps this.
                if (_executeSql.CancelReceivingUpdateReceiptDetail(status, totalReceivedQty.Value, maxReceiptDate, _detail.RECEIPT_ID, _detail.LINE_ID, user.UserID, decimal.Zero) != 1)
                {
                    throw new BusinessException("Processor_000094".R());
                }
                //收货清理标记
                if(!string.IsNullOrEmpty(_detail.ROW_VERSION))
                    _detail.ROW_VERSION = null;
            }
            else
            {
                // For receiving, the new status is worked out from the added quantity. The update
                // passes the overage rule, the excess, the owner's work setting and, in
                // multiple-statement mode, the SQL buffer.
                var status = _incommonmethod.GetReceiptDetailStatus(_detail.RECEIPT_ID, _detail.LINE_ID, _unity, _detail, Process, totalReceivedQty.Value
                    );
                var isOverageRejected = ValidationInRuleDetail == null || ValidationInRuleDetail.IS_OVERAGE_VALIDATION_REJECTED == IsTure.Y;
                //更新明细
                if (_executeSql.ReceivingUpdateReceiptDetail(status, totalReceivedQty.Value, maxReceiptDate.Value, minFirstReceiptDate.Value, _detail.RECEIPT_ID, _detail.LINE_ID, user.UserID, isOverageRejected, excessQty, owner_work_setting != null && owner_work_setting.VALUE == "Y", false, _detail.REJECTED_QTY, _ismulexecSql ? _execSql : null) != 1)
                {
                    throw new BusinessException("Processor_DetailProcessor_000022".R());
                }
                // With TrackDetail on, the in-memory detail takes the new quantity, dates and
                // status as well, so later steps in the same run see current values.
                if (Options != null && Options.TrackDetail)
                {
                    _detail.FIRST_RECEIPT_DATE = _detail.FIRST_RECEIPT_DATE == null || _detail.FIRST_RECEIPT_DATE == DateTime.MinValue ? rdhModels.Min(m => m.FIRST_RECEIPT_DATE) : _detail.FIRST_RECEIPT_DATE;
                    _detail.RECEIVED_QTY = _detail.RECEIVED_QTY + rdhModels.Sum(n => n.RECEIVED_QTY);
                    _detail.RECEIPT_DATE = rdhModels.Max(n => n.RECEIPT_DATE);
                    UpdateDetailStatus();
                    if (UpdateDetailReceivedFunc != null)
                    {
                        UpdateDetailReceivedFunc();
                    }
                }
            }


            #endregion

        }

        /// <summary>
        /// 获取收货数量
        /// </summary>
        /// <param name="receivedQty"></param>
        /// <param name="rdhPackQty"></param>
        /// <returns></returns>
        private decimal? GetReceiptQty(decimal? receivedQty, decimal? rdhPackQty)
        {
            // The row's pack quantity wins, then the detail's, and zero becomes 1. With conversion
            // on, 5 received at a pack of 12 becomes 60. With ConvertPackQuantity false the 5 is
            // kept as it is.
            decimal rdhPackQtyValue = 0;
            if (rdhPackQty.HasValue)
            {
                rdhPackQtyValue = rdhPackQty.Value;
            }
            else
            {
                rdhPackQtyValue = _detail.PACK_QTY ?? 0;
            }

            if (rdhPackQtyValue == 0)
            {
                rdhPackQtyValue = 1;
            }
            //ConvertPackQuantity 前台传输的DTO的收货数量是明细单位的数量,仓库需要自己进行单位换算
            // 但是存在特殊情况，托盘发货，要用包装单位存库存，这个属性就要传为false
            if (_para == null || _para.ConvertPackQuantity)
            {
                if (rdhPackQtyValue != 1)
                {
                    return receivedQty *
                           CommonMethod.GetDecValue(rdhPackQtyValue);
                }
            }

            return receivedQty;
        }
        private DateTime GetReceiptDate(DateTime? date)
        {
            // A missing date becomes now. When a format is set, the date is printed with that
            // format and parsed back, so a day-only format turns 14:35 into midnight. A failed
            // parse throws.
            DateTime receiptDate = date.HasValue?date.Value:DateTime.Now;
            var receiptDateTimeFormatSetting = SysSetting.Get(_detail.OWNER_ID, IotConst.SYS10011);
            if (!String.IsNullOrWhiteSpace(receiptDateTimeFormatSetting.VALUE)) //定义了格式则按格式化日期
            {
                try
                {
                    receiptDate = Convert.ToDateTime(receiptDate.ToString(receiptDateTimeFormatSetting.VALUE));
                }
                catch
                {
                    throw new BusinessException(
                        IotConst.SYS10011 + "Processor_DetailProcessor_000007".R());
                }
            }
            return receiptDate;
        }


        /// <summary>
        /// 保存操作
        /// </summary>
        /// <param name="invTransRecord"></param>
        /// <param name="rdh"></param>
        /// <returns></returns>
        private string SaveTrans(InvTransRecord invTransRecord, receipt_detail_history rdh)
        {
            // Writes the receiving transaction as an add. Cancel writes the same kind of record
            // with IotConst.ReceiptSub.
            return invTransRecord.InsertReceiptInvTrans(_unity, null, _detail, rdh,
                IotConst.ReceiptAdd, 0, SysSetting);
        }
        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="invTransRecord"></param>
        /// <param name="rdh"></param>
        private void UpdateInventory(InvTransRecord invTransRecord, receipt_detail_history rdh)
        {
            // Adds the row's quantity to stock. Cancel calls the same procedure with IsTure.N and
            // the negated quantity.
            invTransRecord.ExecuteSpInventory(_unitofWork, rdh, "receipt_detail_history", IsTure.Y, InvOperationType.ReceiptReceiving, rdh.RECEIVED_QTY.GetDecValue(),null, true, _ismulexecSql? _execSql:null);
        }

        /// <summary>
        /// 保存一条收货记录的收货交易并增加库存
        /// </summary>
        private void Save(receipt_detail_history rdh)
        {
            // The transaction record is written before the stock update, and both use the same
            // InvTransRecord instance.
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            SaveTrans(invTransRecord, rdh);
            UpdateInventory(invTransRecord, rdh);
        }

        /// <summary>
        /// 最终入库库位更新到货品库位(LAST_IN_LOC), 没有货品库位时新建
        /// </summary>
        private void UpdataSkuLoc(string loc)
        {
            // The SKU location is looked up by the detail's OWNER_ID. When none exists, a new
            // record holding only the last inbound location is inserted.
            var model = _unity.Resolve<CacheOwnerInfo>().GetSkuLoc(_detail.OWNER_ID, _detail.SKU_ID);
            if (model != null)
            {
                model.LAST_IN_LOC = loc;
                CommonMethod.AutoFillModelData(model, _unity);
                _repo.Update(model);
            }
            else
            {
                model = new sku_loc
                {
                    OWNER_ID = _detail.OWNER_ID,
                    SKU_ID = _detail.SKU_ID,
                    LAST_IN_LOC = loc
                };
                CommonMethod.AutoFillModelData(model, _unity);
                _repo.Insert(model);
            }
        }

        /// <summary>
        /// 收货互斥: 同批收货的货品之间, 以及收货库位上已有库存的货品, 不能有互斥货品
        /// </summary>
        private void CheckSkuMutex(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            // Example: when a batch holds SKUs A and B and A is mutually exclusive with B,
            // receiving fails. Without such a clash, the row's location is searched for stock of
            // any SKU exclusive with it.
            _skuMutexService ??= _unity.Resolve<SkuReceivingMutexService>();
            var skuIds = rdhs.Select(n => n.SKU_ID).Distinct().ToList();
            foreach (var rdh in rdhs)
            {
                // A row without its own SKU owner falls back to the row's owner when loading the
                // SKU's exclusion list.
                _skuMutexService.InitSku(string.IsNullOrEmpty(rdh.SKU_OWNER_ID) ? rdh.OWNER_ID : rdh.SKU_OWNER_ID, rdh.SKU_ID);
                if (!_skuMutexService.HasMutexSku)
                {
                    continue;
                }
                var mutexSkuIds = _skuMutexService.MutexSkuIds.ToList();
                var mutexSkuId = skuIds.FirstOrDefault(s => s != rdh.SKU_ID && mutexSkuIds.Contains(s));
                if (mutexSkuId == null && !string.IsNullOrEmpty(rdh.LOC))
                {
                    mutexSkuId = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(d => d.LOC == rdh.LOC && d.INV_QTY > 0 && mutexSkuIds.Contains(d.SKU_ID), false)
                        .Select(d => d.SKU_ID).FirstOrDefault();
                }
                if (mutexSkuId != null)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_001093"), rdh.SKU_ID, mutexSkuId));
                }
            }
        }

        /// <summary>
        /// 检查收货库位(STAGE 不检查): 库位存在, 不允许混货品/混批次的库位上没有其他货品/批次的库存, 并通过货位分配策略校验
        /// </summary>
        private void CheckLoc(receipt_detail_history rdh)
        {
            // The staging location skips every check. Any other location must exist and pass the
            // mixing and strategy checks.
            if (rdh.LOC.Equals("STAGE"))
            {
                return;
            }
            var locationModel = _repo.GetByID<location>(rdh.LOC);
            if (locationModel == null)
            {
                throw new BusinessException("[" + rdh.LOC + "]" + C.R("Processor_DetailProcessor_000017"));
            }
            // Only stock with a positive quantity counts. Another SKU on a no-mix-SKU location, or
            // another key lot on a no-mix-lot location, rejects the row.
            if (locationModel.IS_MIXSKU == "N" && _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(d => d.LOC == rdh.LOC && d.INV_QTY > 0 && d.SKU_ID != rdh.SKU_ID, false).Any())
            {
                throw new BusinessException(rdh.LOC + "," + C.R("Processor_DetailProcessor_000018"));
            }
            if (locationModel.IS_MIXLOT == "N" && _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(d => d.LOC == rdh.LOC && d.INV_QTY > 0 && d.KEY_LOT != rdh.KEY_LOT, false).Any())
            {
                throw new BusinessException(rdh.LOC + "," + C.R("Processor_DetailProcessor_000019"));
            }
            // The location strategy check runs last, with the row's quantity, LPN, case, SKU,
            // owner, key lot and receipt.
            _unity.Resolve<SCM.WMS7.Service.IService.ILocationService>().LocValidateCheck(rdh.LOC, LocStrategyOperationType.IN_SHACK, LocStrategyBusinessType.IN_PUTAWAY, new LocStrategyData
            {
                Qty = rdh.RECEIVED_QTY,
                LpnId = rdh.LPN_ID,
                CaseId = rdh.CASE_ID,
                SkuId = rdh.SKU_ID,
                OwnerId = rdh.OWNER_ID,
                Loc = rdh.LOC,
                KeyLot = rdh.KEY_LOT,
                OrderId = rdh.RECEIPT_ID
            });
        }

        /// <summary>
        /// 取消收货前检查库存: 该收货记录所在库存的可用量不少于收货数量
        /// </summary>
        private void CheckInventory(receipt_detail_history item)
        {
            // Available stock is INV minus allocated, hold, picked, putaway and takeup. With 100
            // on hand, 30 allocated and 10 on hold that gives 60, so cancelling a row of 70 is
            // rejected. A missing stock record is rejected too.
            if (Options != null && Options.IsNoCheckInv)
            {
                return;
            }
            var model = _repo.GetByQuery<inv_lot_loc_lpn_case>(f => f.LOT == item.LOT && f.LOC == item.LOC && f.LPN_ID == item.LPN_ID && f.CASE_ID == item.CASE_ID).FirstOrDefault();
            if (model == null || model.INV_QTY - model.ALLOCATED_QTY - model.HOLD_QTY - model.PICKED_QTY - model.PUTAWAY_QTY - model.TAKEUP_QTY < item.RECEIVED_QTY)
            {
                throw new BusinessException(C.R("Processor_000095"));
            }
        }

        private void CheckReceiptStatus()
        {
            #region S1 检查是否允许操作
            string errmsg = null;
            // A closed or cancelled receipt is rejected both for receiving and for cancelling. The
            // remaining checks apply only to forward receiving.
            if (_order.RECEIPT_STATUS_SC == CommonStatus.Closed || _order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException("Processor_DetailProcessor_000011".R());
            }
            try
            {
                // Any error from the receipt process check is thrown again as a BusinessException
                // that carries only its message.
                if (!IsForward)
                    _inboundfunction.CheckReceiptStatus(_unity, _detail.RECEIPT_ID, Step, IsForward, AllProcess, null
                    );

            }
            catch (Exception e)
            {
                throw new BusinessException(e.Message);
            }
            if (IsForward)
                return;

            #region S4 检查订单状态，是否是能够收货（包括收货异常）
            switch (_detail.RECEIPT_STATUS_SC)
            {
                // Receiving on a line already in progress is allowed only when the owner's work
                // setting has a value other than N.
                case ReceiptStatus.ReceiptProcessing:
                    var ReceivingStuatsCheck = _cacheOwnerInfo.GetOwnerWorkSetting(_detail.OWNER_ID, IotConst.SYS10030);
                    if (ReceivingStuatsCheck == null || string.IsNullOrEmpty(ReceivingStuatsCheck.VALUE) ||
                        ReceivingStuatsCheck.VALUE == IsTure.N)
                    {
                        errmsg += "Processor_DetailProcessor_000012".R() + ";";
                    }
                    break;
                case ReceiptStatus.Received:
                    errmsg += "Processor_DetailProcessor_000013".R() + ";";
                    break;
                case ReceiptStatus.Cancelled:
                    errmsg += "Processor_DetailProcessor_000014".R() + ";";
                    break;
                default: break;
            }

            if (!string.IsNullOrEmpty(errmsg))
            {
                throw new BusinessException(errmsg);
            }
            #endregion

            #endregion
        }

        private void CheckReceivedQty(decimal? expectedqty, decimal? receivedQty, decimal? packQty)
        {
            // The quantity must be positive. In the palletized flow, expected and received are
            // both converted with the same pack, so a line must be received in full: 8 of 10
            // expected is rejected.
            if (!receivedQty.HasValue || receivedQty <= 0)
            {
                throw new BusinessException("Processor_DetailProcessor_000015".R());
            }
            if (HasPalletizedFlow)
            {
                var expectedQtyInPack = GetReceiptQty(expectedqty, packQty);
                var receivedQtyInPack = GetReceiptQty(receivedQty, packQty);
                if (expectedQtyInPack != receivedQtyInPack)
                {
                    throw new BusinessException("Processor_DetailProcessor_000016".R());
                }
            }
        }
        /// <summary>
        /// 检查收货日期，收货日期不能小于当前日期
        /// </summary>
        /// <param name="date"></param>
        private void CheckReceiptDate(DateTime? date)
        {
            // Only the dates are compared, so any time on the current day passes and any earlier
            // day fails. The check runs only with parameters set, the flag on and the owner
            // setting Y.
            if (_para != null && date != null && _para.IsReceiptDateOverCurrentDate)
            {
                var receiptDateTimeFormatSetting = SysSetting.Get(_detail.OWNER_ID, IotConst.SYS10018);
                if (receiptDateTimeFormatSetting != null && receiptDateTimeFormatSetting.VALUE == IsTure.Y)
                {
                    DateTime convertreceiptDate = Convert.ToDateTime((CommonMethod.GetDateTimeValue(date)).ToString("yyyy-MM-dd"));
                    DateTime nowDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    if (convertreceiptDate < nowDate)
                    {
                        throw new BusinessException("Processor_DetailProcessor_000008".R());
                    }
                }
            }

        }

        /// <summary>
        /// The first failing result throws with its message and code. Otherwise the excess comes
        /// from the first passing result, and no results gives zero.
        /// </summary>
        private decimal CheckReceivingRule(List<receipt_detail_history> rdhs)
        {
            decimal ovRQty = 0; //超收数量
            var rtn = _inboundfunction.ReceivingRuleCheck(_unity, rdhs, _detail, _detailLot, _cacheReceiptInfo,
                _cacheOwnerInfo, null, _para == null || !_para.IsSkipShelfCheck, null, "Forbid", null);
            if (rtn.FirstOrDefault(f => f.IS_OK == IsTure.N) != null)
            {
                var result = rtn.FirstOrDefault(f => f.IS_OK == IsTure.N);
                throw new BusinessException(result.ERROR_MSG, result.ERROR_MSG_CODE);
            }
            else if (rtn.FirstOrDefault(f => f.IS_OK == IsTure.Y) != null)
            {
                ovRQty = rtn.FirstOrDefault(f => f.IS_OK == IsTure.Y).ExcessQty;
            }
            return ovRQty;
        }
        /// <summary>
        /// 检查批次属性规则
        /// </summary>
        /// <param name="rdh">收货明细历史DTO</param>
        /// <param name="detaillot">收货明细批次属性DTO</param>
        /// <param name="sku">货品DTO</param>
        private void CheckLotAttribute(receipt_detail_history rdh, receipt_detail_lot detaillot, sku sku, List<lot_template_detail> lotTemplateDetails)
        {
            _inboundfunction.CheckMandatoryLotAttribute(detaillot, sku, rdh,null, lotTemplateDetails);
        }
        #endregion
        #region 撤销操作

        /// <summary>
        /// 撤销收货
        /// </summary>
        public override void CancelAll(string receiptId)
        {
            // Cancels every receiving row of the receipt. Cancel sets IsForward again after
            // InitUnity.
            IsForward = true;
            //收货明细
            var history = _historyCrud.GetByQuery(r => r.RECEIPT_ID == receiptId);
            Cancel(history);
        }
        /// <summary>
        /// 撤销收货
        /// </summary>
        /// <param name="history">收货明细历史</param>
        public void Cancel(List<receipt_detail_history> history)
        {
            // Cancel first checks, then removes putaway details, serials and each row, then
            // reverses the stock, and finally updates the detail and optionally the header.
            InitUnity();
            #region 变更工作单元
            if (ChangeUnity)
            {
                _detail = this.CopyUnityData<receipt_detail, ReceiptDetailEditDTO>(_detail);
            }
            #endregion
            IsForward = true;
            CheckExist();
            CheckReceiptStatus();
            var _detailCrud = _unity.Resolve<CrudRepository<receipt_detail_history>>();

            #region 执行库存

            var invTransCrud = _unity.Resolve<InvTransRecord>();
            var rdhModels = new List<receipt_detail_history>();
            var _receiptDetailSerialCrud = _unity.Resolve<CrudRepositoryBase>();

            var _putawayProcessor = _unity.Resolve<PutawayProcessor>();

            var putawayGuids = history.Where(w => w.IS_GENERATE_PT == IsTure.Y).Select(s => s.GUID).ToList();
            foreach (var h in history)
            {
                // Each row's available stock is checked before anything is removed, and a copy is
                // taken because the row itself is deleted further down in this loop.
                CheckInventory(h);
                rdhModels.Add(h.MapData(new receipt_detail_history(), null, "", false, false, true));

                #region 删除上架明细
                // Putaway details built from this row are removed. When any is past New, the owner
                // must have SYS_10055 on, and the putaway tasks are cancelled first.
                if (IsTure.Y == h.IS_GENERATE_PT)
                {
                    var putawayDetails = PutawayDetailList
                            .Where(p => p.FROM_GUID == h.GUID).ToList();
                    var ptLineIds = putawayDetails.Select(s => s.LINE_ID).Distinct().ToList();
                    var _putawayTasks = PutawayTaskDetailList
                        .Where(w => ptLineIds.Contains(w.PT_LINE_ID)).ToList();

                    _putawayProcessor.SetProcessData(_order.RECEIPT_ID);
                    if (putawayDetails.Any(p => p.PT_STATUS_SC != PutawayStatus.New))
                    {
                        if (!CacheSysSetting.IsSettingSwitchOn(_unity, RuleCode.SYS_10055, _order.OWNER_ID))
                        {
                            throw new BusinessException(
                                $"入库单[{_order.RECEIPT_ID}]行号[{h.RECEIPT_LINE_ID}]已进行上架,无法取消".R());
                        }
                        _putawayProcessor.CancelPutaway(_putawayTasks);
                        _putawayProcessor.DeletePutawayDetail(putawayDetails);
                    }
                    else
                    {
                        _putawayProcessor.DeletePutawayDetail(putawayDetails);
                    }
                }
                #endregion

                #region  清理收货序列明细数据
                // The row's serial numbers are deleted from inventory serials for this SKU and
                // owner. Their receiving records go back to New so a later receiving can pick them
                // up again.
                var rdh_LotSerial = _receiptDetailSerialCrud.GetByQuery<receipt_serial_detail_history>(n => n.RDH_GUID.Equals(h.GUID));
                if (rdh_LotSerial.Count > 0)
                {
                    var serialNumberList = rdh_LotSerial.Select(n => n.SERIAL_NO);
                    _receiptDetailSerialCrud.BatchDelete<inv_serial>(n => serialNumberList.Contains(n.SERIAL_NO)
                                                                          && n.OWNER_ID == h.SKU_OWNER_ID
                                                                          && n.SKU_ID == h.SKU_ID);
                    rdh_LotSerial.ForEach(n =>
                    {
                        n.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.New;
                    });

                    #endregion
                }
                // A cancel history row records what was removed. It keeps the old EDI sync flag in
                // IS_HISTORY_SYNC_FLG and starts its own EDI flag at N.
                var cancelHistory = new receipt_detail_cancel_history();
                WmsAutoMapper.Mapper.Map(h, cancelHistory);
                cancelHistory.IS_HISTORY_SYNC_FLG = h.IS_EDI_SYNC_FLG;
                cancelHistory.IS_EDI_SYNC_FLG = IsTure.N;
                _inboundfunction.AutoFillModelData(cancelHistory);
                _receiptDetailSerialCrud.Insert(cancelHistory);

                _detailCrud.Delete(h.GUID);
            }

            // Stock is reversed from the copies with a subtracting transaction and the negated
            // quantity, after all rows have passed their checks.
            foreach (var rdhmodel in rdhModels)
            {
                invTransCrud.InsertReceiptInvTrans(_unity, _unitofWork, _detail, rdhmodel,
                    IotConst.ReceiptSub, 0);
                invTransCrud.ExecuteSpInventory(_unitofWork, rdhmodel, "receipt_detail_history", IsTure.N, InvOperationType.ReceiptReceiving, -1 * rdhmodel.RECEIVED_QTY.GetDecValue());
            }

            #endregion

            #region 更新收货明细数量

            // With IsForward true, UpdateDetail takes the cancelled quantity off the line.
            UpdateDetail(rdhModels, 0);
            CommonMethod.AutoFillModelData(_detail, _unity);

            _unitofWork.Commit();
            if (SyncUpdateOrder)
            {
                UpdateReceipt();
            }
            #endregion
        }
        #endregion
        #region 静态方法

        /// <summary>
        /// QC is preferred over putaway as the next step. It runs automatically only when the
        /// owner's setting for that step is Y, and null means no next step.
        /// </summary>
        protected override int? GetAutoExecNextFlow()
        {
            var nextStep = default(KeyValuePair<int, string>);
            //检查质检是否开启
            if (Process.IS_RECEIPT_QC == IsTure.Y)//质检开启
            {
                nextStep = new KeyValuePair<int, string>(ReceiptStep.Qc, "SYS-10004");
            }
            else if (Process.IS_RECEIPT_PUTAWAY == IsTure.Y)//质检未开启，检查是否可上架
            {
                nextStep = new KeyValuePair<int, string>(ReceiptStep.Putaway, "SYS-10005");
            }
            else
            {
                return null;//不需要执行下一步
            }

            //最后  检查该单据是否自动下一步
            if (GetSysSettingValue(nextStep.Value) == IsTure.Y)
            {
                return nextStep.Key;
            }
            return null;

        }
        private string GetSysSettingValue(string key)
        {
            var setting = _cacheOwnerInfo.GetOwnerWorkSetting(_order.OWNER_ID, key);
            return setting?.VALUE;
        }
        /// <summary>
        /// 构建收货明细DTO
        /// </summary>
        /// <returns></returns>
        public ReceiptDetailHistoryEditDTO BuildRdhDTO()
        {
            // The suggested quantity is what is still open on the line: 100 expected with 40
            // received gives 60, and missing values count as zero.
            if (_detail == null) return null;
            var rdhDto = new ReceiptDetailHistoryEditDTO()
            {
                RECEIPT_ID = _detail.RECEIPT_ID,
                RECEIPT_LINE_ID = _detail.LINE_ID,
                OWNER_ID = _detail.OWNER_ID,
                SKU_ID = _detail.SKU_ID,
                SKU_NAME = _detail.SKU_NAME,
                RECEIVED_QTY = _detail.EXPECTED_QTY.GetValueOrDefault() -  _detail.RECEIVED_QTY.GetValueOrDefault(),
                EXPECTED_QTY = _detail.EXPECTED_QTY.GetValueOrDefault(),
                PACK_ID = _detail.PACK_ID,
                PACK_QTY = _detail.PACK_QTY,
                UOM_ID = _detail.UOM_ID,
                EA_UOM_ID = _detail.EA_UOM_ID
            };
            return rdhDto;
        }

        /// <summary>
        /// 更新批次属性
        /// </summary>
        public void UpdateInvLotAttr()
        {
            // Runs only when the last Exceute saved rows and palletized rows are present, and
            // handles one row per lot.
            if (Data != null && Data.Any() && _receiptDetailLpns != null && _receiptDetailLpns.Any())
            {

                var group = Data.GroupBy(g => g.LOT);
                var lotIds = group.Select(s => s.Key).ToList();
                //库存数据
                var lotAttrList = _repo.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT));
                foreach (var item in group.Select(s => s.First()))
                {
                    //主单
                    var lpn = _receiptDetailLpns.FirstOrDefault(f => f.LINE_ID == item.RDL_LINE_ID);
                    //批次属性
                    var lotAttr = lotAttrList.FirstOrDefault(f => f.LOT == item.LOT);

                    if (lpn != null && lotAttr != null)
                    {
                        DateTime euRecDate = DateTime.MinValue;
                        // RDL_UDF4 on the palletized row gives the lot's receipt date when it
                        // parses as a date. Otherwise today's date at midnight is used.
                        euRecDate = !string.IsNullOrEmpty(lpn.RDL_UDF4) && DateTime.TryParse(lpn.RDL_UDF4, out euRecDate) ? euRecDate : DateTime.Parse(DateTime.Now.ToShortDateString());
                        if (euRecDate != DateTime.MinValue)
                        {
                            lotAttr.RECEIPT_DATE = euRecDate;
                            _repo.Update(lotAttr);
                        }
                    }

                }
            }
        }
        /// <summary>
        /// 生产GUID
        /// </summary>
        /// <param name="rdh"></param>
        /// <returns></returns>
        private string GenreateGUID(ReceiptDetailHistoryEditDTO rdh)
        {

            // Same choice of generator as in Exceute, exposed for the split methods.
            if (generateGUID != null)
                return generateGUID(rdh);
            else
                return CommonMethod.GenerateGUID();
        }
        /// <summary>
        /// 拆分收货明细
        /// </summary>
        /// <param name="rdh"></param>
        /// <param name="qcHistory"></param>
        public void SplitRDH(receipt_detail_history rdh, qc_detail_history qcHistory,receipt_detail_history splitItem=null, Action<receipt_detail_history> splitItemCustomizeSetting=null)
        {
            // Moves the QC quantity from rdh into a row for the QC target lot. A row of 10 split
            // by 4 becomes 6, and the new row 4. The split must be more than 0 and less than the
            // row's quantity.
            var splitqty = qcHistory.QC_QTY;
            CheckCanSplitRDH(rdh, splitqty.Value);
            if (splitItem == null)
            {
                splitItem = AutoMapperTool.Map<receipt_detail_history, receipt_detail_history>(rdh);

                splitItem.GUID = GenreateGUID(AutoMapperTool.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(rdh));
                splitItem.QC_LOT = qcHistory.TO_LOT;
                splitItem.RECEIVED_QTY = 0;

                // A new row goes into newUnitofWork when one is set, otherwise into the
                // repository. A row passed in as splitItem is only increased.
                if (newUnitofWork != null)
                {
                    newUnitofWork.Insert(splitItem);
                }
                else
                {
                    _repo.Insert(splitItem);
                }

            }
            splitItem.RECEIVED_QTY = splitItem.RECEIVED_QTY + splitqty;

            if(splitItemCustomizeSetting!=null)
            {
                splitItemCustomizeSetting(splitItem);
            }
            rdh.RECEIVED_QTY = rdh.RECEIVED_QTY - splitqty;
            var baseservice = new BaseService();
            baseservice.AutoFillModelData(rdh);
        }

        /// <summary>
        /// 拆分收货明细
        /// </summary>
        /// <param name="rdh"></param>
        /// <param name="qcHistory"></param>
        public receipt_detail_history SplitRDH(receipt_detail_history rdh, qc_detail_history qcHistory, receipt_detail_history splitItem = null,Action<qc_detail_history, receipt_detail_history> splitItemCustomizeSetting=null)
        {
            // Same split as the overload above, but the callback also gets the QC record and the
            // split row is returned.
            var splitqty = qcHistory.QC_QTY;
            CheckCanSplitRDH(rdh, splitqty.Value);
            if (splitItem == null)
            {
                splitItem= AutoMapperTool.Map<receipt_detail_history, receipt_detail_history>(rdh);

                splitItem.GUID = GenreateGUID(AutoMapperTool.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(rdh));
                splitItem.QC_LOT = qcHistory.TO_LOT;
                splitItem.RECEIVED_QTY = 0;
                if (newUnitofWork != null)
                {
                    newUnitofWork.Insert(splitItem);
                }
                else
                {
                    _repo.Insert(splitItem);
                }
                    
            }
            splitItem.RECEIVED_QTY = splitItem.RECEIVED_QTY + splitqty;
            if (splitItemCustomizeSetting != null)
            {
                splitItemCustomizeSetting(qcHistory, splitItem);
            }
            rdh.RECEIVED_QTY = rdh.RECEIVED_QTY - splitqty;
            CommonMethod.AutoFillModelData(rdh, _unity);
            return splitItem;
        }




        /// <summary>
        /// 拆分收货明细校验
        /// </summary>
        /// <param name="rdh"></param>
        /// <param name="splitQty"></param>
        private void CheckCanSplitRDH(receipt_detail_history rdh, decimal splitQty)
        {
            // A split of zero, or one equal to or above the row's quantity, is rejected, so both
            // parts always keep a positive quantity.
            if (splitQty <= 0)
            {
                throw new BusinessException($"拆分数量[{splitQty}]必须大于0".R());
            }
            if (splitQty >= rdh.RECEIVED_QTY)
            {
                throw new BusinessException($"拆分数量[{splitQty}]必须小于收货量[{rdh.RECEIVED_QTY}]".R());
            }
        }
        #endregion

        public ReceivingResult BuildReceivingResult(string receiptId, string skuId, ReceivingSkuDTO receivingInfo, decimal receivingqty)
        {
            // The status text is looked up among the active receipt status codes. A SKU counts as
            // received when the header is received or when none of its lines is still open, which
            // includes having no lines at all.
            var rtn = new ReceivingResult() { ReceiptID = receiptId };
            var order = _repo.GetByID<receipt>(receiptId);
            rtn.Status = order.RECEIPT_STATUS_SC.ToString();
            var statusDic = _repo.GetQueryableByQuery((Expression<Func<sys_code_detail, bool>>)(n => n.SYS_CODE_TYPE == "ReceiptStatus" && n.IS_ACTIVE == "Y")).ToDictionary(k => k.SYS_CODE, v => v.SYS_CODE_DESCR_CH);
            rtn.ChnStatus = statusDic != null ? statusDic[rtn.Status] : order.RECEIPT_STATUS_SC.ToString();
            rtn.TotalReceivedQty = receivingqty;
            var details = _repo.GetQueryableByQuery((Expression<Func<receipt_detail, bool>>)(q => q.RECEIPT_ID == receiptId)).ToList();
            if (details.Any())
                rtn.DetailStatus = (from k in details select k).ToDictionary(k => k.LINE_ID, v => v.RECEIPT_STATUS_SC);
            var ifreceived = false;
            if (order.RECEIPT_STATUS_SC != ReceiptStatus.Received)
            {
                ifreceived = details.Where(n => n.SKU_ID == skuId).Any(n => n.RECEIPT_STATUS_SC != ReceiptStatus.Received) == false;
            }
            else
            {
                ifreceived = true;
            }
            receivingInfo.IsReceived = ifreceived;
            rtn.ReceivingInfo = receivingInfo;
            return rtn;
        }
    }
}
