/*
 * Provides warehouse operations for serial numbers, stock counts, receipt and order posting, and
 * quality-check storage locations. Reads go through the repository `_repo` or the per-receipt and
 * per-count caches resolved from `_unity`. Writes are queued on `_unitofWorkWrap` and saved by one
 * `Commit` at the end of each public operation. Some steps also call external services: the
 * configuration client for middle-table serials and warehouse data, a `ServiceClient` push for
 * posting, and the event log for order transfers. The current warehouse (`_whModel`) and the
 * logged-in user are fetched once per instance and reused by every method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.AuthSecurity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonTools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Message.DTO.WMSDTO.CustomsDeclaration.Calvinix;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.CALVINIX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.ExceptionEx;
using SCM.WMS7.DTO.Oauth;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Calvinix;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.Wrapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.IListExtensions;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass;
using SCM.Configration.DTO.Dto;
using SCM.WMS7.DTO.Common.Calvinix;
using SCM.WMS7.DTO.CustomsDeclaration.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.Calvinix;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.CustomsDeclaration.OutboundOrder.Common;
using SCM.WMS7.Service.CusMessage.Process;
using BusinessException = Quantum.FrameWorkCore.ExceptionEx.BusinessException;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class CalvinixService : BaseService, ICalvinixService, IAppService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitOfWork;

        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// Fetches the logged-in user once from `UserContext` and keeps it in `_user`, so later
        /// calls on the same instance reuse that first result.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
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
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return _unitOfWork; }
        }


        private NextNumGenService _nextNumberGenService;

        private WHConfigQueryDTO _whModel;

        private readonly BaseInfoService _baseInfoService;

        private SCM.WMS7.Service.Inbound.InboundFunction _inboundFunction;

        private CacheLocInfo _cacheLocInfo;

        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CalvinixService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitOfWork = unitOfWork;
            this._unitofWorkWrap = unitofWorkWrap;
            // The warehouse configuration and the receipt cache are resolved once, here, so every
            // method of this instance works against the same warehouse and cache object.
            this._whModel = unity.Resolve<WHConfigQueryDTO>();
            this._cacheReceiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return _unitofWorkWrap; }
        }

        private CacheReceiptRelatedData _cacheReceiptRelatedData;

        private ReceiptReceivingAppService receiptReceivingAppService;

        private BaseInfoService service;

        /// <summary>
        /// 
        /// 获取序列号
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<string> GetSerialNos(string receiptId)
        {
            // `Register` points the shared receipt cache at this receipt before `GetRSDs` reads
            // its serial details. The list is returned as stored, so duplicate serial numbers are
            // kept.
            _cacheReceiptRelatedData.Register(receiptId);
            var serialDetails = _cacheReceiptRelatedData.GetRSDs();
            serialDetails.CheckListExists(Tips.SERIAL_DETAIL_NOT_EXISTED, C.R("序列号明细不存在,请检查"));
            return serialDetails.Select(p => p.SERIAL_NO).ToList();
        }

        /// <summary>
        /// 判断入库单商品是否序列号管理
        /// </summary>
        /// <param name="receiptId">入库单</param>
        /// <param name="lpnId">LPN</param>
        /// <returns>true需要序列号,false不需要</returns>
        public bool IsServialReceive(string receiptId, string lpnId)
        {
            // Only the receipt is registered, so the check covers every serial detail of the
            // receipt; `lpnId` appears only in the error text.
            _cacheReceiptRelatedData.Register(receiptId);
            var serialDetails = _cacheReceiptRelatedData.GetRSDs();
            serialDetails.CheckListExists(Tips.SERIAL_DETAIL_NOT_EXISTED, C.R("序列号明细不存在,请检查"));
            // A serial number starting with "$$" counts as virtual. Example: ["$$1","$$2"] returns
            // false, ["A1","A2"] returns true, and ["$$1","A2"] throws before the return is
            // reached.
            if (serialDetails.Any(p => p.SERIAL_NO.StartsWith("$$")))
            {
                if (serialDetails.Any(p => !p.SERIAL_NO.StartsWith("$$")))
                {
                    throw new BusinessException(C.R("入库单:" + receiptId + "LPN:" + lpnId +
                                                    "不允许真实序列号和虚拟序列号混装，请检查!"));
                }
            }

            //如果序列号都不是"$$"开头，当做序列号管理
            return serialDetails.All(p => !p.SERIAL_NO.StartsWith("$$"));
        }

        /// <summary>
        ///  序列号数据处理
        /// </summary>
        /// <param name="details"></param>
        private void SerialProcess(List<SerialDetail> details)
        {
            // A null or empty list changes nothing.
            if (details == null || !details.Any())
            {
                return;
            }

            //序列号获取装箱号
            var serialNos = details.Select(p => p.SERIAL_NO).Distinct().ToList();
            // One query loads every stored `receipt_serial_detail` whose `SERIAL_NO` is among the
            // distinct numbers, so each matching serial costs no extra query.
            var serialInvs = _repo.GetByQuery<receipt_serial_detail>(p => serialNos.Contains(p.SERIAL_NO));
            if (serialInvs == null || !serialInvs.Any())
            {
                return;
            }

            foreach (var item in details)
            {
                // The first stored row with the same serial number supplies the case ID. Detail
                // rows with no match keep their `INV` untouched.
                var serialDetail = serialInvs.FirstOrDefault(p => p.SERIAL_NO == item.SERIAL_NO);
                if (serialDetail != null)
                {
                    if (item.INV==null)
                    {
                        // `INV` is created on demand so `CASE_ID` can be written even when the
                        // caller left it null.
                        item.INV=new InvKeyDTO();
                    }
                    item.INV.CASE_ID = serialDetail?.CASE_ID;

                   
                }

            }
        }


        private Dictionary<string, string> invCountFields;


        /// <summary>
        /// Rebuilds the lookup from lowercase field keys to column names each time it is called.
        /// Calling it again replaces the dictionary rather than adding duplicate keys, which
        /// `Dictionary.Add` would reject.
        /// </summary>
        private void InitInvCountFields(List<string> lotAttrFields)
        {
            invCountFields = new Dictionary<string, string>();
            invCountFields.Add("lotattr01", "LOT_ATTR01");
            invCountFields.Add("lotattr02", "LOT_ATTR02");
            invCountFields.Add("lotattr03", "LOT_ATTR03");
            invCountFields.Add("lotattr04", "LOT_ATTR04");
            invCountFields.Add("lotattr05", "LOT_ATTR05");
            invCountFields.Add("lotattr06", "LOT_ATTR06");
            invCountFields.Add("lotattr07", "LOT_ATTR07");
            invCountFields.Add("lotattr08", "LOT_ATTR08");
            invCountFields.Add("lotattr09", "LOT_ATTR09");
            invCountFields.Add("lotattr10", "LOT_ATTR10");
            invCountFields.Add("lotattr11", "LOT_ATTR11");
            invCountFields.Add("lotattr12", "LOT_ATTR12");
            invCountFields.Add("lotattr13", "LOT_ATTR13");
            invCountFields.Add("lotattr14", "LOT_ATTR14");
            invCountFields.Add("lotattr15", "LOT_ATTR15");
            invCountFields.Add("receiptid", "RECEIPT_ID");
            invCountFields.Add("producedate", "PRODUCE_DATE");
            invCountFields.Add("expiredate", "EXPIRE_DATE");
            invCountFields.Add("factorycode", "FACTORY_CODE");
            invCountFields.Add("storagelocation", "STORAGE_LOCATION");
        }

        /// <summary>
        /// Dto2 转换为库存序列号修改所需的DTO
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="serialEditDto"></param>
        /// <param name="mapFields"></param>
        /// <returns></returns>
        private InvCountScanPara ConvertToInvCountScanPara(InvCountSerialDTO dto,
            InvSerialEditDTO serialEditDto, Dictionary<string, string> mapFields)
        {
            // Location, owner, SKU and LPN come from the count DTO first; `MapData` then works on
            // the remaining fields named in `mapFields`.
            InvCountScanPara invCountScanPara = new InvCountScanPara();
            invCountScanPara.loc = dto.Loc;
            // 序列号商品配置
            invCountScanPara.ownerid = dto.ScanData.OWNER_ID;
            invCountScanPara.skuid = dto.ScanData.SKU_ID;
            invCountScanPara.lpnId = dto.LPN_ID;

            CommonMethod.MapData(serialEditDto, invCountScanPara, mapFields);
            return invCountScanPara;
        }

        private List<string> GetLotAttrFieldsByRule(InvCountSerialDTO dto)
        {
            // The tracked fields come from the count's rule. The rule details are filtered by
            // `IS_FST_COUNT_TRACKING` for a first count (`FST`) and by `IS_REC_COUNT_TRACKING` for
            // every other count type.
            var invCount = _repo.GetByID<inv_count>(new object[] { dto.InvCountId });
            var invCountRuleDetail = _repo.GetQueryableByQuery<inv_count_rule_detail>(n =>
                n.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID);
            if (dto.InvCountDetailType == InvCountType.FST)
            {
                invCountRuleDetail = invCountRuleDetail.Where(n => n.IS_FST_COUNT_TRACKING == "Y");
            }
            else
            {
                invCountRuleDetail = invCountRuleDetail.Where(n =>
                    n.IS_REC_COUNT_TRACKING == "Y");
            }

            return invCountRuleDetail.Select(n => n.FIELD_ID).ToList();
        }

        private void CheckSerialNumberMatch(InvCountSerialDTO dto, List<inv_serial> serialDetails)
        {
            // Scanned serials must all lie on one LPN, and that LPN must be the one being counted.
            // Example: LPNs {L1} with `dto.LPN_ID` L1 pass; {L1,L2} throws listing both; {L2}
            // against L1 throws. An empty serial list passes.
            var lpnids = serialDetails.Select(p => p.LPN_ID).Distinct().ToList();
            if (lpnids == null || !lpnids.Any())
            {
                return;
            }
            //混装 扫描点击小LPN 时
            if (lpnids.Count > 1)
            {
                throw new BusinessException(
                    C.R("扫描序列号LPN不唯一," + string.Join(",", lpnids) + "请检查!"));
            }

            if (lpnids.First() != dto.LPN_ID)
            {
                throw new BusinessException(C.R("序列号LPN和盘点LPN" + dto.LPN_ID +
                                                "不一致,请检查!"));
            }
        }


        private void CheckSerialNoDuplicate(List<InvSerialEditDTO> serialDtos)
        {
            //序列号检查--重复
            List<string> duplicateSerialNos =
                (from n in serialDtos.Select(p => p.SERIAL_NO).ToList()
                    group n by n
                    into g
                    where g.Count() > 1
                    select g.Key).ToList();
            if (duplicateSerialNos.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("序列号[{0}]重复"),
                    duplicateSerialNos.Plain(null, ",")));
            }
        }

        private void CheckMsg(bool isException, string msg)
        {
            if (isException)
            {
                // A null message is turned into an empty string before it is passed to `C.R`.
                throw new BusinessException(C.R(msg ?? ""));
            }
        }

        private void CheckCountQty(decimal countQty)
        {
            // Zero and negative quantities are both rejected.
            if (countQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("盘点数量必须大于0")));
            }
        }

        /// <summary>
        /// 盘点确认-出库--序列号
        /// </summary>
        /// <param name="invCountId"></param>
        public void InvCountConfirmProcessShippingSerial(string invCountId)
        {
            // Written to `PACK_QTY` on every history row, so each serial is recorded as one unit.
            int packQty = 1;

            // The count cache is disposed at the end of this block, so every cache read happens
            // inside it. The `Commit` that saves the queued work comes after it.
            using (var cacheInvCountRelatedData = _unity.Resolve<CacheInvCountRelatedData>())
            {
                // 获取 缓存
                cacheInvCountRelatedData.Register(invCountId);
                var invCount = cacheInvCountRelatedData.GetOrder();
                invCount.CheckExists(Tips.INVCOUNT_NOT_EXISTED);

                //检查PO是否存在
                var order = _repo.Get<shipping_order>(p =>
                    p.EXTERNAL_ORDER_ID == invCountId);
                if (order == null)
                {
                    return;
                }


                var cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                cacheShippingOrderRelatedData.Register(order.SHIPPING_ORDER_ID);

                //2.处理出库序列号信息
                //盘点序列号表（inv_count_serial） 
                //按照盘点商品的预设条件：OWNERID，SKUID，LOTxx 条件 
                //1.查询 出库订单中的商品信息，
                //查询出每行中所有的的序列号信息，替换掉自动带出库中的序列号信息
                var invCountSerials = cacheInvCountRelatedData.GetSerials();
                if (invCountSerials == null || !invCountSerials.Any())
                {
                    return;
                }

                //盘盈的才自动带入出库
                var shipAddSerails = invCountSerials.Where(p => p.IS_DIFF == "Y" && p.IS_ADD == "N")
                    .ToList();
                if (shipAddSerails == null || !shipAddSerails.Any())
                {
                    return;
                }

                var serialNos = shipAddSerails.Select(p => p.SERIAL_NO).Distinct().ToList();
                // Stock serial rows for these numbers are loaded now and deleted after the history
                // rows are queued.
                var existSerials = _repo.GetByQuery<inv_serial>(n => serialNos.Contains(n.SERIAL_NO))
                    .ToList();
                var shippingDetails = _repo.GetByQuery<v_shipping_detail_list>(n =>
                    n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();

                // Only fields the rule tracks on recount are used to build the matching key,
                // regardless of the count type.
                var lotAttrFields = _repo
                    .GetQueryableByQuery<inv_count_rule_detail>(n =>
                        n.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID &&
                        n.IS_REC_COUNT_TRACKING == "Y").Select(n => n.FIELD_ID).ToList();

                // Serials are grouped under the key `GenerateUniqueKey` builds from the tracked
                // fields. Each shipping detail then builds its key the same way, so a detail line
                // draws only from the group with its key.
                var groupDict = shipAddSerails.GroupBy((g) =>
                    CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(
                    (k) => k.Key, (v) => v.ToList());
                var serialDetailHistory = new List<shipping_serial_detail_history>();
                foreach (var shippingDetail in shippingDetails)
                {
                    var key = CommonMethod.GenerateUniqueKey(shippingDetail, lotAttrFields.ToArray());
                    if (groupDict.ContainsKey(key))
                    {
                        var serials = groupDict[key];
                        if (serials != null && serials.Any())
                        {
                            // A null order quantity is read as 0.
                            var orderQty = shippingDetail.ORDER_QTY.GetValueOrDefault();
                            //计算数量
                            while (true)
                            {
                                var packQtyLocal = 1;
                                var serial = serials.First();

                                //记录修改日志
                                var shipSerialHistory =
                                    serial.Map<inv_count_serial, shipping_serial_detail_history>();
                                shipSerialHistory.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                                shipSerialHistory.ORDER_LINE_ID = shippingDetail.LINE_ID;
                                shipSerialHistory.SHIPPING_SERIAL_STATUS =
                                    ShippingOrderSerialStatus.Shipped;
                                shipSerialHistory.SERIAL_GUID = CommonMethod.GenerateGUID();
                                shipSerialHistory.PACK_QTY = packQty;
                                serialDetailHistory.Add(shipSerialHistory);
                                // Each pass uses one serial and lowers the remaining quantity by
                                // at most 1. Example: `ORDER_QTY` 3 with 5 serials in the group
                                // writes 3 history rows, and the 2 left stay in the group for a
                                // later detail line with the same key. With `ORDER_QTY` 0, one
                                // serial is still used before the loop stops.
                                var tempCount = Math.Min(packQtyLocal, orderQty);
                                orderQty -= tempCount;

                                // Removing the serial from the list held in `groupDict` means a
                                // serial used here is never assigned to another detail line.
                                serials.Remove(serial);
                                if (orderQty == 0 || serials.Count == 0)
                                {
                                    break;
                                }
                            }


                            if (groupDict.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                }



                if (serialDetailHistory != null && serialDetailHistory.Any())
                {
                    _unitofWorkWrap.Insert(serialDetailHistory);
                }

                //清空现有盘点序列号库存  数据保留到出库事务后处理
                _unitofWorkWrap.Delete(existSerials);
            }

            _unitofWorkWrap.Commit();
        }

        /// <summary>
        ///  触发订单过账
        /// </summary>
        /// <param name="msgId">消息ID</param>
        /// <param name="orderIds">订单号</param>
        public void TriggerOrderTransfer(string msgId, List<string> orderIds)
        {
            // Each order gets its own event-log entry, keyed by warehouse GID and order ID joined
            // with "|". An empty list writes nothing; a null list throws on `foreach`.
            foreach (var orderId in orderIds)
            {
                string type = "WMS"; //消息来源
                string content = JsonConvert.JsonSerializer(new OrderTransferMessageDTO
                {
                    OrderId = orderId,
                    WhGid = _whModel.WH_GID
                }); //转出内容
                MessageTool.SaveEventLog(type, msgId, content, LoginUser,
                    UserContext
                        .GetUserSessionID(),
                    LoginUser?.TTID, string.Empty, _whModel.WH_GID + "|" + orderId, orderId);
            }
        }

        public List<InvSerialQueryDTO> GetInvSerialQuery(SearchParameters searchParameter)
        {
            // Loads one page of the view described by `searchParameter` and maps it to query DTOs.
            var ts = _repo
                .GetByPage<tt_calvinix_v_inv_serial>(searchParameter).ToList();
            return WmsAutoMapper.Mapper.Map<List<tt_calvinix_v_inv_serial>, List<InvSerialQueryDTO>>(ts);
        }

        /// <summary>
        /// 查询数采查询库存明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<CalvinixVInvLotLocLpnCaseQueryDTO> GetVInvLotLocLpnCase(SearchParameters seachParameters)
        {
            // Area and location authorization conditions for the current warehouse are added to
            // the search before the page query runs. Results are therefore limited to places the
            // user may see.
            CommonMethod.SearchAddAuthAreaOrLoc<vinv_lot_loc_lpn_case>(seachParameters, _whModel);

            List<tt_calvinix_vinv_lot_loc_lpn_case> queryResult = _repo
                .GetByPage<tt_calvinix_vinv_lot_loc_lpn_case>(seachParameters, "", true).ToList();

            return WmsAutoMapper.Mapper
                .Map<List<tt_calvinix_vinv_lot_loc_lpn_case>, List<CalvinixVInvLotLocLpnCaseQueryDTO>>(
                    queryResult);
        }

        /// <summary>
        /// 并发锁请求，盘点数据
        /// </summary>
        /// <param name="invcountId">盘点ID</param>
        /// <param name="lpnId">LPN</param>
        /// <param name="detailSearch">盘点明细的查询条件</param>
        /// <exception cref="BusinessException"></exception>
        public void LockInvCountTask(string invcountId, string lpnId,
            QueryModel detailSearch)
        {
            // Takes a no-wait lock named "InvCountTask" on this count and LPN. `Commit` runs
            // inside the `using` block, so the lock is held until the assignment is saved.
            using (var quantumLockManagerProxy =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                    "InvCountTask", invcountId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null,
                    null, lpnId))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                // Detail rows for the count and LPN are narrowed further by `detailSearch` when it
                // is given. They are checked for existence before any of them is assigned.
                var invCountDetail = _repo.GetQueryableByQuery<inv_count_detail>(p =>
                    p.INVCOUNT_ID == invcountId && p.LPN_ID == lpnId);
                if (detailSearch != null)
                {
                    invCountDetail = invCountDetail.Where(detailSearch);
                }

                var invCountDetails = invCountDetail.ToList();
                invCountDetails.CheckListExists(Tips.INVCOUNT_DETAIL_NOT_EXISTED);
                foreach (var dto in invCountDetails)
                {
                    // Each matching detail is stamped with the current user and time.
                    // `AutoFillModelData` runs before `Update` is queued.
                    dto.ASSIGN_BY = LoginUser.UserID;
                    dto.ASSIGN_DATE = DateTime.Now;
                    AutoFillModelData(dto);
                    _repo.Update(dto);
                }

                _unitofWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 取消交接单明细历史--处理序列号
        /// </summary>
        /// <param name="guid">GUID</param>
        public void CancelReceiptDetailHistoryProcessSerialInvs(string guid)
        {
            //获取对应的所有序列号
            var invSerials = _repo.GetByQuery<inv_serial>(p => p.SERIAL_UDF1 == guid);
            if (invSerials == null || !invSerials.Any())
            {
                return;
            }

            //获取对应的接货序列号
            var receiptSerials = invSerials.Where(p => p.SERIAL_UDF2 == "R").ToList();
            if (receiptSerials != null && receiptSerials.Any())
            {
                _unitofWorkWrap.Delete(receiptSerials);
            }

            //获取对应的移库序列号
            var transferSerials = invSerials.Where(p => p.SERIAL_UDF2 == "M").ToList();
            if (transferSerials != null && transferSerials.Any())
            {
                var serialNos = transferSerials.Select(p => p.SERIAL_NO).Distinct().ToList();

                // Looks up middle-table rows whose `BAGCODE` equals the moved serial numbers,
                // asking for up to 9999 rows in one call.
                var quadato_headerQuery = CommonMethod.BuildSearchParameters(queryCount: 9999,
                    new ConditionItem
                    {
                        Field = "BAGCODE",
                        Method = QueryMethod.StdIn,
                        Value = serialNos.ToArray(),
                    });
                var serialMiddles = Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetSerialMiddle(ref quadato_headerQuery);
                List<TTCalvinixSerialMiddleQueryDTO> updateDtos = new List<TTCalvinixSerialMiddleQueryDTO>();
                List<TTCalvinixSerialMiddleQueryDTO> insertDtos = new List<TTCalvinixSerialMiddleQueryDTO>();
                foreach (var serialInv in transferSerials)
                {
                    //回传中间表数据
                    var middleDto = serialMiddles.FirstOrDefault(p => p.BAGCODE == serialInv.SERIAL_NO);
                    // Serials already in the middle table only get `UDF1` set to "N"; the rest are
                    // inserted as new rows built from the stock serial.
                    if (middleDto != null)
                    {
                        updateDtos.Add(new TTCalvinixSerialMiddleQueryDTO
                        {
                            BAGCODE = middleDto.BAGCODE,
                            UDF1 = "N"//撤销交接设置为N
                        });

                        continue;
                    }

                    var serialMiddle = GenerateMiddleSerialDto(serialInv, guid);
                    //回传中间表数据
                    insertDtos.Add(serialMiddle);
                }

                //更新
                if (updateDtos != null && updateDtos.Any())
                {
                    // These external updates and inserts are sent before `Commit`, so they are not
                    // part of the local unit of work.
                    SCMConfigrationClinet.GetInstance()
                        .UpdateSerialMiddle(updateDtos);
                }
                //插入
                if (insertDtos != null && insertDtos.Any())
                {
                    SCMConfigrationClinet.GetInstance()
                        .InsertSerialMiddle(insertDtos);
                }

                _unitofWorkWrap.Delete(transferSerials);
            }

            _unitofWorkWrap.Commit();
        }


        private TTCalvinixSerialMiddleQueryDTO GenerateMiddleSerialDto(inv_serial serialInv, string guid)
        {
            // When the serial has no `RECEIPT_ID`, the handover GUID is used as `ORDERCODE`. A
            // null `PACK_QTY` is written as 0, and create and update stamps both use the current
            // user and time.
            TTCalvinixSerialMiddleQueryDTO serialMiddle = new TTCalvinixSerialMiddleQueryDTO
            {
                GUID = CommonMethod.GenerateGUID(),
                ORDERCODE = string.IsNullOrEmpty(serialInv?.RECEIPT_ID)?guid: serialInv?.RECEIPT_ID,
                BAGCODE = serialInv.SERIAL_NO,
                ORG = serialInv.FACTORY_CODE,
                PALLET = serialInv.SERIAL_UDF3,
                CARTON = serialInv.CASE_ID,
                LOT = serialInv.LOT_ATTR01,
                CODE = serialInv.SKU_ID,
                NAME = serialInv.SKU_NAME,
                PRODUCE_DATE = serialInv.PRODUCE_DATE,
                QTY = serialInv.PACK_QTY.GetValueOrDefault(),
                UDF1 = null,
                UDF2 = null,
                UDF3 = null,
                UDF4 = null,
                UDF5 = null,
                CREATE_BY = LoginUser.UserID,
                CREATE_DATE = DateTime.Now,
                UPDATE_BY = LoginUser.UserID,
                UPDATE_DATE = DateTime.Now
            };
            return serialMiddle;
        }

        public void SyncTriggerReceiptTransfer(List<string> receiptIds)
        {
            // Receipt IDs with no stored receipt are skipped. The call fails only when none at all
            // is found.
            var infos = _repo.GetByQuery<receipt>(p => receiptIds.Contains(p.RECEIPT_ID));
            CommonMethod.CheckMsg(infos == null || !infos.Any(), "查询订单为空，请检查!");
            var externalReceiptIds = infos.Select(p => p.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            // All receipts must share one external receipt ID. Example: receipts with external IDs
            // A and A pass; A and B are rejected because they cannot be posted in one push.
            CommonMethod.CheckMsg(externalReceiptIds.Count > 1, C.R("U9单号(外部订单号)"+string.Join(",", externalReceiptIds)+"存在多个，不同的单号不允许同时进行过账U9!"));

            // 获取U9地址
            var url = CommonMethod.GetSubConfig(_unity, "InterfaceUrl");

            // 接收确认）SHIP_ID 和WMS 同步的单据ID保持一致
            var ids = infos.Select(p => p.RECEIPT_ID).ToList();
            string orderType = "FeedbackReceiptU9";

            // Only the first receipt's type is checked. "InvCount" switches both the config key
            // used for the URL and the order type sent.
            if(infos?.FirstOrDefault()?.RECEIPT_TYPE_SC == "InvCount")
            {
                url = CommonMethod.GetSubConfig(_unity, "InvCountInterfaceUrl");
                orderType = "FeedbackInvCountReceipt";
            }

            // The URL check runs after the possible switch, so whichever key was chosen must be
            // configured.
            CommonMethod.CheckMsg(string.IsNullOrEmpty(url), C.R("地址配置为空,请检查系统代码[SubModuleThreadsCount]明细代码[InterfaceUrl/InvCountInterfaceUrl]！"));

            // All receipt IDs are sent together as one comma-joined `OrderId` string in a single
            // push.
            var param = new
            {
                WH_ID = _whModel.WH_ID,
                TT_ID = LoginUser.TTID,
                OrderType = orderType,
                OrderId = string.Join(",", ids)
            };

            var client = new ServiceClient(url);
            var externalReceiptId = infos.FirstOrDefault()?.EXTERNAL_RECEIPT_ID;
            var result = client.Push<ApiResult, dynamic>("", param);
            // The response is logged before it is checked, so failed pushes are also recorded.
            LogEx.LogInfo("外部订单号" + externalReceiptId + "手工触发过账U9返回信息:" + result.JsonSerializer());

            // A null response or a false `flag` becomes a `BusinessException` carrying the
            // returned `msg`, if any.
            if (result == null || !result.flag)
            {
                throw new BusinessException("外部订单号" + externalReceiptId + "过账失败,失败原因：" + result?.msg);
            }
        }

        public void ModifyStorageLocation(string guid)
        {
            // Follows the quality-check history to its check line and then to the receipt line.
            // Each link must exist, and the receipt line must have a storage location.
            var qcDetailHistory = _repo.Get<qc_detail_history>(p => p.GUID == guid);
            CommonMethod.CheckMsg(qcDetailHistory == null, C.R("质检结果不存在,请检查!"));
            var qcDetail = _repo.Get<qc_detail>(p =>
                p.QC_ID == qcDetailHistory.QC_ID && p.LINE_ID == qcDetailHistory.QC_LINE_ID);
            CommonMethod.CheckMsg(qcDetail == null, C.R("质检明细不存在,请检查!"));
            var detail = _repo.Get<v_receipt_detail_list>(p =>
                p.RECEIPT_ID == qcDetail.RECEIPT_ID && p.LINE_ID == qcDetail.RECEIPT_LINE_ID);
            CommonMethod.CheckMsg(detail == null, C.R("入库明细不存在,请检查!"));
            CommonMethod.CheckMsg(string.IsNullOrEmpty(detail.STORAGE_LOCATION), C.R($"入库明细入库单ID{detail.RECEIPT_ID}行号{detail.LINE_ID}库存地点为空,请检查!"));
            // The two conditions share `OrGroup` "X". The lookups below take both the detail's own
            // location and the other locations of the current `WH_ID` from this one list.
            List<WareHouseQueryDTO> wareList = SCMConfigrationClinet.GetInstance()
                .SearchWareHouseByPage(CommonMethod.BuildSearchParameters(queryCount: 9999, new ConditionItem
                {
                    Field = "WAREHOUSE_ID",
                    Method = QueryMethod.Equal,
                    Value = detail.STORAGE_LOCATION,
                    OrGroup = "X"
                },
                    new ConditionItem
                    {
                        Field = "WH_ID",
                        Method = QueryMethod.Equal,
                        Value = _whModel.WH_ID,
                        OrGroup = "X"
                    }
                ));
            CommonMethod.CheckMsg(wareList == null || !wareList.Any(), C.R("基础资料未查询到符合条件的库存地点,请检查!"));

            var damgaeWare = wareList.FirstOrDefault(p => p.WAREHOUSE_ID == detail.STORAGE_LOCATION);

            CommonMethod.CheckMsg(damgaeWare == null, C.R($"基础资料未查询到符合明细库存地点条件的库存地点,请检查!"));
            string toWarehose = string.Empty;
            // Target location rule. Source location with `UDF1` "OK": an OK result keeps it, any
            // other result moves to the first location with `UDF1` "DAMAGE". Other source
            // locations: an OK result moves to the first location with `UDF2` "成品", any other
            // result keeps the source.
            if ("OK" == damgaeWare.WAREHOUSE_UDF1)
            {
                if (qcDetailHistory.QC_RESULT_SC == "OK")
                {
                    toWarehose = detail.STORAGE_LOCATION;
                }
                else
                {
                    var caomWare = wareList.FirstOrDefault(p =>
                        p.WH_ID == _whModel.WH_ID && p.WAREHOUSE_UDF1 == "DAMAGE");
                    CommonMethod.CheckMsg(caomWare == null,
                        C.R($"基础资料未查询到符合仓库Id{_whModel.WH_ID}条件自定义1为DAMAGE的库存地点,请检查!"));

                    toWarehose = caomWare.WAREHOUSE_ID;
                }
            }
            else
            {
                if (qcDetailHistory.QC_RESULT_SC == "OK")
                {
                    var caomWare = wareList.FirstOrDefault(p =>
                        p.WH_ID == _whModel.WH_ID && p.WAREHOUSE_UDF2 == "成品");
                    CommonMethod.CheckMsg(caomWare == null,
                        C.R($"基础资料未查询到符合仓库Id{_whModel.WH_ID}自定义2为成品条件的库存地点,请检查!"));

                    toWarehose = caomWare.WAREHOUSE_ID;
                }
                else
                {
                    toWarehose = detail.STORAGE_LOCATION;
                }
            }


            // Lot attributes of the check's target lot and inventory serials on its target LPN,
            // both for the same owner and SKU, receive the new location.
            var lots = _repo.GetByQuery<lot_attribute>(p =>
                p.LOT == qcDetailHistory.TO_LOT && p.OWNER_ID == qcDetailHistory.OWNER_ID &&
                p.SKU_ID == qcDetailHistory.SKU_ID);
            var invSerials = _repo.GetByQuery<inv_serial>(p =>
                p.LPN_ID == qcDetailHistory.TO_LPN_ID && p.OWNER_ID == qcDetailHistory.OWNER_ID &&
                p.SKU_ID == qcDetailHistory.SKU_ID);
            UpdateInvsStorageLocation(lots, toWarehose);
            UpdateinvSerialsStorageLocation(invSerials, toWarehose);
            // Lot and serial updates are saved together in this one commit.
            _unitofWorkWrap.Commit();
        }

        private void UpdateInvsStorageLocation(List<lot_attribute> lots, string storageLocation)
        {
            //lot_attribute
            foreach (var lot in lots)
            {
                // Each lot gets the location, has its audit fields filled by `AutoFillModelData`,
                // and is queued for update. Nothing is saved until the caller commits.
                lot.STORAGE_LOCATION = storageLocation;
                AutoFillModelData(lot);
                _repo.Update(lot);
            }
        }

        private void UpdateinvSerialsStorageLocation(List<inv_serial> invSerials, string storageLocation)
        {
            //inv_serial
            foreach (var invSerial in invSerials)
            {
                // Same pattern as for lots; the caller's `Commit` saves these updates.
                invSerial.STORAGE_LOCATION = storageLocation;
                AutoFillModelData(invSerial);
                _repo.Update(invSerial);
            }
        }
    }
}
