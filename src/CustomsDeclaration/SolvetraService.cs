/*
 * Serial-number receiving, barcode parsing, order rollback, serial replacement and bulk outbound
 * status changes for the warehouse, all run through services resolved from the work context passed
 * to the constructor. The receiving methods share one pattern: lock every incoming serial, load
 * the stored serial rows, validate them one by one into a per-serial result list, then process
 * each valid serial in its own unit of work. For each serial, commit is held back while receipt,
 * receiving and serial steps run; one commit call then finishes the work, and a failure resets the
 * unit of work. Serial replacement and status updates write through the same repository and unit
 * of work and commit per call or per order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using Dapper;
using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using UdfUtil = SCM.WMS7.Service.Common.UdfMethod;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Solvetra;
using SCM.WMS7.DTO.CustomsDeclaration.Solvetra;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.CustomsDeclaration.Solvetra;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.RoleManage.DTO;
using LogEx = Quantum.FrameWorkCore.Log.LogEx;
using SCM.WMS7.Service.Tools;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolvetraService : ISolvetraService, IAppService
    {
        /// <summary>
        /// Work context that every service, processor and repository in this class is resolved
        /// from, both in the constructor and inside the methods.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Generic repository shared by every method that reads or writes entities directly.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Unit of work that commits the repository changes; methods here call Commit(true) on it
        /// after their writes.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        public UnitOfWork<scmwmsContext> UnitOfWork => _unitofWork;
        /// <summary>
        /// Wrapper around the same context type whose ProhibitCommit holds back intermediate
        /// commits during a multi-step process and whose Reset is called when a step fails.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// Warehouse configuration; its WH_GID scopes the serial locks taken by the two receiving
        /// methods.
        /// </summary>
        private WHConfigQueryDTO _whModel = null;

        /// <summary>
        /// All collaborators are resolved once here, so each instance works against the repository
        /// and units of work the context hands out at construction time.
        /// </summary>
        public SolvetraService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
        }
        #region  入库单自动收货
        /// <summary>
        /// Creates a one-line receipt per serial number and receives it straight away, returning
        /// one SyncResult per serial with IS_OK "Y" or "N" and the error text. Validation failures
        /// and processing failures are reported per serial; only a failed lock, the lookup, or an
        /// empty lookup result fails the whole call.
        /// </summary>
        public List<SyncResult> CreatedAndReceiving(List<SerialReceiving> serialReceivings)
        {
            var syncResults = new List<SyncResult>();
            var lg = 1;
            // The proxy is disposed by the using block when the method ends, and it is set to the
            // warehouse first so that the per-serial locks below apply to this warehouse.
            using (QuantumLockManagerProxy proxy = QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt", "", null, LockCondition.NoWait, null, null, null))
            {
                proxy.SetWhId(_whModel.WH_GID);
                try
                {
                    // Each non-empty serial number is locked in turn with one retry; blank entries
                    // are skipped here and then rejected later as not found.
                    foreach (var item in serialReceivings)
                    {
                        if (string.IsNullOrEmpty(item.serialNo)) continue;
                        proxy.Init(item.serialNo, null, LockCondition.RetryOneTimes);
                        proxy.Lock();
                    }
                    var serialNos = new List<string>();
                    // Duplicates are removed so the stored rows are queried once per serial
                    // number.
                    serialNos = serialReceivings.Select(n => n.serialNo).Distinct().ToList();
                    var receiptSerialDetailList = _repo.GetByQuery<receipt_serial_detail>(n => serialNos.Contains(n.SERIAL_NO), true, false);
                    // When none of the requested serials exist, the whole call throws instead of
                    // returning per-serial failures.
                    if (!receiptSerialDetailList.Any())
                    {
                        throw new BusinessException($"序列号{string.Join(",", serialNos)}数据不存在");
                    }
                    receipt_serial_detail rp = new receipt_serial_detail();
                    string serialNo = string.Empty;
                    List<ReceiptEditDTO> receiptEditDTOList = new List<ReceiptEditDTO>();
                    // Grouping by serial number means a serial sent twice yields a single receipt
                    // built from its first entry; the location and lot of later entries are
                    // ignored.
                    foreach (var items in serialReceivings.GroupBy(n => n.serialNo))
                    {
                        serialNo = items.Key;
                        try
                        {
                            // A serial is rejected if it has no stored row or if that row is
                            // already in Received status; either case adds an "N" result and the
                            // loop continues.
                            rp = receiptSerialDetailList.FirstOrDefault(n => n.SERIAL_NO == serialNo);
                            if (rp == null)
                            {
                                throw new BusinessException("该条码" + serialNo + "在系统中不存在！序列号数据不存在");
                            }
                            if (rp.SERIAL_STATUS == ReceiptSerialStatus.Received)
                            {
                                throw new BusinessException("该条码" + serialNo + "已收货！");
                            }
                            ReceiptEditDTO receiptEditDto = BuildReceipt(items.First(), rp);
                            receiptEditDTOList.Add(receiptEditDto);

                        }
                        catch (Exception ex)
                        {
                            syncResults.Add(new SyncResult
                            {
                                DATA_ID = serialNo,
                                ERROR_MSG = ex.Message,
                                IS_OK = "N"
                            });


                        }
                    }
                    // These services are resolved once and reused for every receipt in the loop,
                    // so state set on them by one iteration (related data, flags) carries into the
                    // next.
                    var receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                    IReceiptProcessService receiptService = _unity.Resolve<IReceiptProcessService>();
                    CacheReceiptRelatedData relatedData = _unity.Resolve<CacheReceiptRelatedData>();
                    InboundCommonMethod CompleteFunc = _unity.Resolve<InboundCommonMethod>();
                    SerialServiceNew _serialService = _unity.Resolve<SerialServiceNew>();
                    UdfUtil udfUtil = _unity.Resolve<UdfUtil>();
                    foreach (var receiptEditDto in receiptEditDTOList)
                    {
                        try
                        {
                            // BuildReceipt put the serial number into EXTERNAL_RECEIPT_ID, so this
                            // recovers it for the result entry and the serial steps;
                            // ProhibitCommit then keeps the steps below from committing on their
                            // own.
                            serialNo = receiptEditDto.EXTERNAL_RECEIPT_ID;
                            //操作开始
                            UnitOfWorkWrap.ProhibitCommit();
                            receiptService.SetRelatedData(relatedData);
                            receiptService.Create(receiptEditDto);

                            // Create assigns the new ReceiptId, which each detail line needs
                            // before the details can be attached.
                            receiptEditDto.ReceiptDetailList.ForEach(n => n.RECEIPT_ID = receiptService.ReceiptId);
                            receiptService.AttachReceiptDetails(receiptEditDto.ReceiptDetailList, "new", false, false);
                            receiptService.UpdateReceipt();
                            //加日志
                            CompleteFunc.ReceiptOperationNew(receiptService.ReceiptId, string.Empty, "InboundInfoService_000333", "{1}  {2}", "Create,InboundInfoService_000333", _unity, UnitOfWork);

                            // Auto-commit is turned off so that receiving stays inside the same
                            // pending unit of work as the receipt creation, and status checks are
                            // skipped so that the receipt created a moment ago can be received.
                            receivingProcessor.SetRelatedData(relatedData);
                            receivingProcessor.SetIsAutoCommit(false);
                            receivingProcessor.SetIsProcessIgnoreStatus(true);
                            receivingProcessor.Exceute(receiptService.ReceiptId);
                            var oObj = relatedData.GetOrder();
                            // The receipt was built with a single detail whose LINE_ID is 1, so
                            // detail 1 is the line that holds the serial's SKU.
                            var skuId = relatedData.GetDetail(1).SKU_ID;
                            #region 收货
                            // The serial list is replaced with just this serial, because the
                            // serial service works on one receipt at a time.
                            serialNos = new List<string>() { serialNo };
                            //序列号
                            _serialService.Init(oObj.OWNER_ID, skuId, oObj.SKU_OWNER_ID);
                            _serialService.CheckHasSerialNo(skuId, serialNos);
                            List<SerialDetail> serialDetailList = _serialService.GenerateDetails(receivingProcessor.Data, serialNos, null, null);
                            _serialService.SetProcessData(serialDetailList);
                            _serialService.Receiving();
                            //序列号
                            #endregion
                            //收货结束
                            #region 保存数旧导入的系统自定义字段
                            rp = receiptSerialDetailList.FirstOrDefault(n => n.SERIAL_NO == serialNo);
                            rp.RECEIPT_ID = receiptService.ReceiptId;
                            rp.RECEIPT_LINE_ID = lg;
                            // Runs the commit with a callback that also saves the UDF fields, runs
                            // the service's completion hook, sends messages, triggers the next
                            // automatic flow step and sends the event log. Failures in the UDF
                            // save and in the completion hook are only logged at debug level.
                            AppServiceCommon.Commit(this, () =>
                            {
                                try
                                {
                                    //保存系统自定义字段

                                    udfUtil.SaveUdfData(relatedData.GetOrder(), receiptEditDto, UnitOfWork.DataContext);
                                }
                                catch (Exception ex)
                                {
                                    LogEx.LogDebug(ex.Message);
                                }

                                try
                                {
                                    if ((receiptService.CompleteFunc != null))
                                    {
                                        receiptService.CompleteFunc();
                                    }

                                }
                                catch (Exception ex)
                                {
                                    LogEx.LogDebug(ex.Message);
                                }
                                // Unlike the two steps above, SendMessage, the auto-flow call and
                                // the event log are not wrapped, so an exception from them reaches
                                // the outer catch and the serial is reported as failed.
                                receiptService.SendMessage();
                                //是否自动下一步
                                //如果方法体中有异常发生则本次步骤标志为失败，需稍后重试
                                receivingProcessor.DoNextAutoExecFlowSync();
                                _unity.Resolve<MessageTool>().SendEventLog(_unity, null);
                            });
                            #endregion
                            syncResults.Add(new SyncResult
                            {
                                DATA_ID = serialNo,
                                IS_OK = "Y"
                            });
                        }
                        catch (Exception ex)
                        {
                            // Reset discards the changes this serial left pending, so the next
                            // serial starts from a clean unit of work.
                            UnitOfWorkWrap.Reset();
                            LogEx.LogError(ex);
                            syncResults.Add(new SyncResult
                            {
                                DATA_ID = serialNo,
                                ERROR_MSG = ex.Message,
                                IS_OK = "N"
                            });
                            LogEx.LogInfo("条码" + receiptEditDto.EXTERNAL_RECEIPT_ID + ",保存入库单失败，失败信息：" + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions outside the per-serial loops, such as a lock failure or the
                    // not-found error, propagate to the caller after the lock is released.
                    throw;
                }
            }
            return syncResults;
        }
        /// <summary>
        /// 组装入库数据
        /// </summary>
        /// <param name="serialReceiving"></param>
        /// <param name="serialDetail"></param>
        /// <returns></returns>
        private ReceiptEditDTO BuildReceipt(SerialReceiving serialReceiving, receipt_serial_detail serialDetail)
        {
            // Quantity 1 per serial; the owner, receipt type and source are fixed constants for
            // every receipt built here.
            var lg = 1;
            //货主ID
            const string ownerId = "TALBERIO";
            //入货单类型
            const string receiptType = "NOrderRep";
            //入库单来源
            const string receiptFrom = "FromEdi";

            // EXTERNAL_RECEIPT_ID carries the serial number, and CreatedAndReceiving reads it back
            // from that field, while EXTERNAL_RECEIPT_ID2 takes RECEIPT_SERIAL_UDF10 from the
            // stored serial row.
            var receiptEditDto = new ReceiptEditDTO
            {
                ////入库类型
                RECEIPT_TYPE_SC = receiptType,
                ////入库单来源
                RECEIPT_FROM_SC = receiptFrom,
                ////货主id
                OWNER_ID = ownerId,
                ////货品归属
                SKU_OWNER_ID = ownerId,
                ////入库单号
                EXTERNAL_RECEIPT_ID = serialReceiving.serialNo,
                EXTERNAL_RECEIPT_ID2 = serialDetail.RECEIPT_SERIAL_UDF10
            };

            var receiptDetail = new ReceiptDetailEditDTO();

            // The stored serial fields are applied first, and the caller's lot attributes second,
            // only when they were supplied.
            receiptDetail.Extend(serialDetail); //序列号信息
            if (serialReceiving.skuLot != null)
                receiptDetail.Extend(serialReceiving.skuLot);//批属性信息
            // These assignments come after both Extend calls, so the SKU, owners, quantities, line
            // number and location end with these values whatever Extend copied.
            receiptDetail.SKU_ID = serialDetail.SKU_ID;
            receiptDetail.OWNER_ID = ownerId;
            receiptDetail.SKU_OWNER_ID = ownerId;
            receiptDetail.ORIGINAL_QTY = lg;
            receiptDetail.EXPECTED_QTY = 1;
            receiptDetail.PACK_QTY = lg;
            // LINE_ID 1 is the line that CreatedAndReceiving later reads with GetDetail(1).
            receiptDetail.LINE_ID = 1;
            receiptDetail.LOC = serialReceiving.loc;
            receiptEditDto.ReceiptDetailList.Add(receiptDetail);
            return receiptEditDto;
        }
        #endregion

        #region 条码解析
        /// <summary>
        /// Splits a 20-character barcode into fixed-position fields and resolves the two-character
        /// subclass to its configured name. The code looks for an entry of type RENVIREL_SCLASS
        /// whose UDF1 equals the first character and whose CodeID equals the first two characters.
        /// Without a match, the raw two characters are kept.
        /// </summary>
        public BarCodeResolveDTO BarCodeCheckAnalysis(string barcode)
        {
            // The length check runs first so that every Substring call below stays within bounds:
            // the highest offset read is 16 + 4 = 20.
            ChcekBarCodeLength(barcode);
            List<PrivateSysCodeQueryDTO> sClassCodeList = GetSClassPrivateCodeList();
            //大类
            string bigClass = barcode.Substring(0, 1);
            //小类
            string sClass = barcode.Substring(0, 2);
            //款式
            string type = barcode.Substring(2, 3);
            //版本
            string version = barcode.Substring(5, 1);
            //用途
            string use = barcode.Substring(6, 1);
            //颜色
            string color = barcode.Substring(7, 2);
            //特征
            string feature = barcode.Substring(9, 2);
            //线型
            string line = barcode.Substring(11, 2);
            //生产日期
            string productDate = barcode.Substring(13, 3);
            //流水号
            string serial = barcode.Substring(16, 4);

            // The big class (character 0) and the subclass (characters 0 and 1) overlap, so the
            // subclass code always begins with the big class character.
            var sClassCode = sClassCodeList != null ? sClassCodeList.FirstOrDefault(d => d.CodeType == "RENVIREL_SCLASS" && d.PRICODE_D_UDF1 == bigClass && d.CodeID == sClass) : null;
            // The state field is the first character of the four-character serial segment, and the
            // production date is turned into text by GetProductDate.
            BarCodeResolveDTO result = new BarCodeResolveDTO
            {
                RENVIREL_BIGCLASS_SC = bigClass,
                RENVIREL_SCLASS_SC = sClassCode == null ? sClass : sClassCode.CodeName,
                RENVIREL_TYPE_SC = type,
                RENVIREL_VARSION_SC = version,
                RENVIREL_USE_SC = use,
                RENVIREL_COLOR_SC = color,
                RENVIREL_FEATURE_SC = feature,
                RENVIREL_LINE_SC = line,
                RENVIREL_PRODUCT_DATE_SC = GetProductDate(productDate),
                RENVIREL_STATE_SC = serial.Substring(0, 1),
                RENVIREL_NUMBER_SC = serial
            };
            return result.ToConvertValue<BarCodeResolveDTO>(true, 5);
        }

        /// <summary>
        /// 获取小类编号
        /// </summary>
        /// <returns></returns>
        private static List<PrivateSysCodeQueryDTO> GetSClassPrivateCodeList()
        {
            // Requests every private code whose CodeType is RENVIREL_SCLASS; the user filter and
            // page size are added by GetPrivateSysCodeList.
            List<string> codeTypes = new List<string> { "RENVIREL_SCLASS" };
            var SearchPara = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo
                {
                    PageSize = 10000
                },
                QueryModel = { Items = { new ConditionItem("CodeType", QueryMethod.In, codeTypes) } }
            };
            // Returns the configuration service's result as-is; BarCodeCheckAnalysis handles a
            // null list.
            return GetPrivateSysCodeList(SearchPara);
        }
        /// <summary>
        /// Shared query helper for private system codes, restricted to the logged-in user's TTID.
        /// </summary>
        private static List<PrivateSysCodeQueryDTO> GetPrivateSysCodeList(SearchParameters Search)
        {
            var usr = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // Replaces any page settings the caller set, so at most 10000 codes come back per
            // call.
            Search.PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo
            {
                PageSize = 10000
            };
            // Adds the tenant filter to the caller's condition list, which changes the passed
            // SearchParameters object.
            Search.QueryModel.Items.Add(new ConditionItem("TTID", QueryMethod.Equal, usr.TTID));
            return SCMConfigrationClinet.GetInstance().SearchPrivateSysCodeDatas(Search);
        }

        /// <summary>
        /// 条码长度校验
        /// </summary>
        /// <param name="barcode"></param>
        private static void ChcekBarCodeLength(string barcode)
        {
            // Only the length is checked; a 20-character string with any content passes.
            if (barcode.Length != 20) throw new Exception("条码格式不正确!");
        }


        /// <summary>
        /// Turns a three-character date code into text of the form year-MM-DD. The year is base +
        /// GetDateNum of the first character. Month and day digits map directly, and letters map to
        /// GetDateNum + 9, so 'A' gives 10.
        /// </summary>
        public string GetProductDate(string productStr)
        {
            // The base year starts at 2010 and advances in whole 30-year steps once the current
            // year is at least 30 years past it. A gap of 29 keeps 2010, and a gap of 65 adds 60.
            var yearnum = 2010;

            int nowyear = DateTime.Now.Year;
            if ((nowyear - yearnum) / 30 > 0)
            {
                yearnum = yearnum + 30 * ((nowyear - yearnum) / 30);
            }
            // Each character is taken singly; input shorter than three characters throws at
            // Substring.
            var year_one = productStr.Substring(0, 1).First();
            var mouth_two = productStr.Substring(1, 1).First();
            var day_three = productStr.Substring(2, 1).First();
            var finalIndex_year = GetDateNum(year_one);
            int item1 = mouth_two;
            // The check on character codes 48 to 57 separates digits from letters. For example,
            // '1' gives 0 + 1 = 1, and 'C' gives 9 + 3 = 12.
            int num_month_2 = (item1 >= 48 && item1 <= 57 ? 0 : 9) + GetDateNum(mouth_two);
            int item = day_three;
            int num_day_3 = (item >= 48 && item <= 57 ? 0 : 9) + GetDateNum(day_three);
            // Month and day are zero-padded to two digits, so 1 becomes "01" and 12 stays "12".
            return $"{yearnum + finalIndex_year}-{(num_month_2 < 10 ? "0" + num_month_2.ToString() : num_month_2.ToString())}-{(num_day_3 < 10 ? "0" + num_day_3.ToString() : num_day_3.ToString())}";
        }
        /// <summary>
        /// Maps one code character to a number: digits '0' to '9' give 0 to 9, and letters give
        /// their alphabet position with offsets applied after 'I' and after 'O'. For example, 'A'
        /// gives 1 and 'C' gives 3.
        /// </summary>
        public int GetDateNum(Char i)
        {
            int item = i;
            //数字 
            if (item >= 48 && item <= 57)
            {
                return item - 48;
            }
            //I
            if (item > 73 && item < 79)
            {
                // Letters J to N (codes 74 to 78) move down by one, so 'K' (75) becomes 74 and
                // returns 10.
                item--;
            }

            //P
            if (item > 79)
            {
                // Letters after 'O' move down by two, so 'P' (80) becomes 78 and returns 14.
                item = item - 2;
            }

            // The final value is the adjusted character code minus 64, so after the shifts above
            // 'A' (65) returns 1.
            return item - 64;

        }

        #endregion
        #region 推荐库位
        /// <summary>
        /// 是否可以移动到被推荐库位中
        /// </summary>
        /// <param name="loctionModel"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="service"></param>
        /// <param name="putawayQty"></param>
        /// <param name="opertion"></param>
        /// <returns></returns>
        private bool IsValidLoc(location loctionModel, string ownerId, string skuId, GetSuggestLocService service, decimal putawayQty, GetSuggestLocOperation opertion = null)
        {
            // Parameters must be set before the check: the owner, SKU and quantity first, then the
            // optional operation, and only then is the location tested.
            service.InitParam(ownerId, skuId, putawayQty);
            service.SetOperation(opertion);
            return service.IsValidLoc(loctionModel);
        }
        #endregion

        #region 更新库位标识
        public void UpdateLocationUdf(string loc, UDFSettingDTO UdfSetting)
        {
            // Copies the UDF settings onto the location row, with field names prefixed
            // "LOCATION_", and commits at once; an unknown location code throws a business error.
            var locModel = _repo.GetByID<location>(loc);
            if (locModel == null) throw new BusinessException(C.R("LOC") + loc + ",数据不存在或已删除");
            locModel.Extend(UdfSetting, "LOCATION_");

            _unitofWork.Commit(true);
        }
        #endregion

        #region 订单回滚接口

        /// <summary>
        /// Rolls back picked serials of one order and SKU. It cancels the pick and the allocation
        /// for the pick lines those serials came from, cancels the serial pick, moves the serials
        /// to the target inventory key, and creates and processes a confirmed inventory move.
        /// Returns the move id.
        /// </summary>
        public string CancelPickUpToOpenAndCreateMoveOrder(string orderId, string skuId, InvKey invKey, List<string> serialNos)
        {
            List<string> msg = new List<string>();
            // The lock is keyed by order id and SKU with three retries, so concurrent rollbacks of
            // the same order line wait or fail instead of overlapping.
            using (QuantumLockManagerProxy proxy = QuantumLockManagerProxy.GetQuantumLockManager("DiseaseUp", orderId, null, LockCondition.RetyThreeTimes, skuId, null, null))
            {
                try
                {
                    proxy.SetWhId(CommonMethod.GetWhGid(_unity));

                    // 加锁
                    proxy.Lock();

                    var pickProcessor = _unity.Resolve<PickProcessor>();
                    var allocateProcessor = _unity.Resolve<AllocationProcessor>();
                    var invMoveService = _unity.Resolve<InvMoveServiceNew>();
                    var invSerialService = _unity.Resolve<InvSerialService>();
                    var serialService = _unity.Resolve<SerialServiceNew>();
                    var generateProcessData = _unity.Resolve<GenerateInvMoveDataProcessData>();
                    var relateData = _unity.Resolve<CacheShippingOrderRelatedData>();
                    var serialHistoryService = _unity.Resolve<IShippingSerialDetailHistoryService>();

                    var search = new SearchParameters();
                    // The page size equals the number of requested serials, so the search returns
                    // at most one page sized to the input.
                    search.PageInfo.PageSize = serialNos.Count;
                    search.QueryModel.Items.Add(
                        new ConditionItem()
                        {
                            Field = nameof(shipping_serial_detail_history.SERIAL_NO),
                            Method = QueryMethod.In,
                            Value = serialNos.ToArray()
                        });
                    search.QueryModel.Items.Add(
                        new ConditionItem()
                        {
                            Field = nameof(shipping_serial_detail_history.SKU_ID),
                            Method = QueryMethod.Equal,
                            Value = skuId
                        });
                    search.QueryModel.Items.Add(
                        new ConditionItem()
                        {
                            Field = nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID),
                            Method = QueryMethod.Equal,
                            Value = orderId
                        });

                    // Only shipping serial history rows that match all three filters (serial, SKU
                    // and order) are used; serials not found are silently left out.
                    var models = serialHistoryService.Search(search);
                    if (!models.Any())
                    {
                        throw new BusinessException($"根据序列号{string.Join(",", serialNos)},货品：{skuId}，出库单号：{orderId}未找到对应的拣货明细");
                    }

                    // Commits are held back and the move service's auto-commit is turned off, so
                    // every step below stays pending until the single Commit near the end.
                    UnitOfWorkWrap.ProhibitCommit();

                    invMoveService.SetAutoCommit(false);

                    ShippingOrderOptions options = InitOptions();

                    // Both processors share the same options and run with auto-commit off and the
                    // new order update path on.
                    InitProcess(pickProcessor, options);
                    InitProcess(allocateProcessor, options);

                    var distinctSerialNos = models.Select(s => s.SERIAL_NO).Distinct().ToList();

                    // Counts the serials taken from each pick line. For example, three serials
                    // from pick P1 and one from P2 give {P1: 3, P2: 1}.
                    var pickData = models.GroupBy(g => g.SERIAL_FROM)
                        .ToDictionary(t => t.Key, v => v.Count());

                    var pickIds = pickData.Keys.ToList();

                    //关联数据
                    var pickDetails = new List<shipping_pick_detail>();
                    // Fills pickDetails with this order's Picked lines for the SKU whose PICK_ID
                    // is among the serial sources; the other collections are passed as null.
                    relateData.Fill(new List<string> { orderId }, null, null, null, null, null, null, null, null, null, pickDetails, null, null, s => s.SHIPPING_ORDER_ID == orderId && s.SKU_ID == skuId && s.ORDER_STATUS_SC == OrderStatus.Picked && pickIds.Contains(s.PICK_ID));

                    // Each pick line is paired with the number of its serials, which is the
                    // quantity to cancel. The lookup cannot miss, because the lines were filtered
                    // on pickIds.
                    var data = pickDetails.ToDictionary(t => t, v => (decimal)pickData[v.PICK_ID]);
                    if (!pickDetails.Any())
                    {
                        throw new BusinessException($"序列号来源不是拣货明细");
                    }

                    // The order is registered in the related-data cache before GetOrder reads it,
                    // and the order supplies the owner and SKU owner for the serial service.
                    relateData.Register(orderId);

                    var ho = relateData.GetOrder();

                    // Pick cancellation runs before allocation cancellation, and both get the same
                    // per-line quantities.
                    pickProcessor.SetProcessData(data);
                    pickProcessor.Cancel(orderId);

                    allocateProcessor.SetProcessData(data);
                    allocateProcessor.Cancel(orderId);

                    serialService.Init(ho.OWNER_ID, skuId, ho.SKU_OWNER_ID);
                    serialService.CancelPick(orderId, distinctSerialNos);

                    // The serials are moved to the caller's inventory key after their pick is
                    // cancelled; the inventory move created below uses the same key.
                    invSerialService.Move(distinctSerialNos, invKey, null);

                    // The move is recorded as an RF move of type Normal with reason Optimize, and
                    // its external id is the order id so it can be traced back.
                    var invMove = new InvMoveDTO()
                    {
                        ownerid = ho.OWNER_ID,
                        moveModeSc = "RFMove",
                        moveTypeSc = "Normal",
                        moveReasonSc = "Optimize",//任务优化
                        externalMoveId = orderId

                    };
                    generateProcessData.invKey = invKey;
                    // Generate builds the move header and lines from the per-pick quantities; the
                    // result is then created and processed straight to Confirmed.
                    var obj = invMoveService.Generate(invMove, generateProcessData.Generate(data), null);

                    var invMoveId = invMoveService.CreateAndOneClickProcess(obj.Item1, obj.Item2, InvMoveStatus.Confirmed);
                    msg.Add(invMoveId);

                    // Single commit for the whole rollback; any exception before this point leaves
                    // nothing committed here.
                    AppServiceCommon.Commit(this);

                    // Only one move id is ever added, so the joined string is just that id.
                    return string.Join(",", msg);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        private void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            // Related data is resolved from the context on each call, and the processor is set to
            // wait for an explicit commit.
            var cacheOrderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            processor.DisabledAutoCommit();
            processor.SetRelatedData(cacheOrderData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }

        /// <summary>
        /// Options shared by the pick and allocation processors during rollback: detail lines are
        /// not reloaded, and stock-up state is recalculated automatically.
        /// </summary>
        private ShippingOrderOptions InitOptions()
        {
            // 初始化通用参数
            return new ShippingOrderOptions()
            {
                IsNotReloadDetail = true,
                IsAutoCalcHasStockup = true
            };
        }
        #endregion

        #region 序列号收货

        /// <summary>
        /// Receives serials against receipts that already exist. Each stored serial row names its
        /// receipt and line, and the receiving processor runs for a quantity of 1 per serial.
        /// Returns one SyncResult per serial; the locking, validation and per-serial commit and
        /// reset follow the same pattern as CreatedAndReceiving.
        /// </summary>
        public List<SyncResult> SerialReceiving(List<SerialReceiving> serialReceivings)
        {
            var lg = 1;
            List<SyncResult> syncResults = new List<SyncResult>();
            using (QuantumLockManagerProxy proxy = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", "", null, LockCondition.NoWait, null, null, null))
            {
                proxy.SetWhId(_whModel.WH_GID);
                try
                {
                    foreach (var item in serialReceivings)
                    {
                        if (string.IsNullOrEmpty(item.serialNo)) continue;
                        proxy.Init(item.serialNo, null, LockCondition.RetryOneTimes);
                        proxy.Lock();
                    }

                    var serialNos = new List<string>();
                    serialNos = serialReceivings.Select(n => n.serialNo).Distinct().ToList();
                    // When none of the requested serials exist, the whole call throws instead of
                    // returning per-serial results.
                    var receiptSerialDetailList = _repo.GetByQuery<receipt_serial_detail>(n => serialNos.Contains(n.SERIAL_NO), true, false);
                    if (!receiptSerialDetailList.Any())
                    {
                        throw new BusinessException($"序列号{string.Join(",", serialNos)}数据不存在");
                    }
                    List<receipt_serial_detail> rp = new List<receipt_serial_detail>();
                    string serialNo = string.Empty;
                    List<ReceiptEditDTO> receiptEditDTOList = new List<ReceiptEditDTO>();
                    foreach (var items in serialReceivings.GroupBy(n => n.serialNo))
                    {
                        serialNo = items.Key;
                        try
                        {
                            var serial = receiptSerialDetailList.FirstOrDefault(n => n.SERIAL_NO == serialNo);
                            if (serial == null)
                            {
                                throw new BusinessException("该条码" + serialNo + "在系统中不存在！序列号数据不存在");
                            }
                            if (serial.SERIAL_STATUS == ReceiptSerialStatus.Received)
                            {
                                throw new BusinessException("该条码" + serialNo + "已收货！");
                            }
                            // Only serials that exist and are not yet received go on to
                            // processing; the others already have an "N" result.
                            rp.Add(serial);


                        }
                        catch (Exception ex)
                        {
                            syncResults.Add(new SyncResult
                            {
                                DATA_ID = serialNo,
                                ERROR_MSG = ex.Message,
                                IS_OK = "N"
                            });
                        }
                    }
                    ReceivingProcessor receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                    IReceiptProcessService receiptService = _unity.Resolve<IReceiptProcessService>();
                    CacheReceiptRelatedData relatedData = _unity.Resolve<CacheReceiptRelatedData>();
                    InboundCommonMethod CompleteFunc = _unity.Resolve<InboundCommonMethod>();
                    SerialServiceNew _serialService = _unity.Resolve<SerialServiceNew>();
                    UdfUtil udfUtil = _unity.Resolve<UdfUtil>();
                    // Receipt ids and line ids are filtered separately, so the query can return
                    // lines from other combinations; each serial picks its exact line below.
                    var receiptIDs = rp.Select(d => d.RECEIPT_ID).Distinct();
                    var receiptLineIDs = (from d in rp select d.RECEIPT_LINE_ID).Distinct();
                    // When no receipt line matches any valid serial, the whole call throws,
                    // including for serials that were otherwise valid.
                    var receiptDetail = _repo.GetByQuery<receipt_detail>(d => receiptIDs.Contains(d.RECEIPT_ID) && receiptLineIDs.Contains(d.LINE_ID), true, false);
                    if (receiptDetail == null || receiptDetail.Count == 0)
                    {
                        throw new BusinessException("未找到入库明细，请检查序列号入库单号跟入库明细行号是否正常!");
                    }
                    foreach (receipt_serial_detail serialDetail in rp)
                    {
                        try
                        {
                            // Matches both the receipt id and the line id, because the query above
                            // matched them independently.
                            var receiptDetail1 = receiptDetail.FirstOrDefault(d => d.RECEIPT_ID == serialDetail.RECEIPT_ID && d.LINE_ID == serialDetail.RECEIPT_LINE_ID);
                            //操作开始
                            receivingProcessor.Init(serialDetail.RECEIPT_ID);
                            // The processor is limited to the loaded lines of this serial's
                            // receipt.
                            var lineIdList = receiptDetail.FindAll(d => d.RECEIPT_ID == serialDetail.RECEIPT_ID).Select(d => d.LINE_ID).Distinct().ToList();

                            receivingProcessor.SetProcessDetail(lineIdList);
                            var skus = new List<string> { serialDetail.SERIAL_NO };

                            // Builds the receiving data for one unit of the serial's receipt line,
                            // using lg = 1.
                            var rdh = receivingProcessor.GenerateRDH(receiptDetail1, lg, null, null);
                            // Lot attributes sent by the caller take priority; otherwise they are
                            // mapped from the stored serial row. In both cases only part of the
                            // lot is applied.
                            var lotAttribute = serialReceivings.FirstOrDefault(d => d.serialNo == serialDetail.SERIAL_NO)?.skuLot;
                            //此处不会往序列号箱说明表中写数据
                            receivingProcessor.SetOptions(new ReceiptOptions { TrackDetail = true });
                            receivingProcessor.SetIsAutoCommit(false);
                            //保存数据,以下代码调用顺序千万不要更改
                            if (lotAttribute != null)
                            {
                                receivingProcessor.SetLotAttributeInfo(new LotAttributeInfo() { Lot = lotAttribute, OnlyPartLot = true }); //根据料号，
                            }
                            else
                            {
                                var skuLot = WmsAutoMapper.Mapper.Map<receipt_serial_detail, LotAttributeEditDTO>(serialDetail, new LotAttributeEditDTO());
                                receivingProcessor.SetLotAttributeInfo(new LotAttributeInfo() { Lot = skuLot, OnlyPartLot = true }); //根据料号，
                            }
                            // Pack conversion is turned off, so the quantity of 1 is used as
                            // given.
                            receivingProcessor.SetOptions(new ReceiptOptions() { ConvertPackQuantity = false });
                            receivingProcessor.SetProcessData(rdh);
                            receivingProcessor.Exceute(serialDetail.RECEIPT_ID);
                            //收货结束
                            //创建序列号
                            //序列号
                            _serialService.Init(serialDetail.OWNER_ID, serialDetail.SKU_ID, serialDetail.OWNER_ID);
                            _serialService.CheckHasSerialNo(serialDetail.SKU_ID, skus);
                            // The first processed data row feeds serial detail generation; with
                            // none, the serial fails with an exception.
                            var rd = receivingProcessor.Data?.FirstOrDefault();
                            if (rd == null)
                            {
                                throw new Exception("序列号" + serialDetail.SERIAL_NO + "明细收货异常!");
                            }
                            // The EDI sync flag is set on the stored serial row before its serial
                            // details are generated.
                            serialDetail.IS_EDI_SYNC_FLG = "Y";
                            List<SerialDetail> serialDetailList = _serialService.GenerateDetails(rd, new List<receipt_serial_detail> { serialDetail }, null);

                            _serialService.SetProcessData(serialDetailList);
                            _serialService.Receiving();
                            //序列号

                            //收货结束
                            AppServiceCommon.Commit(this, () =>
                            {
                                //是否自动下一步
                                //如果方法体中有异常发生则本次步骤标志为失败，需稍后重试
                                receivingProcessor.DoNextAutoExecFlowSync();
                            });
                            // Success is recorded only after the commit and the auto-flow callback
                            // have returned.
                            syncResults.Add(new SyncResult
                            {
                                DATA_ID = serialDetail.SERIAL_NO,
                                IS_OK = "Y"
                            });

                        }
                        catch (Exception ex)
                        {
                            // Reset discards whatever this serial left pending, so later serials
                            // in the loop start from a clean unit of work.
                            UnitOfWorkWrap.Reset();
                            syncResults.Add(new SyncResult
                            {
                                DATA_ID = serialDetail.SERIAL_NO,
                                ERROR_MSG = ex.Message,
                                IS_OK = "N"
                            });
                            LogEx.LogError(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            return syncResults;
        }

        #endregion
        /// <summary>
        /// 客户来自退件登记接口
        /// </summary>
        /// <param name="orderId"></param>
        public string AddressRegistration(string orderId)
        {
            // Looks up the shipping order by external order id and marks its UDF row as registered
            // (SO_UDF21 = "Y"). Zero or several matching orders are errors, and registering twice
            // throws instead of doing nothing.
            var model = _repo.GetQueryableByQuery<shipping_order>(s => s.EXTERNAL_ORDER_ID == orderId, true)
                            .AsQueryable();

            if (model.Count() <= 0)
            {
                throw new BusinessException($"订单{orderId}不存在");
            }
            if (model.Count() > 1)
            {
                throw new BusinessException($"根据单号{orderId}查到多个出库单，请检查！");
            }
            //查询自定义表
            var udfModel = _repo.Get<shipping_udf>(s => s.SHIPPING_ORDER_ID == model.First().SHIPPING_ORDER_ID);
            // A missing shipping_udf row throws; the method does not create one.
            if (udfModel == null)
            {
                throw new BusinessException($"订单{orderId}自定义信息不存在");
            }
            if ("Y" == udfModel.SO_UDF21)
            {
                throw new BusinessException("已登记，无需再次登记；");
            }
            // The flag is saved and committed at once, and the fixed success text is returned.
            udfModel.SO_UDF21 = "Y";
            _repo.Update(udfModel);
            _unitofWork.Commit(true);
            return "登记成功";
        }

        /// <summary>
        /// 置换序列号
        /// </summary>
        /// <param name="serialfromGuid">出库明细的ID，新增出库单的时候可选</param>
        /// <param name="toSerial">置换的序列号</param>
        /// <param name="IsCheckSerialInStock">置换库存的序列号是否需要检查数据,前提置换序列号是用于新增出库单的</param>
        /// <returns></returns>
        public string SerialReplace(string serialfromGuid, string toSerial, bool IsCheckSerialInStock, string oldAssetCode, string newAssetCode)
        {
            // Replaces the serial on one shipping serial history row, the asset code, or both.
            // With no new serial and a changed asset code, only the asset fields change. Otherwise
            // the old serial goes back to inventory and a new history row with the new serial
            // replaces the old one, either copied from the old row or built from the replacement's
            // inventory row when IsCheckSerialInStock is true.
            shipping_serial_detail_history ssdhInfo = _repo.Get<shipping_serial_detail_history>(s => s.SERIAL_GUID == serialfromGuid);
            if (ssdhInfo == null)
                throw new BusinessException("明细信息不存在,请刷新界面重试!");

            // UDF2, UDF3, UDF6 and UDF7 are cleared on the loaded row before any branch runs, so
            // the asset-only update and the copy in NoCheckInStock carry these fields as null.
            if (ssdhInfo.SSHD_UDF2 != null)
            {
                ssdhInfo.SSHD_UDF2 = null;
            }

            if (ssdhInfo.SSHD_UDF3 != null)
            {
                ssdhInfo.SSHD_UDF3 = null;
            }
            if (ssdhInfo.SSHD_UDF6 != null)
            {
                ssdhInfo.SSHD_UDF6 = null;
            }
            if (ssdhInfo.SSHD_UDF7 != null)
            {
                ssdhInfo.SSHD_UDF7 = null;
            }

            // A new asset code may not already be used by another row of the same order.
            if (!string.IsNullOrEmpty(newAssetCode))
            {
                CheckAssetCodeExsit(newAssetCode, ssdhInfo);
            }

            // Asset-only path: the old asset code is appended to the UDF10 history, UDF8 keeps the
            // previous UDF1, and UDF1 takes the new code.
            if (string.IsNullOrEmpty(toSerial) && !string.IsNullOrEmpty(newAssetCode) && oldAssetCode != newAssetCode)
            {
                // Builds a comma-separated history. For example, UDF10 "A1" with old code "A2"
                // becomes "A1,A2", and an empty UDF10 becomes just "A2".
                ssdhInfo.SSHD_UDF10 += string.IsNullOrEmpty(ssdhInfo.SSHD_UDF10) ? oldAssetCode : "," + oldAssetCode;
                ssdhInfo.SSHD_UDF8 = ssdhInfo.SSHD_UDF1;
                ssdhInfo.SSHD_UDF1 = newAssetCode;
                _repo.Update(ssdhInfo);
                _unitofWork.Commit(true);
                return "替换成功";
            }

            // The serial checks run only when a serial is being replaced; the new serial must be
            // 20 characters long, match the SKU's barcode prefix, and not be in use.
            CheckOldSerial(serialfromGuid, ssdhInfo);//检查原出库明细是否存在

            CheckNewSerialIsExist(toSerial, ssdhInfo);//检查新序列号
            // Without the stock check, the old serial goes back to inventory and the history row
            // is replaced by a copy that carries the new serial; the replacement needs no
            // inventory row.
            if (!IsCheckSerialInStock)
            {
                OldSerialExcute(ssdhInfo);
                return NoCheckInStock(toSerial, ssdhInfo, oldAssetCode, newAssetCode);
            }
            // With the stock check, the replacement must exist in inventory with SERIAL_STATUS at
            // most 10 and the same SKU.
            inv_serial newSerial = _repo.Get<inv_serial>(s => s.SERIAL_NO == toSerial);

            CehckSerial(newSerial);//检查序列号是否存在

            CheckSerialStatus(newSerial);//检查序列号状态

            CheckNewAndOldSerialSku(ssdhInfo, newSerial);//检查新序列号与旧序列号货品是否匹配

            // The new inventory serial takes the order and line of the row it replaces before its
            // data is copied into the new history row.
            SetNewSerialVal(ssdhInfo, newSerial);//设置新序列号状态是占用

            InsertNewSerial(ssdhInfo, newSerial, oldAssetCode, newAssetCode);//新增出库明细

            // The old serial is returned to inventory and its history row is deleted by GUID.
            updateOldSerial(serialfromGuid, ssdhInfo);//删除源出库明细

            // The replacement's inventory row is removed once its data has been copied into the
            // new history row.
            _repo.Delete(newSerial);//删除序列号

            // A single commit covers the insert and both deletes, so either all of them are saved
            // together or none is.
            _unitofWork.Commit(true);

            return "替换成功";

        }

        private void CheckAssetCodeExsit(string newAssetCode, shipping_serial_detail_history ssdhInfo)
        {
            // The row being edited is excluded by GUID, so keeping its own asset code does not
            // count as a duplicate.
            var assetModel = _repo.Get<shipping_serial_detail_history>(s => s.SSHD_UDF1 == newAssetCode && s.SHIPPING_ORDER_ID == ssdhInfo.SHIPPING_ORDER_ID && s.SERIAL_GUID != ssdhInfo.SERIAL_GUID);
            if (assetModel != null)
            {
                throw new BusinessException(C.R($"资产码:{newAssetCode}重复录入"));
            }
        }

        private string NoCheckInStock(string toSerial, shipping_serial_detail_history ssdhInfo, string oldAssetCode, string newAssetCode)
        {
            // A JSON round trip makes a detached copy of the row; the copy can be inserted as a
            // new entity while the original is deleted.
            shipping_serial_detail_history model = JsonConvert.DeserializeObject<shipping_serial_detail_history>(JsonConvert.SerializeObject(ssdhInfo));

            _repo.Delete(ssdhInfo);

            model.WH_ID = CommonMethod.GetWhGid(_unity);
            // The copy gets a new GUID and the new serial, keeps the old serial in FROM_SERIAL_NO,
            // and has its dates cleared so AutoFillModelData sets them again.
            model.SERIAL_GUID = Guid.NewGuid().ToString("N");
            model.SERIAL_NO = toSerial;
            model.FROM_SERIAL_NO = ssdhInfo.SERIAL_NO;
            model.CREATED_DATE = null;
            model.UPDATED_DATE = null;
            // Same asset-code swap as in SerialReplace, applied to the copy. For example, UDF1
            // "A1" with new code "A2" leaves UDF8 = "A1", UDF1 = "A2" and "A1" appended to UDF10.
            if (!string.IsNullOrEmpty(newAssetCode) && oldAssetCode != newAssetCode)
            {
                model.SSHD_UDF10 += string.IsNullOrEmpty(ssdhInfo.SSHD_UDF10) ? model.SSHD_UDF1 : "," + model.SSHD_UDF1;
                model.SSHD_UDF8 = model.SSHD_UDF1;
                model.SSHD_UDF1 = newAssetCode;
            }

            // UDF9 keeps a comma-separated history of replaced serials. Replacing S1 with an empty
            // history gives "S1", and replacing it again later gives "S1,S2".
            model.SSHD_UDF9 += string.IsNullOrEmpty(ssdhInfo.SSHD_UDF9) ? ssdhInfo.SERIAL_NO : "," + ssdhInfo.SERIAL_NO;
            new BaseService().AutoFillModelData(model);

            _repo.Insert(model);

            _unitofWork.Commit(true);

            return "替换成功";
        }

        private void InsertNewSerial(shipping_serial_detail_history ssdhInfo, inv_serial newSerial, string oldAssetCode, string newAssetCode)
        {
            // The new history row starts from the inventory serial's fields, and the order, source
            // and history values are then taken from the row being replaced.
            var ssdhModel = new shipping_serial_detail_history();
            WmsAutoMapper.Mapper.Map<inv_serial, shipping_serial_detail_history>(newSerial, ssdhModel);
            ssdhModel.WH_ID = CommonMethod.GetWhGid(_unity);
            ssdhModel.SERIAL_GUID = Guid.NewGuid().ToString("N");
            // The new row is given SHIPPING_SERIAL_STATUS 30 and the same SERIAL_FROM as the
            // replaced row.
            ssdhModel.SHIPPING_SERIAL_STATUS = 30;
            ssdhModel.SERIAL_FROM = ssdhInfo.SERIAL_FROM;
            ssdhModel.FROM_SERIAL_NO = ssdhInfo.SERIAL_NO;
            if (!string.IsNullOrEmpty(newAssetCode) && oldAssetCode != newAssetCode)
            {
                // Builds the asset history from the old row, as in the other replacement paths,
                // and assigns it instead of appending to the mapped value.
                ssdhModel.SSHD_UDF10 = ssdhInfo.SSHD_UDF10 + (string.IsNullOrEmpty(ssdhInfo.SSHD_UDF10) ? ssdhInfo.SSHD_UDF1 : "," + ssdhInfo.SSHD_UDF1);
                ssdhModel.SSHD_UDF8 = ssdhInfo.SSHD_UDF1;
                ssdhModel.SSHD_UDF1 = newAssetCode;
            }


            ssdhModel.SSHD_UDF9 = ssdhInfo.SSHD_UDF9 + (string.IsNullOrEmpty(ssdhInfo.SSHD_UDF9) ? ssdhInfo.SERIAL_NO : "," + ssdhInfo.SERIAL_NO);

            new BaseService().AutoFillModelData(ssdhModel);
            // The row is only added here; SerialReplace commits it together with the deletes.
            _repo.Insert(ssdhModel);
        }

        private static void SetNewSerialVal(shipping_serial_detail_history ssdhInfo, inv_serial newSerial)
        {
            // Sets SERIAL_STATUS 60 and ties the inventory serial to the order and order line of
            // the row being replaced.
            newSerial.SERIAL_STATUS = 60;
            newSerial.SHIPPING_ORDER_ID = ssdhInfo.SHIPPING_ORDER_ID;
            newSerial.ORDER_LINE_ID = ssdhInfo.ORDER_LINE_ID;
        }

        private void CheckNewSerialIsExist(string toSerial, shipping_serial_detail_history ssdhInfo)
        {
            // Serials must be exactly 20 characters; a null toSerial is not handled here.
            if ((toSerial.Length) != 20)
                throw new BusinessException("条码不等于20位");
            // The SKU barcode's B_UDF7 must equal either the first 13 or the first 9 characters of
            // the new serial.
            var sku = _repo.Get<sku_barcode>(s => s.SKU_ID == ssdhInfo.SKU_ID);
            var bCode13 = sku.B_UDF7;
            var barCode13 = toSerial.Substring(0, 13);
            if (bCode13 != barCode13)
            {
                var barCode9 = toSerial.Substring(0, 9);
                if (bCode13 != barCode9)
                {
                    throw new BusinessException("条码非法9位13位不正确，请检查条码重新导入");
                }
            }
            List<shipping_serial_detail_history> shippingSerialDetailHistoryList = new List<shipping_serial_detail_history>();
            // Only history rows created within the last month are checked for reuse of the serial.
            DateTime queryData = DateTime.Now.AddMonths(-1);
            shippingSerialDetailHistoryList = _repo.GetByQuery<shipping_serial_detail_history>(s => s.SERIAL_NO == toSerial && s.CREATED_DATE >= queryData, true, false);
            // The same serial already present on this order is rejected as a duplicate entry.
            if (shippingSerialDetailHistoryList.FirstOrDefault(s => s.SERIAL_NO == toSerial && s.SHIPPING_ORDER_ID == ssdhInfo.SHIPPING_ORDER_ID) != null)
            {
                throw new BusinessException(C.R($"条码:{toSerial}录入重复"));
            }

            // The current order is added so its owner and order type can be compared with the
            // orders that used the serial recently.
            var shippingOrderIDs = shippingSerialDetailHistoryList.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList();
            shippingOrderIDs.Add(ssdhInfo.SHIPPING_ORDER_ID);
            var shippingOrderList = _repo.GetByQuery<shipping_order>(s => shippingOrderIDs.Contains(s.SHIPPING_ORDER_ID), true, false);
            var currenOrder = shippingOrderList.FirstOrDefault(d => d.SHIPPING_ORDER_ID == ssdhInfo.SHIPPING_ORDER_ID);
            if (currenOrder == null)
            {
                throw new BusinessException(C.R($"订单:{ssdhInfo.SHIPPING_ORDER_ID}不存在"));
            }
            // The serial is rejected if any other recent order with the same owner and order type
            // uses it; orders of a different owner or type do not block it.
            if (shippingOrderList.FindAll(d => d.SHIPPING_ORDER_ID != ssdhInfo.SHIPPING_ORDER_ID
            && d.OWNER_ID == currenOrder.OWNER_ID
            && d.ORDER_TYPE_SC == currenOrder.ORDER_TYPE_SC).Any())
            {
                throw new BusinessException(C.R($"序列号:{toSerial}已经在其他订单中存在"));
            }
        }

        private static void CheckOldSerial(string serialfromGuid, shipping_serial_detail_history ssdhInfo)
        {
            // SerialReplace already throws when the row is missing, so this check only repeats it
            // with the GUID in the message.
            if (ssdhInfo == null)
            {
                throw new BusinessException("该记录不存在" + serialfromGuid + "不存在");
            }
        }

        private static void CehckSerial(inv_serial newSerial)
        {
            if (newSerial == null)
            {
                throw new BusinessException("置换序列号不存在");
            }
        }

        private static void CheckSerialStatus(inv_serial newSerial)
        {
            // Serials with a status above 10 cannot be used as replacements.
            if (newSerial.SERIAL_STATUS > 10)
            {
                throw new BusinessException("置换序列号已出库");
            }
        }

        private static void CheckNewAndOldSerialSku(shipping_serial_detail_history ssdhInfo, inv_serial newSerial)
        {
            if (ssdhInfo.SKU_ID != newSerial.SKU_ID)
            {
                throw new BusinessException("置换序列号货品与原货品不匹配");
            }
        }

        private void updateOldSerial(string serialfromGuid, shipping_serial_detail_history ssdhInfo)
        {
            //把源序列号设置为INV_SERIAL中的
            OldSerialExcute(ssdhInfo);
            // The history row is deleted by GUID after the old serial has been returned to
            // inventory.
            _repo.BatchDelete<shipping_serial_detail_history>(s => s.SERIAL_GUID == serialfromGuid);
        }

        private void OldSerialExcute(shipping_serial_detail_history ssdhInfo)
        {
            // An existing inventory row is reset to status 10 with its order and line cleared;
            // otherwise a new status-10 inventory row is created from the history row.
            var invSerial = _repo.Get<inv_serial>(i => i.SERIAL_NO == ssdhInfo.SERIAL_NO);
            if (invSerial != null)
            {
                invSerial.SERIAL_STATUS = 10;
                invSerial.SHIPPING_ORDER_ID = null;
                invSerial.ORDER_LINE_ID = null;
                _repo.Update(invSerial);
            }
            else
            {
                // The new row gets a fresh GUID and the current warehouse, and has all order and
                // source links cleared.
                inv_serial model = new inv_serial();
                WmsAutoMapper.Mapper.Map<shipping_serial_detail_history, inv_serial>(ssdhInfo, model);
                model.WH_ID = CommonMethod.GetWhGid(_unity);
                model.SERIAL_GUID = Guid.NewGuid().ToString("N");
                model.SERIAL_STATUS = 10;
                model.SHIPPING_ORDER_ID = null;
                model.ORDER_LINE_ID = null;
                model.SERIAL_FROM = null;
                model.FROM_SERIAL_NO = null;
                new BaseService().AutoFillModelData(model);
                _repo.Insert(model);
            }
        }














        #region 出库单状态修改

        /// <summary>
        /// Sets every listed shipping order, with its detail, pick and stock-up lines, to the given
        /// status, committing each order separately. The returned list holds only orders that were
        /// missing, skipped or failed; successful orders add no entry.
        /// </summary>
        public List<ShippingResult> ShippingOrderStatusUpdate(List<string> keyValues, int StatusStr)
        {
            IWmsWorkContext wc = _unity;
            List<ShippingResult> errMsg = new List<ShippingResult>();
            MessageTool messageTool = wc.Resolve<MessageTool>();
            // These locals shadow the class fields of the same names: _unitOfWork commits each
            // order, and _unitofWork is the wrapper used only for Reset in the catch.
            var _repo = wc.Resolve<CrudRepository<shipping_order>>();
            var _repoDetails = wc.Resolve<CrudRepository<shipping_order_detail>>();
            var _stockupDetailRepo = wc.Resolve<CrudRepository<shipping_stockup_detail>>();
            var _pickDetailRepo = wc.Resolve<CrudRepository<shipping_pick_detail>>();
            var _processListRepo = wc.Resolve<CrudRepository<shipping_process_list>>();
            var _shippingTransportRepo = wc.Resolve<CrudRepository<shipping_transport>>();
            var _shippingTradePartnerRepo = wc.Resolve<CrudRepository<shipping_trade_partner>>();
            var _shippingUdfRepo = wc.Resolve<CrudRepository<shipping_udf>>();
            var _processRepo = wc.Resolve<CrudRepository<shipping_process>>();
            var _unitOfWork = wc.Resolve<UnitOfWork<scmwmsContext>>();
            var _unitofWork = wc.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var _outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            CrudRepositoryBase _repoBase = wc.Resolve<CrudRepositoryBase>();
            var _outboundFunction = _unity.Resolve<OutboundFunction>();
            IShippingOrderProcessService shippingOrderProcessService = wc.Resolve<IShippingOrderProcessService>();
            // dcValue maps status codes to operation-step names for messages, and sclist supplies
            // the Chinese and English status descriptions.
            var dcValue = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", wc);
            var sclist = CacheMethod.GetSysCodeDetail("OrderStatus", wc);
            var usr = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> batchIdList = new List<string>();


            foreach (var item in keyValues)
            {
                ShippingResult sr = new ShippingResult();
                try
                {
                    var shippingOrdermodel = _repo.GetByID(item);
                    if (shippingOrdermodel == null)
                    {
                        // A missing order adds an entry with only an error message and no order
                        // id.
                        errMsg.Add(new ShippingResult { ERROR_MSG = C.R("OutboundInfoService_000027") });
                        continue;
                    }

                    // The result is filled with the order's current status and totals before
                    // anything changes; it is added to the list only on a skip or a failure.
                    sr = new ShippingResult
                    {
                        SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID,
                        STATUS_CODE = shippingOrdermodel.ORDER_STATUS_SC.ToString(),
                        CHN_STATUS = sclist.FirstOrDefault(f => f.SYS_CODE == shippingOrdermodel.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_CH,
                        STATUS = sclist.FirstOrDefault(f => f.SYS_CODE == shippingOrdermodel.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_EN,
                        TOTAL_ALLOCATED_QTY = shippingOrdermodel.TOTAL_ALLOCATED_QTY.ToString(),
                        TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ORDER_QTY.ToString(),
                        TOTAL_PICKED_QTY = shippingOrdermodel.TOTAL_PICKED_QTY.ToString(),
                        TOTAL_SHIPPED_QTY = shippingOrdermodel.TOTAL_SHIPPED_QTY.ToString(),
                        ERROR_MSG = string.Format(C.R("OutboundInfoService_000070"), shippingOrdermodel.SHIPPING_ORDER_ID, dcValue[StatusStr.ToString()].ToString())
                    };
                    // Cancelled orders may only move to Closed, and Closed orders cannot move to
                    // any other status.
                    if (shippingOrdermodel.ORDER_STATUS_SC == CommonStatus.Cancelled && StatusStr != CommonStatus.Closed)
                    {
                        sr.ERROR_MSG = string.Format(C.R("OutboundInfoService_000070"), shippingOrdermodel.SHIPPING_ORDER_ID, dcValue[StatusStr.ToString()].ToString());
                        errMsg.Add(sr);
                        continue;
                    }

                    //订单状态为已关闭的订单无法修改
                    if (shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        sr.ERROR_MSG = string.Format(C.R("OutboundInfoService_000071"), shippingOrdermodel.SHIPPING_ORDER_ID, dcValue[StatusStr.ToString()].ToString());
                        errMsg.Add(sr);
                        continue;
                    }

                    // Transport, trade partner and UDF rows are read before the status changes, so
                    // they can be mapped into the event DTO afterwards.
                    var shippingTrans = _shippingTransportRepo.GetByID(shippingOrdermodel.SHIPPING_ORDER_ID);
                    var shippingpartner = _shippingTradePartnerRepo.GetByID(shippingOrdermodel.SHIPPING_ORDER_ID);
                    var shippingUdf = _shippingUdfRepo.GetByID(shippingOrdermodel.SHIPPING_ORDER_ID);
                    var orgStatus = shippingOrdermodel.ORDER_STATUS_SC;
                    ShippingOrderEditDTO sod = null;

                    // The new status is written to the order, its detail lines and pick lines, and
                    // to the stock-up lines' STOCKUP_STATUS_SC.
                    shippingOrdermodel.ORDER_STATUS_SC = StatusStr;
                    var models = _repoDetails.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                    foreach (var model in models)
                    {
                        model.ORDER_STATUS_SC = StatusStr;
                    }
                    var pickModels = _pickDetailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                    foreach (var model in pickModels)
                    {
                        model.ORDER_STATUS_SC = StatusStr;
                    }
                    var stockupModels = _stockupDetailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();

                    foreach (var model in stockupModels)
                    {
                        model.STOCKUP_STATUS_SC = StatusStr;
                    }
                    //波次单关闭，波次明细未关闭，把其他未关闭订单的波次改成关闭
                    if (shippingOrdermodel.ORDER_STATUS_SC == CommonStatus.Closed
                        && (!string.IsNullOrEmpty(shippingOrdermodel.IS_WAVE))
                        && (!string.IsNullOrEmpty(shippingOrdermodel.WAVE_ID))
                        && shippingOrdermodel.IS_WAVE == "Y")
                    {
                        // When a wave order is closed and no other order in its wave is still
                        // open, the wave is also set to Closed.
                        if (
                            !_repoBase.GetQueryableByQuery<shipping_order>(w =>
                                        w.WAVE_ID == shippingOrdermodel.WAVE_ID
                                        && w.SHIPPING_ORDER_ID != shippingOrdermodel.SHIPPING_ORDER_ID
                                        && w.ORDER_STATUS_SC != CommonStatus.Closed
                                        , false).Any()
                            )
                        {
                            var waveModel = _repoBase.GetByID<wave>(shippingOrdermodel.WAVE_ID);
                            if (
                                (waveModel != null)
                                && (waveModel.WAVE_STATUS_SC != CommonStatus.Closed.ToString()))
                            {
                                waveModel.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
                                waveModel.UPDATED_BY = usr.UserID;
                                waveModel.UPDATED_DATE = DateTime.Now;
                            }
                        }
                    }

                    var shippingOrderid = item;
                    // The process-list step matching the new status, if there is one, is marked
                    // Complete with both start and end set to now.
                    var processModel = _processListRepo.GetByQuery(d => d.ORDER_ID == shippingOrderid && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();
                    if (processModel != null)
                    {
                        processModel.PROCESS_STATUS = ProcessStatus.Complete;
                        processModel.EXECUTE_B_DATE = DateTime.Now;
                        processModel.EXECUTE_E_DATE = DateTime.Now;
                        processModel.AutoFillModelData(_unity);
                    }

                    // CLOSED_DATE is set to now whatever the target status is.
                    shippingOrdermodel.CLOSED_DATE = DateTime.Now;
                    // Two operation-log entries are written with the same message format and
                    // different operation codes.
                    _outboundCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", "{1}" + dcValue[StatusStr.ToString()].ToString(), "CloseOrder", _unity, _unitOfWork);
                    _outboundCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", "{1}" + dcValue[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", _unity, _unitOfWork);
                    sod = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);
                    WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shippingTrans, sod);
                    WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingpartner, sod);
                    WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUdf, sod);
                    // The close event code is registered, and the post event log is saved only
                    // when messageTool reports it as registered.
                    messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CLOSE);
                    if (messageTool.IsRegisterPostStandardEventLog)
                        messageTool.SaveStandardPostEventLog(sod, shippingOrdermodel.SHIPPING_ORDER_ID, null, null, false);

                    // The detail lines are mapped onto the DTO only for orders whose original
                    // status was Shipped or later, and this happens after the event log call.
                    if (orgStatus >= OrderStatus.Shipped)
                    {
                        sod.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(models);
                    }

                    // Each order is committed on its own, so an earlier order's changes stay saved
                    // when a later one fails.
                    _unitOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // Reset drops the failed order's pending changes, and the entry's message
                    // starts with the order key.
                    _unitofWork.Reset();
                    sr.ERROR_MSG = item + string.Format(",{0}" + C.R("OutboundInfoService_000081") + ";", dcValue[StatusStr.ToString()].ToString()) + ex.Message;
                    errMsg.Add(sr);
                    continue;
                }
            }

            // Contains only the skipped and failed orders; an empty list means every order was
            // updated.
            return errMsg;
        }

        #endregion

    }



}
