/*
 * Records serial-numbered goods against inbound receipts and receives them into serial inventory.
 * Callers first set per-call state through the SetProcessData overloads and the setters. Lazy
 * properties then load the receipt, its lines and its serial history once, until SetProcessData
 * clears them. ScanSerial writes new serial history rows after duplicate and quantity checks, and
 * Delete removes rows not yet received. SaveReceiptSerialAndReceiving matches serial DTOs to open
 * receipt lines, groups them into receipt detail histories for ReceivingProcessor, writes serial
 * history and inv_serial rows, commits, and then starts QC or putaway per receipt. Receiving,
 * ReceivingSerial and GetSerialSkuGroupReceipt cover receiving already scanned serials and a
 * per-SKU scan summary.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Receive;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Api.Context;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Validator;
using SCM.WMS7.Service.Inbound;
using Pandora.Toolkit.Extend;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    /// <summary>
    /// Instances keep state between calls: a later method reads the receipt, owner, SKU, serial
    /// list and options that earlier calls left in fields. Each flow therefore needs its setters
    /// called first, and an instance holds one receipt id at a time.
    /// </summary>
    public class ReceiptSerialService
    {
        /// <summary>
        /// Work context that resolves the repositories and processors used below. It is also handed
        /// to CommonMethod for the warehouse id and for AutoFillModelData on every row written
        /// here.
        /// </summary>
        protected readonly IWmsWorkContext _unity;

        protected readonly BaseService _baseService;

        protected readonly CacheOwnerInfo _ownerInfo;

        /// <summary>
        /// Repository behind the reads and most of the writes in this class. The write paths follow
        /// their changes with _unitofWork.Commit(true).
        /// </summary>
        protected readonly CrudRepositoryBase _crud;

        /// <summary>
        /// Only passed to CommonMethod.GetPackQtyByPackLevel, when a scan carries a carton number.
        /// </summary>
        protected readonly CrudRepository<pack_detail> _packDetailCrud;

        protected readonly UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Made by the container: the services of the work context, as InvSerialService takes them.
        /// </summary>
        public ReceiptSerialService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseService = new BaseService();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _packDetailCrud = unity.Resolve<CrudRepository<pack_detail>>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Built directly with the same work context rather than resolved.
            // ReceivingCheckInvSerial and GetSerialSkuGroupReceipt load it with serials or SKUs
            // before each use.
            _invSerialService = new InvSerialService(unity);
        }

        //分析完的序列号列表
        private List<string> _analyzeSerials;

        //当前收货单ID
        private string _receiptId;
        /// <summary>
        /// Owner from SetProcessData. It is half of the SKU key in SkuModel and the owner under
        /// which inventory serial uniqueness is checked.
        /// </summary>
        private string _ownerId;
        /// <summary>
        /// When null or whitespace, the line and serial history queries stop filtering by SKU and
        /// cover the whole receipt.
        /// </summary>
        private string _skuId;
        /// <summary>
        /// Picks ScanSerial's branch: true silently drops serials already recorded for the receipt,
        /// while false rejects the whole scan if any one of them is recorded.
        /// </summary>
        private bool _isCanRepectScan;
        /// <summary>
        /// When true, ScanSerial refuses a scan larger than the open quantity of the loaded receipt
        /// lines.
        /// </summary>
        private bool _isCheckScanQty;

        //收货单头
        private receipt _receipt;
        //收货单订单行
        private List<receipt_detail> _receiptDetails;
        //序列号收货历史
        private List<receipt_serial_detail_history> _receiptSerialDetailHistorys;
        //序列号库存
        private InvSerialService _invSerialService;
        //收货序列号历史
        private List<ReceiptSerialDetailHistoryEditDTO> _receiptSerialDetailHistoryEditDtos;
        private List<v_receipt_detail_list> _vreceiptDetailList;
        //单个序列号收货
        private receipt_serial_detail_history _receiptSerialDetailHistory;
        //商品信息
        private sku _sku;

        /// <summary>
        /// SERIAL_FROM written on inv_serial rows by Receiving only; the save path and
        /// ReceivingSerial use resource text instead.
        /// </summary>
        private string _from;
        //确认序列号明细是否存在了
        bool _isCheckSerialDetailExists = false;
        /// <summary>
        /// Backing field for Options. Reset nulls it, so each SetProcessData call starts from a
        /// default ReceiptSerialOptions.
        /// </summary>
        private ReceiptSerialOptions _options;
        /// <summary>
        /// Stored as RECEIPT_LINE_ID on rows built by ScanSerial, with 0 when no line was given.
        /// </summary>
        private decimal? _lineId;

        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public void SetProcessData(string receiptId, string ownerId, string skuId, bool isCanRepectScan = false, bool isCheckScanQty = false, decimal? lineId = null)
        {
            _receiptId = receiptId;
            _ownerId = ownerId;
            _skuId = skuId;
            _isCanRepectScan = isCanRepectScan;
            _isCheckScanQty = isCheckScanQty;
            _lineId = lineId;
            // Reset runs last and also discards Options. Carton number and source serial must
            // therefore be set on Options after this call, not before it.
            Reset();
        }

        /// <summary>
        /// 设置序列号来源
        /// </summary>
        /// <param name="serialFrom"></param>
        public void SetSerialFrom(string serialFrom)
        {
            // Only Receiving reads this value.
            _from = serialFrom;
        }


        public ReceiptSerialOptions Options
        {
            get
            {
                // A null value, whether never set or assigned through the setter, is replaced by a
                // fresh default on the next read, so callers never get null here.
                if (_options == null)
                {
                    _options = new ReceiptSerialOptions();
                }
                return _options;
            }
            set
            {
                _options = value;
            }
        }
        /// <summary>
        /// 设置确认序列号是否存在
        /// </summary>
        /// <param name="isCheckSerialDetailExists"></param>
        public void SetIsCheckSerialDetailExists(bool isCheckSerialDetailExists)
        {
            _isCheckSerialDetailExists = isCheckSerialDetailExists;
        }

        /// <summary>
        /// 设置序列号历史
        /// </summary>
        /// <param name="receiptSerialDetailHistoryEditDtos"></param>
        public void SetProcessData(List<ReceiptSerialDetailHistoryEditDTO> receiptSerialDetailHistoryEditDtos)
        {
            // Keeps the caller's list itself, not a copy, and does not call Reset. The matching
            // and saving methods fill RECEIPT_LINE_ID, lot fields, SERIAL_GUID, RDH_GUID, LOC and
            // LOT on these same objects, so the caller sees those changes afterwards.
            _receiptSerialDetailHistoryEditDtos = receiptSerialDetailHistoryEditDtos;
        }
        private string receivingMothed;
        /// <summary>
        /// 设置收货方式
        /// </summary>
        /// <param name="receivingMothed"></param>
        public void SetReceivingMothed(string receivingMothed)
        {
            // Read by SaveReceiptSerialAndReceivingNew. "Import" selects the import remark and
            // SERIAL_FROM text. Either "Import" or "NoSerialHistoryReceiving" makes
            // SaveReceiptSerialDetail insert history rows instead of updating scanned ones.
            this.receivingMothed = receivingMothed;
        }


        /// <summary>
        /// 重置数据
        /// </summary>
        private void Reset()
        {
            // Clears the caches, so the next read of Receipt, ReceiptDetails or
            // ReceiptSerialDetailHistorys queries again with the ids just set.
            _receipt = null;
            _receiptDetails = null;
            _receiptSerialDetailHistorys = null;
            _options = null;
        }

        /// <summary>
        /// 收货单头
        /// </summary>
        private receipt Receipt
        {
            get
            {
                if (_receipt == null)
                {
                    // Loaded once by the key _receiptId and reused until Reset.
                    _receipt = _crud.GetByID<receipt>(_receiptId);
                }
                return _receipt;
            }
        }

        /// <summary>
        /// 商品信息
        /// </summary>
        public sku SkuModel
        {
            get
            {
                if (_sku == null)
                {
                    // Keyed by owner and SKU id together.
                    _sku = _crud.GetByID<sku>(_ownerId, _skuId);
                }
                return _sku;
            }
        }

        /// <summary>
        /// 收货单订单行
        /// </summary>
        private List<receipt_detail> ReceiptDetails
        {
            get
            {
                if (_receiptDetails == null)
                {
                    // Every line of the receipt, narrowed to _skuId when one is set. Status is not
                    // filtered, so fully received lines are included in sums that use this list.
                    var defaultLambdaExpression = new DefaultLambdaExpression<receipt_detail>(n => n.RECEIPT_ID == _receiptId);
                    if (!string.IsNullOrWhiteSpace(_skuId))
                    {
                        defaultLambdaExpression.Append(n => n.SKU_ID == _skuId);
                    }
                    _receiptDetails = _crud.GetByQuery<receipt_detail>(defaultLambdaExpression.GetExpression());
                }
                return _receiptDetails;
            }
        }

        /// <summary>
        /// 序列号收货历史
        /// </summary>
        private List<receipt_serial_detail_history> ReceiptSerialDetailHistorys
        {
            get
            {
                if (_receiptSerialDetailHistorys == null)
                {
                    var defaultLambdaExpression = new DefaultLambdaExpression<receipt_serial_detail_history>(n => n.RECEIPT_ID == _receiptId);
                    if (!string.IsNullOrWhiteSpace(_skuId))
                    {
                        defaultLambdaExpression.Append(n => n.SKU_ID == _skuId);
                    }
                    // The serial filter uses _analyzeSerials as it stands when the list is first
                    // loaded, and the result is then cached. Example: receipt R, SKU S and serials
                    // [A, B] load the rows of R and S whose SERIAL_NO is A or B. With no serial
                    // list, every row of the receipt (and SKU) is loaded.
                    if (_analyzeSerials != null && _analyzeSerials.Count > 0)
                    {
                        defaultLambdaExpression.Contains(nameof(receipt_serial_detail_history.SERIAL_NO), _analyzeSerials);
                    }
                    _receiptSerialDetailHistorys = _crud.GetByQuery<receipt_serial_detail_history>(defaultLambdaExpression.GetExpression());
                }
                return _receiptSerialDetailHistorys;
            }
        }

        /// <summary>
        /// 扫描序列号: 为入库单该货品新建序列号收货历史; 允许重复扫描时略过已有的序列号, 否则已有即报错;
        /// 需要检查数量时, 扫描数不能超过待收数量
        /// </summary>
        public void ScanSerial(List<string> serialNos, string skuProperty)
        {
            // The scanned list becomes the shared serial list read by the history query, by both
            // checks and by BuildReceiptSerialDetailHistory.
            _analyzeSerials = serialNos;
            // Drops the cached history so the next read filters by these serials rather than by an
            // earlier list.
            _receiptSerialDetailHistorys = null;
            if (_isCanRepectScan)
            {
                // Example: history already holds A and B, and the scan is [A, B, C]. Only C
                // continues here. With the flag off, the same scan throws naming A and B, and
                // nothing is written.
                ExceptExistSerials();
            }
            else
            {
                CheckSerialHistoryExist();
            }
            // Runs after recorded serials are removed, so only serials still to be written count
            // against the open quantity.
            if (_isCheckScanQty)
            {
                CheckScanQty();
            }
            var histories = new List<receipt_serial_detail_history>();
            BuildReceiptSerialDetailHistory(histories, skuProperty);
            // All new rows go in one batch insert followed by one commit. A check that throws
            // above leaves nothing written.
            BatchCreate(histories);
        }

        /// <summary>
        /// 删除序列号历史
        /// </summary>
        /// <param name="analyzeSerials"></param>
        public void Delete(List<string> analyzeSerials)
        {
            _analyzeSerials = analyzeSerials;
            // Only serials already in Received status block the delete. The query is lazy and is
            // enumerated both by Count and by Join below.
            var receivedSerialNos = ReceiptSerialDetailHistorys.Where(n => n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.Received).Select(n => n.SERIAL_NO);
            if (receivedSerialNos.Count() > 0)
            {
                // Arguments fill the message as receipt id, SKU id, then the comma-joined received
                // serials.
                throw new BusinessException(string.Format(C.R("Processor_Serial_000025"), _receiptId, _skuId, string.Join(",", receivedSerialNos)));
            }
            //根据收货单头ID，序列号批量删除
            _crud.BatchDelete<receipt_serial_detail_history>(n => n.RECEIPT_ID == _receiptId && analyzeSerials.Contains(n.SERIAL_NO));
            // The delete condition above uses only the receipt id and the serial numbers, not SKU
            // or status.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        private List<receipt_serial_detail_history> Search(SearchParameters searchParameter)
        {
            // Materializes one page. GetSerialSkuGroupReceipt pages through all results by calling
            // this repeatedly.
            return _crud.GetByPage<receipt_serial_detail_history>(searchParameter).ToList();
        }

        private void ExceptExistSerials()
        {
            //防止重复的序列号
            List<string> successSerials = ReceiptSerialDetailHistorys.Select(n => n.SERIAL_NO).ToList();
            // Except also collapses repeated serials within the scan itself. Scanning [C, C, A]
            // with A already recorded leaves [C].
            _analyzeSerials = _analyzeSerials.Except(successSerials).ToList();
        }

        /// <summary>
        /// 构建序列号明细
        /// </summary>
        /// <param name="receiptSerialDetailHistory"></param>
        /// <param name="skuProperty"></param>
        /// <param name="serialDatas"></param>
        private void BuildReceiptSerialDetailHistory(List<receipt_serial_detail_history> receiptSerialDetailHistory, string skuProperty, List<ReceiptSerialDetailHistoryEditDTO> serialDatas = null)
        {
            // Needs a logged-in user, whose UserID fills CREATED_BY on every row built below.
            var user = UserContext.GetLoginUser();
            // Without a carton number, each serial counts as one unit. With one, PACK_QTY is the
            // SKU pack's quantity for pack level "3", read through SkuModel, and every row of the
            // scan gets that same value.
            var packQty = string.IsNullOrWhiteSpace(Options.CartonNumber) ? 1 : CommonMethod.GetPackQtyByPackLevel(_packDetailCrud, SkuModel.PACK_ID, "3");
            // One history row per serial, whatever PACK_QTY is.
            foreach (var serial in _analyzeSerials)
            {
                // Rows start as New and not EDI-synced, with their own GUID. SERIAL_QR_CODE takes
                // Options.FromSerialNo when it is set, otherwise the serial itself, and
                // RECEIPT_LINE_ID falls back to 0.
                var model = new receipt_serial_detail_history
                {
                    WH_ID = CommonMethod.GetWhGid(_unity),
                    SERIAL_NO = serial,
                    SKU_ID = _skuId,
                    IS_EDI_SYNC_FLG = "N",
                    RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.New,
                    SERIAL_GUID = CommonMethod.GenerateGUID(),
                    SKU_PROPERTY = skuProperty,
                    RECEIPT_ID = _receiptId,
                    OWNER_ID = _ownerId,
                    CARTON_NUMBER = Options.CartonNumber,
                    PACK_QTY = packQty,
                    SERIAL_QR_CODE = string.IsNullOrWhiteSpace(Options.FromSerialNo) ? serial : Options.FromSerialNo,
                    CREATED_BY = user.UserID,
                    CREATED_DATE = DateTime.Now,
                    RECEIPT_LINE_ID = _lineId ?? 0,
                };
                //来自数据库明细
                if (serialDatas != null && serialDatas.Any(f => f.SERIAL_NO == serial))
                {
                    // ScanSerial does not pass serialDatas, so this applies only when a caller
                    // supplies DTOs. The first DTO with the same serial number is then applied on
                    // top of the built row through Extend.
                    model.Extend<receipt_serial_detail_history, ReceiptSerialDetailHistoryEditDTO>(serialDatas.First(f => f.SERIAL_NO == serial));
                }
                receiptSerialDetailHistory.Add(model);
            }
        }

        /// <summary>
        /// 批量创建
        /// </summary>
        /// <param name="receiptSerialDetailHistory"></param>
        private void BatchCreate(List<receipt_serial_detail_history> receiptSerialDetailHistory)
        {
            // Each row passes through AutoFillModelData before the single batch insert.
            receiptSerialDetailHistory.ForEach(n =>
            {
                CommonMethod.AutoFillModelData(n, _unity);
            });
            //批量插入
            _crud.BatchInsert(receiptSerialDetailHistory.ToArray());
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 检查扫描的序列号数量
        /// </summary>
        private void CheckScanQty()
        {
            //重复扫描判断
            var expectedQty = ReceiptDetails.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);
            if (_analyzeSerials.Count > expectedQty)
            {
                // Message arguments are receipt, SKU, scanned count and open quantity.
                throw new BusinessException(string.Format(C.R("Processor_Serial_000026"), _receiptId, _skuId, _analyzeSerials.Count, expectedQty));
            }
        }

        /// <summary>
        /// 检查序列号收货历史存在性
        /// </summary>
        private void CheckSerialHistoryExist()
        {
            // Any recorded serial among the scanned ones for this receipt and SKU rejects the
            // whole scan, and all of them are listed in the message.
            var successSerials = ReceiptSerialDetailHistorys.Select(n => n.SERIAL_NO).ToList();
            if (successSerials.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000027"), _receiptId, _skuId, string.Join(",", successSerials)));
            }
        }

        /// <summary>
        /// Saves the serials and receives per receipt of the rows SetProcessData was given (with the
        /// SetReceivingMothed value): one SyncResult per receipt, N with the error when that receipt fails.
        /// </summary>
        public List<SyncResult> SaveReceiptSerialAndReceivingNew()
        {
            // Example: DTOs for receipts R1 and R2, where R2 fails, give [Y for R1, N for R2 with
            // its message]. R1 has already gone through its commits when R2 starts, so the later
            // failure does not undo it.
            var results = new List<SyncResult>();
            var all = _receiptSerialDetailHistoryEditDtos;
            // A null working list throws here, outside the per-receipt try, so no result list is
            // returned.
            foreach (var group in all.GroupBy(n => n.RECEIPT_ID))
            {
                try
                {
                    // Each pass narrows the working list to one receipt, so the inner save sees
                    // only that receipt's DTOs.
                    SetProcessData(group.ToList());
                    SaveReceiptSerialAndReceiving(receivingMothed);
                    results.Add(new SyncResult { IS_OK = "Y", DATA_ID = group.Key });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult { IS_OK = "N", DATA_ID = group.Key, ERROR_MSG = ex.Message });
                }
            }
            // Restores the full list before returning. The passes above have modified its DTOs in
            // place.
            SetProcessData(all);
            return results;
        }

        /// <summary>
        /// 保存序列号历史并收货
        /// </summary>
        /// <param name="receivingMothed"></param>
        /// <returns></returns>
        public List<ReceiptDetailHistoryEditDTO> SaveReceiptSerialAndReceiving(string receivingMothed)
        {
            // Pack quantity used for a line whose PACK_QTY is 0.
            int value = 1;
            {
                // Checks every serial in the working list against inventory under _ownerId and
                // _skuId from the first SetProcessData overload, not under each DTO's own owner
                // and SKU, so those values must already match the DTOs.
                ReceivingCheckInvSerial();

                var receiptids = _receiptSerialDetailHistoryEditDtos.Select(n => n.RECEIPT_ID).Distinct();
                // Only lines below Received status on the DTOs' receipts are candidates, narrowed
                // further by _skuId when it is set.
                var defa = new DefaultLambdaExpression<receipt_detail>(n => receiptids.Contains(n.RECEIPT_ID) && n.RECEIPT_STATUS_SC < ReceiptStatus.Received);
                if (!string.IsNullOrWhiteSpace(_skuId))
                {
                    defa.Append(n => n.SKU_ID == _skuId);
                }
                var receiptDetails = _crud.GetByQuery<receipt_detail>(defa.GetExpression());
                // With no open line, the whole save stops before anything is matched or written.
                if (!receiptDetails.Any())
                {
                    throw new BusinessException("没有需要处理的数据");
                }
                // Gives each DTO a RECEIPT_LINE_ID and fills its blank lot fields from its line.
                // The grouping below depends on those line ids, so this must run first.
                MatchReceiptDetail(receiptDetails);
                var releGGs = _receiptSerialDetailHistoryEditDtos.GroupBy(n => n.RECEIPT_ID);
                //处理序列号收货
                var serialProcessor = _unity.Resolve<ReceivingProcessor>();
                var para = new ReceivingParameter() { IsReceiptDateOverCurrentDate = true };
                // The remark text passed to the processor depends on whether the method is
                // "Import"; the other two arguments are fixed for every call.
                serialProcessor.SetPara(false, para, receivingMothed == "Import" ? C.R("Processor_Serial_000028") : C.R("Processor_Serial_000029"));
                // Resolved once and passed to every AutoAddQcOrPutaway call below.
                var whcodes = _unity.Resolve<WHConfigQueryDTO>();

                // Returns each history's existing GUID, the one BuildReceiptDetailEditDto assigned
                // and stored as RDH_GUID on its serials. SaveReceiptSerialDetail finds each
                // history again by that GUID.
                serialProcessor.SetGenerateGUIDFunc(history => history.GUID);

                var processReceiptIds = new List<string>();
                var rdhList = new List<ReceiptDetailHistoryEditDTO>();
                foreach (var receiptdetail in releGGs)
                {
                    // One pass per receipt line: the serials matched to a line are turned into
                    // histories and run through the processor together.
                    foreach (var detailline in receiptdetail.GroupBy(n => n.RECEIPT_LINE_ID).ToDictionary(n => n.Key, n => n.ToList()))
                    {
                        // Each DTO needs a line id that matched an open line. Otherwise rd is
                        // null, and reading rd.PACK_QTY below throws.
                        var rd = receiptDetails.FirstOrDefault(c => c.RECEIPT_ID.Equals(receiptdetail.Key) && c.LINE_ID.Equals(detailline.Key));
                        serialProcessor.SetProcessData(rd);
                        var serialdetailhistory = detailline.Value;
                        // Example: a line PACK_QTY of 0 counts as 1, so 3 serials with one
                        // attribute set become a single history with RECEIVED_QTY 3. With PACK_QTY
                        // 6, 12 such serials become RECEIVED_QTY 2.
                        var hisList = BuildReceiptDetailEditDto(serialdetailhistory, rd.PACK_QTY == 0 ? value : rd.PACK_QTY);
                        serialProcessor.Exceute(hisList);

                        // Runs after Exceute and copies LOC, LOT and KEY_LOT from hisList onto the
                        // serials, so it sees the values hisList holds once the processor is done.
                        // No wrap is passed, so it also commits for each line.
                        SaveReceiptSerialDetail(detailline.Value, hisList, receivingMothed);

                        processReceiptIds.AddRange(hisList.Select(p => p.SKU_ID).ToList());
                        rdhList.AddRange(hisList);
                    }
                }
                // A final commit after all lines. QC and putaway below start only after it.
                _unitofWork.Commit(true);
                //处理后续流程，包括了质检和上架
                var inboundService = _unity.Resolve<InboundFunction>();
                // QC or putaway is started once per receipt. A failure there is only logged, the
                // receiving already committed stays, and the histories are still returned.
                if (rdhList.Count > 0)
                {
                    foreach (var item in rdhList.GroupBy(n => n.RECEIPT_ID))
                    {
                        try
                        {
                            // The receipt's histories are mapped into a new receipt_detail_history
                            // list for this call.
                            inboundService.AutoAddQcOrPutaway(item.Key, "", "", WmsAutoMapper.Mapper.Map(item, new List<receipt_detail_history>()), null, "RECEIVING", whcodes);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo(string.Format(C.R("Processor_Serial_000030"), item.Key, ex.Message));
                        }
                    }
                }
                return rdhList;
            }
        }

        /// <summary>
        /// Same uniqueness check as ReceivingCheckInvSerial, but grouped by each DTO's own owner
        /// and SKU, so each group is checked under its own owner and SKU.
        /// </summary>
        void ReceivingCheckInvSerial2()
        {
            var releGs = _receiptSerialDetailHistoryEditDtos.GroupBy(g => new { g.OWNER_ID, g.SKU_ID });
            foreach (var releG in releGs)
            {
                //检查序列号是否已经存在
                _invSerialService.SetSerialsProcessData(releG.Select(s => s.SERIAL_NO).ToList(), releG.Key.OWNER_ID, releG.Key.SKU_ID);
                _invSerialService.CheckInvSerialUnique(InvSerialStatus.New);
            }
        }

        /// <summary>
        /// Matches DTOs to open lines through v_receipt_detail_list, taking the line fields from
        /// the view rows. Every DTO's SKU must have an open line on the DTOs' receipts, else the
        /// call throws naming the missing SKUs. IS_EDI_SYNC_FLG serves as a matched marker during
        /// the pass and goes back to "N" for all DTOs at the end.
        /// </summary>
        private void MatchReceiptDetail()
        {
            var receiptids = _receiptSerialDetailHistoryEditDtos.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var skuIds = _receiptSerialDetailHistoryEditDtos.Select(s => s.SKU_ID).Distinct().ToList();
            // Receipt ids and SKU ids are filtered separately. A row of receipt R1 with a SKU that
            // only R2's DTOs carry is returned as well, and its group later finds no DTOs.
            var v_details = _crud.GetByQuery<v_receipt_detail_list>(n => receiptids.Contains(n.RECEIPT_ID) && skuIds.Contains(n.SKU_ID) && n.RECEIPT_STATUS_SC < ReceiptStatus.Received, true, true);

            var receiptDetailSkus = v_details.Select(s => s.SKU_ID).Distinct().ToList();
            var skus = skuIds.Where(a => !receiptDetailSkus.Contains(a)).ToList();
            if (skus.Any())
            {
                throw new BusinessException("货品:" + string.Join(",", skus.ToArray()) + "在订单明细中不存在或已收货完成");
            }

            // Groups come from the view, so a receipt and SKU pair without DTOs is skipped by the
            // check below.
            foreach (var releG in v_details.GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID }))
            {
                var skuId = releG.Key.SKU_ID;
                var receiptId = releG.Key.RECEIPT_ID;
                var serialdetailhistory = _receiptSerialDetailHistoryEditDtos.Where(n => n.SKU_ID.Equals(skuId) && n.RECEIPT_ID.Equals(receiptId)).ToList();
                if (serialdetailhistory.Any())
                {
                    // The open quantity of all lines of the pair must cover the DTOs' quantity, or
                    // the call throws before this pair's DTOs are matched.
                    var expectqty = releG.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);
                    // A PACK_QTY of 0 counts as one unit: DTOs with 0, 0 and 5 need 7.
                    var reqty = serialdetailhistory.Sum(n => n.PACK_QTY == 0 ? 1 : n.PACK_QTY);
                    if (expectqty < reqty)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000032"), skuId, expectqty, reqty));
                    }
                    foreach (var rn in releG)
                    {
                        //根据明细匹配序列号数据
                        decimal check = CommonMethod.GetDecReduce(new decimal?[] { rn.EXPECTED_QTY.Value, rn.RECEIVED_QTY.Value, rn.REJECTED_QTY });
                        // Snapshot of the DTOs not yet matched, taken per line, so DTOs matched to
                        // an earlier line are skipped.
                        foreach (var item in serialdetailhistory.Where(n => "Y" != n.IS_EDI_SYNC_FLG).ToList())
                        {
                            // Greedy fill: a DTO is taken when it fits in what is left. Example:
                            // room 5 with DTOs of 3, 3 and 2 takes the first 3, skips the second,
                            // takes the 2 and stops at 0. Lot fields already set on the DTO are
                            // kept; blank ones come from the line.
                            if (item.PACK_QTY <= check)
                            {
                                item.RECEIPT_LINE_ID = rn.LINE_ID;
                                item.SKU_NAME = rn.SKU_NAME;
                                item.PACK_ID = rn.PACK_ID;
                                item.UOM_ID = rn.UOM_ID;
                                item.EA_UOM_ID = rn.EA_UOM_ID;
                                item.LOT_ATTR01 = string.IsNullOrWhiteSpace(item.LOT_ATTR01) ? rn.LOT_ATTR01 : item.LOT_ATTR01;
                                item.LOT_ATTR02 = string.IsNullOrWhiteSpace(item.LOT_ATTR02) ? rn.LOT_ATTR02 : item.LOT_ATTR02;
                                item.LOT_ATTR03 = string.IsNullOrWhiteSpace(item.LOT_ATTR03) ? rn.LOT_ATTR03 : item.LOT_ATTR03;
                                item.LOT_ATTR04 = string.IsNullOrWhiteSpace(item.LOT_ATTR04) ? rn.LOT_ATTR04 : item.LOT_ATTR04;
                                item.LOT_ATTR05 = string.IsNullOrWhiteSpace(item.LOT_ATTR05) ? rn.LOT_ATTR05 : item.LOT_ATTR05;
                                item.LOT_ATTR06 = string.IsNullOrWhiteSpace(item.LOT_ATTR06) ? rn.LOT_ATTR06 : item.LOT_ATTR06;
                                item.LOT_ATTR07 = string.IsNullOrWhiteSpace(item.LOT_ATTR07) ? rn.LOT_ATTR07 : item.LOT_ATTR07;
                                item.LOT_ATTR08 = string.IsNullOrWhiteSpace(item.LOT_ATTR08) ? rn.LOT_ATTR08 : item.LOT_ATTR08;
                                item.LOT_ATTR09 = string.IsNullOrWhiteSpace(item.LOT_ATTR09) ? rn.LOT_ATTR09 : item.LOT_ATTR09;
                                item.LOT_ATTR10 = string.IsNullOrWhiteSpace(item.LOT_ATTR10) ? rn.LOT_ATTR10 : item.LOT_ATTR10;
                                item.LOT_ATTR11 = string.IsNullOrWhiteSpace(item.LOT_ATTR11) ? rn.LOT_ATTR11 : item.LOT_ATTR11;
                                item.LOT_ATTR12 = string.IsNullOrWhiteSpace(item.LOT_ATTR12) ? rn.LOT_ATTR12 : item.LOT_ATTR12;
                                item.LOT_ATTR13 = string.IsNullOrWhiteSpace(item.LOT_ATTR13) ? rn.LOT_ATTR13 : item.LOT_ATTR13;
                                item.LOT_ATTR14 = string.IsNullOrWhiteSpace(item.LOT_ATTR14) ? rn.LOT_ATTR14 : item.LOT_ATTR14;
                                item.LOT_ATTR15 = string.IsNullOrWhiteSpace(item.LOT_ATTR15) ? rn.LOT_ATTR15 : item.LOT_ATTR15;
                                item.LOT_ATTR16 = string.IsNullOrWhiteSpace(item.LOT_ATTR16) ? rn.LOT_ATTR16 : item.LOT_ATTR16;
                                item.LOT_ATTR17 = string.IsNullOrWhiteSpace(item.LOT_ATTR17) ? rn.LOT_ATTR17 : item.LOT_ATTR17;
                                item.LOT_ATTR18 = string.IsNullOrWhiteSpace(item.LOT_ATTR18) ? rn.LOT_ATTR18 : item.LOT_ATTR18;
                                item.LOT_ATTR19 = string.IsNullOrWhiteSpace(item.LOT_ATTR19) ? rn.LOT_ATTR19 : item.LOT_ATTR19;
                                item.LOT_ATTR20 = string.IsNullOrWhiteSpace(item.LOT_ATTR20) ? rn.LOT_ATTR20 : item.LOT_ATTR20;
                                item.LOT_ATTR21 = string.IsNullOrWhiteSpace(item.LOT_ATTR21) ? rn.LOT_ATTR21 : item.LOT_ATTR21;
                                item.LOT_ATTR22 = string.IsNullOrWhiteSpace(item.LOT_ATTR22) ? rn.LOT_ATTR22 : item.LOT_ATTR22;
                                item.LOT_ATTR23 = string.IsNullOrWhiteSpace(item.LOT_ATTR23) ? rn.LOT_ATTR23 : item.LOT_ATTR23;
                                item.LOT_ATTR24 = string.IsNullOrWhiteSpace(item.LOT_ATTR24) ? rn.LOT_ATTR24 : item.LOT_ATTR24;
                                item.LOT_ATTR25 = string.IsNullOrWhiteSpace(item.LOT_ATTR25) ? rn.LOT_ATTR25 : item.LOT_ATTR25;
                                // Attributes 26 to 30 are filled only when null, not when blank,
                                // unlike the string attributes above.
                                item.LOT_ATTR26 = item.LOT_ATTR26 == null ? rn.LOT_ATTR26 : item.LOT_ATTR26;
                                item.LOT_ATTR27 = item.LOT_ATTR27 == null ? rn.LOT_ATTR27 : item.LOT_ATTR27;
                                item.LOT_ATTR28 = item.LOT_ATTR28 == null ? rn.LOT_ATTR28 : item.LOT_ATTR28;
                                item.LOT_ATTR29 = item.LOT_ATTR29 == null ? rn.LOT_ATTR29 : item.LOT_ATTR29;
                                item.LOT_ATTR30 = item.LOT_ATTR30 == null ? rn.LOT_ATTR30 : item.LOT_ATTR30;
                                item.FACTORY_CODE = string.IsNullOrWhiteSpace(item.FACTORY_CODE) ? rn.FACTORY_CODE : item.FACTORY_CODE;
                                item.STORAGE_LOCATION = string.IsNullOrWhiteSpace(item.STORAGE_LOCATION) ? rn.STORAGE_LOCATION : item.STORAGE_LOCATION;

                                // A DateTime.MinValue date is treated like a missing one and
                                // replaced by the line's date.
                                item.EXPIRE_DATE = (item.EXPIRE_DATE == null || item.EXPIRE_DATE == DateTime.MinValue) ? rn.EXPIRE_DATE : item.EXPIRE_DATE;
                                item.EXTERNAL_LOT = string.IsNullOrWhiteSpace(item.EXTERNAL_LOT) ? rn.EXTERNAL_LOT : item.EXTERNAL_LOT;
                                item.PRODUCE_DATE = (item.PRODUCE_DATE == null || item.PRODUCE_DATE == DateTime.MinValue) ? rn.PRODUCE_DATE : item.PRODUCE_DATE;
                                item.SKU_PROPERTY = string.IsNullOrWhiteSpace(item.SKU_PROPERTY) ? rn.SKU_PROPERTY : item.SKU_PROPERTY;

                                // Marks the DTO as matched for the rest of this pass.
                                item.IS_EDI_SYNC_FLG = "Y";

                                // A null PACK_QTY lowers the room by 0.
                                check -= item.PACK_QTY.GetValueOrDefault();
                                if (check == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // Stops walking lines once every DTO of this pair is matched.
                        if (!serialdetailhistory.Any(n => "Y" != n.IS_EDI_SYNC_FLG))
                        {
                            break;
                        }
                    }
                    //全部传入的数据都已匹配成功
                    if (_receiptSerialDetailHistoryEditDtos.All(n => !string.IsNullOrEmpty(n.IS_EDI_SYNC_FLG) && "Y" == n.IS_EDI_SYNC_FLG))
                    {
                        // Ends the whole pass once every DTO in the list, not just this pair's, is
                        // matched.
                        break;
                    }
                }
            }
            // Matched or not, every DTO leaves with IS_EDI_SYNC_FLG "N". A DTO that came in with
            // "Y" was treated as already matched and got no line.
            _receiptSerialDetailHistoryEditDtos.ForEach(n => n.IS_EDI_SYNC_FLG = "N");
        }

        private void ReceivingCheckInvSerial()
        {
            //检查序列号是否已经存在
            var serialNos = _receiptSerialDetailHistoryEditDtos.Select(n => n.SERIAL_NO);
            // All working serials are loaded under the single owner and SKU, then checked against
            // inventory serials in status New.
            _invSerialService.SetSerialsProcessData(serialNos.ToList(), _ownerId, _skuId);
            _invSerialService.CheckInvSerialUnique(InvSerialStatus.New);
        }


        /// <summary>
        /// 检查序列号收货量是否和序列号存在
        /// </summary>
        /// <param name="rdhs"></param>
        /// <param name="serialNos"></param>

        private void CheckSerialQty(List<receipt_detail_history> rdhs, List<string> serialNos)
        {
            // Example: histories receiving 2 and 3 need exactly 5 serials, so 4 or 6 throw. A null
            // RECEIVED_QTY adds nothing to the sum.
            var qty = rdhs.Sum(n => n.RECEIVED_QTY);
            if (qty != serialNos.Count)
            {
                throw new BusinessException(C.R($"序列号数量[{serialNos.Count}]和收货量不符合[{rdhs.Sum(n => n.RECEIVED_QTY)}]]"));
            }
        }

        /// <summary>
        /// 检查序列号在序列号库存表中是否已经存在
        /// </summary>
        /// <param name="serialNos"></param>
        private void CheckInvSerialAlreadyExist(List<string> serialNos)
        {
            // Only inventory serials in status New block receiving; serials in any other status
            // pass this check.
            var invSerials = _crud.GetByQuery<inv_serial>(n => serialNos.Contains(n.SERIAL_NO) && n.SERIAL_STATUS.Equals(InvSerialStatus.New));
            if (invSerials.Any())
            {
                throw new BusinessException("序列号[" + string.Join(",", invSerials.Select(n => n.SERIAL_NO)) + "]在序列号库存表中已经存在,不允许收货]");
            }
        }

        /// <summary>
        /// 检查对应收货单的序列号在收货序列号表中是否存在
        /// </summary>
        /// <param name="serialNos"></param>
        /// <param name="receiptSerialDetailHistorys"></param>
        private void CheckReceiptSerials(List<string> serialNos, List<receipt_serial_detail_history> receiptSerialDetailHistorys)
        {
            // Compares counts only. The message lists the serials that have no matching history
            // row.
            if (serialNos.Count != receiptSerialDetailHistorys.Count)
            {
                //secial:该序列号  没有扫描,或没有使用该商品 ,不能进行收货操作！
                var currserials = serialNos.Except(receiptSerialDetailHistorys.Select(n => n.SERIAL_NO)).ToList();
                throw new BusinessException(C.R("序列号[" + string.Join(",", currserials) + "]还未扫描,不允许收货]"));
            }
        }
        /// <summary>
        /// Matching used by SaveReceiptSerialAndReceiving. It groups the given lines by receipt and
        /// SKU, takes line id, name, pack and units from the receipt_detail row, and lot defaults
        /// from the matching v_receipt_detail_list row. It does not throw for SKUs without lines;
        /// their DTOs stay unmatched.
        /// </summary>
        public void MatchReceiptDetail(List<receipt_detail> receiptDetails)
        {
            var receiptids = receiptDetails.Select(n => n.RECEIPT_ID).Distinct();
            // Needs one view row per passed line. First below throws InvalidOperationException if
            // a line's view row is missing.
            var v_details = _crud.GetByQuery<v_receipt_detail_list>(n => receiptids.Contains(n.RECEIPT_ID) && n.RECEIPT_STATUS_SC < ReceiptStatus.Received);

            foreach (var releG in receiptDetails.GroupBy(g => new { g.RECEIPT_ID, g.SKU_ID }))
            {
                var skuId = releG.Key.SKU_ID;
                var receiptId = releG.Key.RECEIPT_ID;
                var serialdetailhistory = _receiptSerialDetailHistoryEditDtos.Where(n => n.SKU_ID.Equals(skuId) && n.RECEIPT_ID.Equals(receiptId)).ToList();
                if (serialdetailhistory.Any())
                {
                    //检查 serialdetailhistory  受否存在问题数据了？
                    var expectqty = releG.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);
                    // The open quantity over the pair's lines must cover the DTOs' total, with a
                    // PACK_QTY of 0 counting as one, or the call throws before any DTO of the pair
                    // is matched.
                    var reqty = serialdetailhistory.Sum(n => n.PACK_QTY == 0 ? 1 : n.PACK_QTY);
                    if (expectqty < reqty)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000032"), skuId, expectqty, reqty));
                    }
                    foreach (var detail in releG)
                    {
                        //根据明细匹配序列号数据
                        var rn = v_details.First(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);
                        // Example: expected 10, received 4 and rejected 1 leave 5 units of room on
                        // this line. .Value throws if expected or received is null.
                        decimal? check = detail.EXPECTED_QTY.Value - detail.RECEIVED_QTY.Value - detail.REJECTED_QTY;
                        foreach (var item in serialdetailhistory.Where(n => "Y" != n.IS_EDI_SYNC_FLG).ToList())
                        {
                            // Written as a plain comparison so that a null PACK_QTY, or a null
                            // remaining amount, skips the serial.
                            if (item.PACK_QTY <= check)
                            {
                                // The line's own fields come from the receipt_detail row; the lot
                                // defaults below come from the view row rn.
                                item.RECEIPT_LINE_ID = detail.LINE_ID;
                                item.SKU_NAME = detail.SKU_NAME;
                                item.PACK_ID = detail.PACK_ID;
                                item.UOM_ID = detail.UOM_ID;
                                item.EA_UOM_ID = detail.EA_UOM_ID;
                                item.LOT_ATTR01 = string.IsNullOrWhiteSpace(item.LOT_ATTR01) ? rn.LOT_ATTR01 : item.LOT_ATTR01;
                                item.LOT_ATTR02 = string.IsNullOrWhiteSpace(item.LOT_ATTR02) ? rn.LOT_ATTR02 : item.LOT_ATTR02;
                                item.LOT_ATTR03 = string.IsNullOrWhiteSpace(item.LOT_ATTR03) ? rn.LOT_ATTR03 : item.LOT_ATTR03;
                                item.LOT_ATTR04 = string.IsNullOrWhiteSpace(item.LOT_ATTR04) ? rn.LOT_ATTR04 : item.LOT_ATTR04;
                                item.LOT_ATTR05 = string.IsNullOrWhiteSpace(item.LOT_ATTR05) ? rn.LOT_ATTR05 : item.LOT_ATTR05;
                                item.LOT_ATTR06 = string.IsNullOrWhiteSpace(item.LOT_ATTR06) ? rn.LOT_ATTR06 : item.LOT_ATTR06;
                                item.LOT_ATTR07 = string.IsNullOrWhiteSpace(item.LOT_ATTR07) ? rn.LOT_ATTR07 : item.LOT_ATTR07;
                                item.LOT_ATTR08 = string.IsNullOrWhiteSpace(item.LOT_ATTR08) ? rn.LOT_ATTR08 : item.LOT_ATTR08;
                                item.LOT_ATTR09 = string.IsNullOrWhiteSpace(item.LOT_ATTR09) ? rn.LOT_ATTR09 : item.LOT_ATTR09;
                                item.LOT_ATTR10 = string.IsNullOrWhiteSpace(item.LOT_ATTR10) ? rn.LOT_ATTR10 : item.LOT_ATTR10;
                                item.LOT_ATTR11 = string.IsNullOrWhiteSpace(item.LOT_ATTR11) ? rn.LOT_ATTR11 : item.LOT_ATTR11;
                                item.LOT_ATTR12 = string.IsNullOrWhiteSpace(item.LOT_ATTR12) ? rn.LOT_ATTR12 : item.LOT_ATTR12;
                                item.LOT_ATTR13 = string.IsNullOrWhiteSpace(item.LOT_ATTR13) ? rn.LOT_ATTR13 : item.LOT_ATTR13;
                                item.LOT_ATTR14 = string.IsNullOrWhiteSpace(item.LOT_ATTR14) ? rn.LOT_ATTR14 : item.LOT_ATTR14;
                                item.LOT_ATTR15 = string.IsNullOrWhiteSpace(item.LOT_ATTR15) ? rn.LOT_ATTR15 : item.LOT_ATTR15;
                                item.LOT_ATTR16 = string.IsNullOrWhiteSpace(item.LOT_ATTR16) ? rn.LOT_ATTR16 : item.LOT_ATTR16;
                                item.LOT_ATTR17 = string.IsNullOrWhiteSpace(item.LOT_ATTR17) ? rn.LOT_ATTR17 : item.LOT_ATTR17;
                                item.LOT_ATTR18 = string.IsNullOrWhiteSpace(item.LOT_ATTR18) ? rn.LOT_ATTR18 : item.LOT_ATTR18;
                                item.LOT_ATTR19 = string.IsNullOrWhiteSpace(item.LOT_ATTR19) ? rn.LOT_ATTR19 : item.LOT_ATTR19;
                                item.LOT_ATTR20 = string.IsNullOrWhiteSpace(item.LOT_ATTR20) ? rn.LOT_ATTR20 : item.LOT_ATTR20;
                                item.LOT_ATTR21 = string.IsNullOrWhiteSpace(item.LOT_ATTR21) ? rn.LOT_ATTR21 : item.LOT_ATTR21;
                                item.LOT_ATTR22 = string.IsNullOrWhiteSpace(item.LOT_ATTR22) ? rn.LOT_ATTR22 : item.LOT_ATTR22;
                                item.LOT_ATTR23 = string.IsNullOrWhiteSpace(item.LOT_ATTR23) ? rn.LOT_ATTR23 : item.LOT_ATTR23;
                                item.LOT_ATTR24 = string.IsNullOrWhiteSpace(item.LOT_ATTR24) ? rn.LOT_ATTR24 : item.LOT_ATTR24;
                                item.LOT_ATTR25 = string.IsNullOrWhiteSpace(item.LOT_ATTR25) ? rn.LOT_ATTR25 : item.LOT_ATTR25;
                                item.LOT_ATTR26 = item.LOT_ATTR26 == null ? rn.LOT_ATTR26 : item.LOT_ATTR26;
                                item.LOT_ATTR27 = item.LOT_ATTR27 == null ? rn.LOT_ATTR27 : item.LOT_ATTR27;
                                item.LOT_ATTR28 = item.LOT_ATTR28 == null ? rn.LOT_ATTR28 : item.LOT_ATTR28;
                                item.LOT_ATTR29 = item.LOT_ATTR29 == null ? rn.LOT_ATTR29 : item.LOT_ATTR29;
                                item.LOT_ATTR30 = item.LOT_ATTR30 == null ? rn.LOT_ATTR30 : item.LOT_ATTR30;
                                item.FACTORY_CODE = string.IsNullOrWhiteSpace(item.FACTORY_CODE) ? rn.FACTORY_CODE : item.FACTORY_CODE;
                                item.STORAGE_LOCATION = string.IsNullOrWhiteSpace(item.STORAGE_LOCATION) ? rn.STORAGE_LOCATION : item.STORAGE_LOCATION;

                                item.EXPIRE_DATE = (item.EXPIRE_DATE == null || item.EXPIRE_DATE == DateTime.MinValue) ? rn.EXPIRE_DATE : item.EXPIRE_DATE;
                                item.EXTERNAL_LOT = string.IsNullOrWhiteSpace(item.EXTERNAL_LOT) ? rn.EXTERNAL_LOT : item.EXTERNAL_LOT;
                                item.PRODUCE_DATE = (item.PRODUCE_DATE == null || item.PRODUCE_DATE == DateTime.MinValue) ? rn.PRODUCE_DATE : item.PRODUCE_DATE;
                                item.SKU_PROPERTY = string.IsNullOrWhiteSpace(item.SKU_PROPERTY) ? rn.SKU_PROPERTY : item.SKU_PROPERTY;

                                item.IS_EDI_SYNC_FLG = "Y";

                                // PACK_QTY cannot be null here after the comparison above, so the
                                // room drops by exactly that amount.
                                check -= item.PACK_QTY;
                                if (check == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // Stops at the first line after which every DTO of this pair is matched;
                        // later lines of the pair are left alone.
                        if (!serialdetailhistory.Any(n => "Y" != n.IS_EDI_SYNC_FLG))
                        {
                            break;
                        }
                    }
                    //全部传入的数据都已匹配成功
                    if (_receiptSerialDetailHistoryEditDtos.All(n => !string.IsNullOrEmpty(n.IS_EDI_SYNC_FLG) && "Y" == n.IS_EDI_SYNC_FLG))
                    {
                        // Ends the pass once all DTOs across receipts are matched.
                        break;
                    }
                }
            }
            // Clears the marker, so it does not carry over into the save step that follows.
            _receiptSerialDetailHistoryEditDtos.ForEach(n => n.IS_EDI_SYNC_FLG = "N");
        }
        /// <summary>
        /// 保存序列号收货
        /// </summary>
        /// <param name="objectList"></param>
        /// <param name="hisList"></param>
        /// <param name="receivingMothed"></param>
        /// <param name="unitOfWorkWrap"></param>
        private void SaveReceiptSerialDetail(List<ReceiptSerialDetailHistoryEditDTO> objectList, List<ReceiptDetailHistoryEditDTO> hisList, string receivingMothed, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            // Writes the serial rows of one receipt line. Each DTO takes location and lot values
            // from the history it was grouped into and becomes a history entity. The history rows
            // are then inserted or updated, and one inv_serial row per entity is inserted.
            List<inv_serial> serials = new List<inv_serial>();
            List<receipt_serial_detail_history> CrudlistData = new List<receipt_serial_detail_history> { };


            //准备批量更新的序列号
            foreach (var tempRdhGuid in objectList.GroupBy(n => n.RDH_GUID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                ReceiptDetailHistoryEditDTO tempHis = hisList.FirstOrDefault(n => n.GUID.Equals(tempRdhGuid.Key));
                objectList.Where(n => n.RDH_GUID.Equals(tempRdhGuid.Key)).ToList().ForEach(n =>
                {
                    n.LOC = tempHis.LOC;
                    n.LOT = tempHis.LOT;
                    n.KEY_LOT = tempHis.KEY_LOT;
                    n.RECEIPT_SERIAL_STATUS = 30;
                    CommonMethod.AutoFillModelData(n, _unity);
                });

            }
            // Maps into the empty list, giving one entity per DTO in the same order.
            WmsAutoMapper.Mapper.Map<List<ReceiptSerialDetailHistoryEditDTO>, List<receipt_serial_detail_history>>(objectList, CrudlistData);

            CrudlistData.ForEach(n => n.WH_ID = CommonMethod.GetWhGid(_unity));

            // For imports and receiving without scanned history no rows exist yet, so they are
            // inserted, through the wrap when one is passed.
            if (receivingMothed == "Import" || receivingMothed == "NoSerialHistoryReceiving")
            {
                if (unitOfWorkWrap != null)
                {
                    unitOfWorkWrap.Insert(CrudlistData);
                }
                else
                {
                    _crud.BatchInsert(CrudlistData.ToArray());
                }
            }
            else
            {
                // Otherwise scanned rows are looked up by SERIAL_GUID and overwritten from their
                // DTOs. A DTO whose SERIAL_GUID matches no row writes no history.
                var guidList = objectList.Select(h => h.SERIAL_GUID);
                foreach (var item in _crud.GetByQuery<receipt_serial_detail_history>(r => guidList.Contains(r.SERIAL_GUID)))
                {
                    var entity = objectList.First(n => n.SERIAL_GUID.Equals(item.SERIAL_GUID));
                    WmsAutoMapper.Mapper.Map(entity, item);
                    item.WH_ID = CommonMethod.GetWhGid(_unity);
                    _crud.Update(item);
                }
            }



            //1：准备插入或更新的序列号

            WmsAutoMapper.Mapper.Map(CrudlistData, serials);
            // The inv_serial rows are built from the mapped entities in both branches. SERIAL_FROM
            // is chosen the same way as the processor remark, and FROM_SERIAL_NO comes from
            // Options.
            serials.ForEach(n =>
            {
                n.WH_ID = CommonMethod.GetWhGid(_unity);
                n.SERIAL_STATUS = CommonStatus.New;
                n.SERIAL_FROM = receivingMothed == "Import" ? C.R("Processor_Serial_000028") : C.R("Processor_Serial_000029");

                n.FROM_SERIAL_NO = Options.FromSerialNo;

            });


            #region 如果inv_serial表的插入与收货历史的插入方式不一样，可以使用以下方式

            if (unitOfWorkWrap != null)
            {
                unitOfWorkWrap.Insert(serials);
            }
            else
            {
                _crud.BatchInsert(serials.ToArray());
            }

            #endregion

            // With a wrap, this method does not commit.
            if (unitOfWorkWrap == null) { _unitofWork.Commit(true); }
        }

        /// <summary>
        /// 收货
        /// 1：序列号收货时，已经确认序列号存在
        /// </summary>
        /// <param name="rdhs"></param>
        /// <param name="serialNos"></param>
        public void Receiving(List<receipt_detail_history> rdhs, List<string> serialNos)
        {
            // Null or empty input returns without touching anything.
            if (rdhs == null || rdhs.Count == 0 || serialNos == null || serialNos.Count == 0)
            {
                return;
            }
            //这里传入的所有序列号和商品必须都是一样的，如果做转换处理的话，必须在调用方法前进行
            //检查序列号收货量是否和序列号数量一致
            CheckSerialQty(rdhs, serialNos);
            //检查序列号在库存表中是否存在
            CheckInvSerialAlreadyExist(serialNos);


            List<inv_serial> serials = new List<inv_serial>();
            var user = UserContext.GetLoginUser();
            //检查序列号在收货序列表中是否存在
            var receiptSerialDetailHistorys = _crud.GetByQuery<receipt_serial_detail_history>(n => serialNos.Contains(n.SERIAL_NO) && n.RECEIPT_ID == _receiptId && n.RECEIPT_SERIAL_STATUS == CommonStatus.New && n.CREATED_BY == user.UserID);
            CheckReceiptSerials(serialNos, receiptSerialDetailHistorys);
            //这里只会执行一次。根据收货历史和序列号取对应的收货序列历史
            //构建对应的并保存
            List<receipt_serial_detail_history> receiptSerialRightData = new List<receipt_serial_detail_history>();
            foreach (var rdh in rdhs)
            {
                // RECEIVED_QTY is cut to an integer, so 2.5 takes 2 serials.
                var qty = (int)rdh.RECEIVED_QTY.GetValueOrDefault();
                //准备对应数量的序列号检查
                var takeSerials = receiptSerialDetailHistorys.Take(qty).ToArray(); ;
                receiptSerialRightData.AddRange(takeSerials);
                receiptSerialDetailHistorys.RemoveAll(takeSerials);
                foreach (var item in takeSerials)
                {
                    // Each taken row gets the history's fields through Extend, then its own
                    // warehouse, its link to the history and Received status.
                    item.Extend(rdh, string.Empty);
                    //序列号库存自己的仓库
                    item.WH_ID = CommonMethod.GetWhGid(_unity);
                    //如果是来自入库记录的
                    item.RDH_GUID = rdh.GUID;
                    item.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.Received;
                }
            }
            //序列号库存
            WmsAutoMapper.Mapper.Map(receiptSerialRightData, serials);
            serials.ForEach(n =>
            {
                n.WH_ID = CommonMethod.GetWhGid(_unity);
                n.SERIAL_STATUS = CommonStatus.New;
                n.SERIAL_FROM = _from;
            });
            _crud.BatchInsert(serials.ToArray());
            //序列号收货历史
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 收货序列号
        /// </summary>
        /// <param name="serialHistory"></param>
        public void ReceivingSerial(ReceiptSerialDetailHistoryEditDTO serialHistory, decimal caseQty = 1)
        {
            // Needs SetParam first: a null row fails CheckExist, and a received one fails
            // CheckStatus. Both messages read the first of _analyzeSerials, so ScanSerial or
            // Delete must have set a non-empty list.
            CheckExist();
            CheckStatus();
            // The DTO is mapped onto the entity given to SetParam itself, which is then marked
            // Received.
            WmsAutoMapper.Mapper.Map(serialHistory, _receiptSerialDetailHistory);
            _receiptSerialDetailHistory.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.Received;
            CommonMethod.AutoFillModelData(_receiptSerialDetailHistory, _unity);

            //序列库存
            var newInvSerial = new inv_serial();
            // The inventory serial is mapped from the updated history entity.
            newInvSerial = WmsAutoMapper.Mapper.Map(_receiptSerialDetailHistory, newInvSerial);
            newInvSerial.SERIAL_STATUS = CommonStatus.New;
            newInvSerial.SERIAL_FROM = C.R("Processor_Serial_000029");
            // A caseQty of 0 is stored as 1.
            newInvSerial.PACK_QTY = caseQty == 0 ? 1 : caseQty;
            _crud.Insert(newInvSerial);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 设置参数值
        /// </summary>
        /// <param name="receiptSerialDetailHistory"></param>
        public void SetParam(receipt_serial_detail_history receiptSerialDetailHistory)
        {
            _receiptSerialDetailHistory = receiptSerialDetailHistory;
        }

        /// <summary>
        /// 检查存在性
        /// </summary>
        private void CheckExist()
        {
            //检查是否存在了
            if (_receiptSerialDetailHistory == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000033"), _ownerId, _skuId, _analyzeSerials.First()));
            }
        }

        private void CheckStatus()
        {
            if (_receiptSerialDetailHistory.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.Received)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000034"), _ownerId, _skuId, _analyzeSerials.First()));
            }
        }

        /// <summary>
        /// Groups serials by case, dates, lot, location, attributes, vendor, LPN, receipt, line and
        /// SKU. Each distinct combination becomes one receipt detail history, and its serials are
        /// linked to it.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> BuildReceiptDetailEditDto(IEnumerable<ReceiptSerialDetailHistoryEditDTO> serialdetailhistory, decimal? packQty)
        {
            var pkBintds = serialdetailhistory.GroupBy(n => new
            {
                n.CASE_ID, //箱号
                n.EXPIRE_DATE, //过期日期
                n.EXTERNAL_LOT, //供应商批次
                n.PRODUCE_DATE,
                n.LOC,
                n.LOT,
                n.SKU_PROPERTY,
                n.LOT_ATTR01,
                n.LOT_ATTR02,
                n.LOT_ATTR03,
                n.LOT_ATTR04,
                n.LOT_ATTR05,
                n.LOT_ATTR06,
                n.LOT_ATTR07,
                n.LOT_ATTR08,
                n.LOT_ATTR09,
                n.LOT_ATTR10,
                n.LOT_ATTR11,
                n.LOT_ATTR12,
                n.LOT_ATTR13,
                n.LOT_ATTR14,
                n.LOT_ATTR15,
                n.LOT_ATTR16,
                n.LOT_ATTR17,
                n.LOT_ATTR18,
                n.LOT_ATTR19,
                n.LOT_ATTR20,
                n.LOT_ATTR21,
                n.LOT_ATTR22,
                n.LOT_ATTR23,
                n.LOT_ATTR24,
                n.LOT_ATTR25,
                n.LOT_ATTR26,
                n.LOT_ATTR27,
                n.LOT_ATTR28,
                n.LOT_ATTR29,
                n.LOT_ATTR30,
                n.FACTORY_CODE,
                n.STORAGE_LOCATION,
                n.KEY_LOT,
                n.VENDOR_ID,
                n.LPN_ID,
                n.RECEIPT_ID,
                n.RECEIPT_LINE_ID,
                n.SKU_ID,
                n.SKU_NAME
            });
            var list = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var tempBin in pkBintds)
            {
                var skuProperty = tempBin.Key;
                // OWNER_ID, PACK_ID and the units are not in the key, so they come from the
                // group's first serial.
                var objectInfo = tempBin.First();
                // A new GUID per history in "N" form. It becomes RDH_GUID on the group's serials
                // below.
                string pkbinGuid = Guid.NewGuid().ToString("N");

                //保持一致，箱数总量，箱规来自采购单头
                var totalQty = tempBin.Count();
                // RECEIVED_QTY is the serial count divided by packQty in decimal. Example: 12
                // serials with packQty 6 give 2, and 5 serials with packQty 2 give 2.5. A null
                // packQty leaves RECEIVED_QTY null.
                var binkInfo = new ReceiptDetailHistoryEditDTO
                {
                    CASE_ID = skuProperty.CASE_ID,
                    RECEIVED_QTY = packQty == null ? null : totalQty / packQty,
                    EXPIRE_DATE = skuProperty.EXPIRE_DATE,
                    EXTERNAL_LOT = skuProperty.EXTERNAL_LOT,
                    PRODUCE_DATE = skuProperty.PRODUCE_DATE,
                    LOC = skuProperty.LOC, //暂存区位置
                    SKU_PROPERTY = skuProperty.SKU_PROPERTY,
                    LOT_ATTR01 = skuProperty.LOT_ATTR01,
                    LOT_ATTR02 = skuProperty.LOT_ATTR02,
                    LOT_ATTR03 = skuProperty.LOT_ATTR03,
                    LOT_ATTR04 = skuProperty.LOT_ATTR04,
                    LOT_ATTR05 = skuProperty.LOT_ATTR05,
                    LOT_ATTR06 = skuProperty.LOT_ATTR06,
                    LOT_ATTR07 = skuProperty.LOT_ATTR07,
                    LOT_ATTR08 = skuProperty.LOT_ATTR08,
                    LOT_ATTR09 = skuProperty.LOT_ATTR09,
                    LOT_ATTR10 = skuProperty.LOT_ATTR10,
                    LOT_ATTR11 = skuProperty.LOT_ATTR11,
                    LOT_ATTR12 = skuProperty.LOT_ATTR12,
                    LOT_ATTR13 = skuProperty.LOT_ATTR13,
                    LOT_ATTR14 = skuProperty.LOT_ATTR14,
                    LOT_ATTR15 = skuProperty.LOT_ATTR15,
                    LOT_ATTR16 = skuProperty.LOT_ATTR16,
                    LOT_ATTR17 = skuProperty.LOT_ATTR17,
                    LOT_ATTR18 = skuProperty.LOT_ATTR18,
                    LOT_ATTR19 = skuProperty.LOT_ATTR19,
                    LOT_ATTR20 = skuProperty.LOT_ATTR20,
                    LOT_ATTR21 = skuProperty.LOT_ATTR21,
                    LOT_ATTR22 = skuProperty.LOT_ATTR22,
                    LOT_ATTR23 = skuProperty.LOT_ATTR23,
                    LOT_ATTR24 = skuProperty.LOT_ATTR24,
                    LOT_ATTR25 = skuProperty.LOT_ATTR25,
                    LOT_ATTR26 = skuProperty.LOT_ATTR26,
                    LOT_ATTR27 = skuProperty.LOT_ATTR27,
                    LOT_ATTR28 = skuProperty.LOT_ATTR28,
                    LOT_ATTR29 = skuProperty.LOT_ATTR29,
                    LOT_ATTR30 = skuProperty.LOT_ATTR30,
                    FACTORY_CODE = skuProperty.FACTORY_CODE, //工厂代码
                    STORAGE_LOCATION = skuProperty.STORAGE_LOCATION, //库位
                    VENDOR_ID = skuProperty.VENDOR_ID,
                    LPN_ID = skuProperty.LPN_ID,
                    RECEIPT_ID = skuProperty.RECEIPT_ID,
                    RECEIPT_LINE_ID = skuProperty.RECEIPT_LINE_ID,
                    OWNER_ID = objectInfo.OWNER_ID,
                    SKU_ID = skuProperty.SKU_ID,
                    SKU_NAME = skuProperty.SKU_NAME,
                    GUID = pkbinGuid,
                    PACK_ID = objectInfo.PACK_ID,
                    UOM_ID = objectInfo.UOM_ID,
                    EA_UOM_ID = objectInfo.EA_UOM_ID,
                    PACK_QTY = packQty,
                };
                list.Add(binkInfo);
                foreach (var item in tempBin)
                {
                    // Existing SERIAL_GUIDs are kept so scanned rows can be found again by the
                    // update path; only empty ones get a new GUID.
                    if (string.IsNullOrEmpty(item.SERIAL_GUID))
                    {
                        item.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    }
                    item.RDH_GUID = pkbinGuid;
                }
            }

            return list;

        }

        /// <summary>
        /// 获取序列号工单相关
        /// </summary>
        /// <returns></returns>
        public List<SerialSkuGroupReceipt> GetSerialSkuGroupReceipt()
        {
            // Builds one summary per serial-managed SKU on the receipt: totals from the receipt
            // lines plus the number of serial history rows recorded for that SKU.
            List<SerialSkuGroupReceipt> serialReceiptSkus = new List<SerialSkuGroupReceipt>();
            var skuIds = ReceiptDetails.Select(n => n.SKU_ID).ToList().Distinct().ToList();
            var serialDetails = new List<receipt_serial_detail_history>();
            //无论其是否批次，出入库，退货
            var searchParameters = new SearchParameters();
            // The receipt and SKU conditions use receipt_detail property names, which the serial
            // history search matches by the same names.
            searchParameters.QueryModel.Items.Add(new ConditionItem(nameof(receipt_detail.RECEIPT_ID), QueryMethod.Equal, _receiptId));
            searchParameters.QueryModel.Items.Add(new ConditionItem(nameof(receipt_detail.SKU_ID), QueryMethod.In, skuIds.ToArray()));
            searchParameters.PageInfo.SortField = nameof(receipt_detail.SKU_ID);
            searchParameters.PageInfo.PageSize = 1000;
            // Example: 2,500 rows come back as pages of 1,000, 1,000 and 500, and the short page
            // ends the loop. Exactly 2,000 rows need a third, empty request.
            while (true)
            {
                var details = Search(searchParameters);
                serialDetails.AddRange(details);
                if (details.Count < searchParameters.PageInfo.PageSize)
                {
                    break;
                }
                searchParameters.PageInfo.CurrentPage++;
            }
            // Loaded with owner and SKUs, so GetReceiptSkuProperty reports serial flags for them;
            // only SKUs flagged "Y" get a summary.
            _invSerialService.SetProcessData(_ownerId, skuIds);
            // Reads the lazily loaded receipt header.
            var extrenalReceiptId = Receipt.EXTERNAL_RECEIPT_ID;
            foreach (var serialSkuProperty in _invSerialService.GetReceiptSkuProperty().Where(n => n.IsSerial == "Y"))
            {
                //预计量
                var rds = ReceiptDetails.Where(n => n.SKU_ID == serialSkuProperty.SkuId);
                serialReceiptSkus.Add(new SerialSkuGroupReceipt()
                {
                    RECEIPT_ID = _receiptId,
                    EXTERNAL_RECEIPT_ID = extrenalReceiptId,
                    EXPECTED_QTY = rds.Sum(n => n.EXPECTED_QTY),
                    OWNER_ID = _ownerId,
                    SKU_ID = serialSkuProperty.SkuId,
                    SKU_NAME = rds.First().SKU_NAME,
                    PALLETIZED_QTY = rds.Sum(n => n.PALLETIZED_QTY),
                    ORIGINAL_QTY = rds.Sum(n => n.ORIGINAL_QTY),
                    RECEIVED_QTY = rds.Sum(n => n.RECEIVED_QTY),
                    PREQC_QTY = rds.Sum(n => n.PREQC_QTY),
                    SCAN_QTY = serialDetails.Where(n => n.SKU_ID == serialSkuProperty.SkuId).Count(),
                });
            }
            return serialReceiptSkus;
        }
    }
}
