using Autofac;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.BaseClass.Service;
using Quantum.Framework.WebApi.DynamicApi.Filters;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.File;
using Quantum.FrameWorkCore.FTP;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.NetRequest;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Client;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UI.Inv;
using SCM.WMS7.DTO.WebService.Requests;
using SCM.WMS7.DTO.WebService.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Ca;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.StartUP.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Xml.Serialization;
using SCM.Contract.RoleManage;
using System.Data;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Client;
using SCM.Contract.StandardResult;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using SCM.WMS7.DTO.WebService.C_SSC.Result;
using SCM.WMS7.DTO.WebService;
using Quantum.FrameWorkCore.DateTime;
using SCM.Contract.Message;
using SCM.WMS7.DTO.WebService.Service.WMS.Request;
using SCM.TMS7.DTO.Query;
using Quantum.FrameWorkCore.WebString;
using Panda.DynamicWebApi;
using SCM.Contract.TMS7;
using SCM.WMS7.DTO.NET.WCF;
using SCM.WMS7.DTO.Api.Common;
using SCM.WMS7.DTO.WebService.RF;
using SCM.WMS7.DTO.WebService.RF.Response;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 收货上架service
    /// </summary>
    public partial class RALBENOService : BaseService, IZTXNService, IAppService
    {

        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        private WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWorkWrap;
        public UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap ??= _unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
        private BaseInfoService _baseInfoService;
        private InboundFunction _inboundFunction;
        private OutboundInfoService _outboundInfoService;
        private InvInfoService _invInfoService;
        private IBaseDataServiceEx _baseDataEx;
        private readonly ICache cache;
        private ISkuPackService _skuPackService;
        private CacheOwnerInfo cacheOwnerInfo;
        private string defaultOwnerId;
        private List<vinventory_std> invs;
        private Dictionary<receipt_detail_history, Dictionary<vinventory, decimal>> _dicWriteOfffData;

        public RALBENOService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            _baseInfoService = unity.Resolve<BaseInfoService>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _baseDataEx = unity.Resolve<IBaseDataServiceEx>();
            cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            _skuPackService = unity.Resolve<ISkuPackService>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }
        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get { return _unitofWork; }

        }
        #region 分配&拣货


#if CANNOT_COMPILE // IZTXNService member nothing calls; the allocate-and-pick step AllcationAndPick(orderId, detail, invs, qty) and GetvInvtory it calls are not in the tree
        /// <summary>
        /// 按订单分配拣货
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="AllQty"></param>
        /// <param name="skuID"></param>
        /// <param name="lots"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        public List<SyncResult> AllcationAndPickByOrderID(string shippingOrderID, decimal AllQty, string skuID, List<string> lots, string loc)
        {
            List<SyncResult> resultlist = new List<SyncResult>();
            List<shipping_order_detail> list = GetShippingOrderDetailList(shippingOrderID, skuID);
          
            var invs = GetvInvtory(skuID, loc, lots);
            if (invs == null || invs.Count == 0)
                throw new Exception("未匹配到库存信息，请检查系统库存!");
            //排序

            var lis = list.OrderBy(d => d.LINE_ID).ToList();
            // Stock rows are passed on ordered by external lot, so every line sees them in the
            // same lot order.
            invs = invs.OrderBy(d => d.EXTERNAL_LOT).ToList();
            foreach (var item in lis)
            {
                // Each line has its own try block. A failure is logged and recorded as an IS_OK =
                // "N" result, and the remaining lines are still processed.
                try
                {
                    // Once AllQty is used up, the remaining lines get no result entry.
                    if (AllQty == 0)
                        break;
                    // Remaining quantity for the line is the order quantity minus what is already
                    // allocated, picked and shipped. For example, 100 - 30 - 20 - 10 = 40 still
                    // open.
                    decimal item_qty = (item.ORDER_QTY - item.ALLOCATED_QTY - item.PICKED_QTY - item.SHIPPED_QTY).Value;
                    if (item_qty == 0)
                        continue;
                    decimal qty = 0;
                    // The line takes the smaller of its open quantity and what is left of AllQty.
                    // For example, 40 open with 25 left gives 25 and AllQty becomes 0. With 60
                    // left, it gives 40 and AllQty becomes 20.
                    if (item_qty > AllQty)
                    {
                        qty = AllQty;
                        AllQty = 0;
                    }
                    else
                    {
                        qty = item_qty;
                        AllQty = AllQty - item_qty;
                    }
                    resultlist.AddRange(AllcationAndPick(shippingOrderID, item, invs, qty));
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    resultlist.Add(new SyncResult()
                    {
                        DATA_ID = shippingOrderID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return resultlist;
        }
#endif

#if CANNOT_COMPILE // IZTXNService member nothing calls; the allocate-and-pick step AllcationAndPick(orderId, detail, invs, qty) and GetvInvtoryByCaseID it calls are not in the tree
        /// <summary>
        /// 按箱号分配拣货
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="skuID"></param>
        /// <param name="loc"></param>
        /// <param name="ceseIDs"></param>
        /// <returns></returns>
        public List<SyncResult> AllcationAndPickByCase(string shippingOrderID, string skuID, string loc, List<string> ceseIDs)
        {
            List<SyncResult> resultlist = new List<SyncResult>();
            var list = GetShippingOrderDetailList(shippingOrderID, skuID);


            // Only stock in the given cases, SKU and location takes part. No matching stock stops
            // the whole call before any line is touched.
            var invs = GetvInvtoryByCaseID(skuID, loc, ceseIDs);
            if (invs == null || invs.Count == 0)
                throw new Exception("未匹配到库存信息，请检查系统库存!");
            foreach (var item in list)
            {
                // The total is recomputed from the current AVAILABLE_QTY of the case stock at the
                // start of every line. The subtraction further down only affects the quantity
                // handed to this line.
                decimal Allqty = invs.Sum(d => d.AVAILABLE_QTY).Value;
                decimal freeQty = 0;
                try
                {
                    if (Allqty == 0)
                        break;
                    //按订单或箱现分配
                    freeQty = (item.ORDER_QTY - item.ALLOCATED_QTY - item.PICKED_QTY - item.SHIPPED_QTY).Value;
                    if (freeQty == 0)
                        continue;
                    decimal qty = 0;
                    if (freeQty > Allqty)
                    {
                        qty = Allqty;
                        Allqty = 0;
                    }
                    else
                    {
                        qty = freeQty;
                        Allqty = Allqty - freeQty;
                    }
                    resultlist.AddRange(AllcationAndPick(shippingOrderID, item, invs, qty));
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    resultlist.Add(new SyncResult()
                    {
                        DATA_ID = shippingOrderID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return resultlist;
        }
#endif

        /// <summary>
        /// 获取订单明细信息
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="skuID"></param>
        /// <returns></returns>
        private List<shipping_order_detail> GetShippingOrderDetailList(string shippingOrderID, string skuID)
        {
            // Only lines of this order and SKU with status below 30 are pickable. An empty result
            // is an error, not an empty list.
            var items = _repo.GetByQuery<shipping_order_detail>(n => shippingOrderID == n.SHIPPING_ORDER_ID && n.ORDER_STATUS_SC < 30 && n.SKU_ID == skuID);
            if (items == null || items.Count == 0)
                throw new Exception("未匹配到需要拣货的明细!");
            return items;
        }

        #endregion


        /// <summary>
        /// 根据订单状态查询接收单
        /// </summary>
        /// <param name="search"></param>
        /// <param name="skuIds"></param>
        /// <param name="minReceiptStatus"></param>
        /// <returns></returns>
        public List<ReceiptQueryDTO> GetReceiptQueryDTOList( SearchParameters search, List<string> skuIds, int minReceiptStatus)
        {
            var notStatus = new[] { CommonStatus.Closed, CommonStatus.Cancelled };
       

            // Receipts must be at or above the given status and must not be closed or cancelled.
            // The SKU filter and the dynamic query are added to the same query afterwards.
            var q1 = _repo.GetQueryableByQuery<receipt>(x => x.RECEIPT_STATUS_SC >= minReceiptStatus 
                                                             && !notStatus.Contains(x.RECEIPT_STATUS_SC));
            if (skuIds != null && skuIds.Count > 0)
            {
                q1 = q1.Where(x => x.receipt_detail.Any(y => skuIds.Contains(y.SKU_ID)));
            }

           q1= q1.Where(search.QueryModel);
            // Paging happens after the newest-first sort, so the page holds the most recently
            // created receipts.
            var orders = q1.OrderByDescending(x => x.CREATED_DATE).Pagation(search.PageInfo);
                var receiptIds = orders.Select(s=>s.RECEIPT_ID).Distinct().ToList();

                var dtos =new List<ReceiptQueryDTO> ();
                 dtos = SCM.WMS7.DTO.AutoMapper.Map<List<receipt>,List<ReceiptQueryDTO>>(orders, true);

                var receiptProcess = _repo.GetByQuery<receipt_process>(q => receiptIds.Contains(q.RECEIPT_ID));
                dtos.ForEach((f) =>
                {
                    // Every receipt on the page is expected to have a receipt_process row. First
                    // throws InvalidOperationException when there is none.
                    f.IS_RECEIPT_ARRIVAL = receiptProcess.First(f1 => f1.RECEIPT_ID == f.RECEIPT_ID).IS_RECEIPT_ARRIVAL;
                });
            
            return dtos;
        }

        /// <summary>
        /// 查询SKU的收货明细信息
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public object GetReceiptDetailQueryDTO(string skuId, string receiptId)
        {
            var q = _repo.GetQueryableByQuery<receipt_detail>(x => x.SKU_ID == skuId && x.RECEIPT_ID == receiptId
                                      && x.RECEIPT_STATUS_SC != CommonStatus.Closed);
            var details = q.ToList();
            if (details.Count == 0)
            {
                // No open line for this SKU and receipt gives an empty object instead of an error.
                return new { };
            }

            var first = details.First();

            // The SKU owner takes precedence. The receipt owner is used only when the SKU owner is
            // empty.
            var ownerId = string.IsNullOrEmpty(first.SKU_OWNER_ID) ? first.OWNER_ID : first.SKU_OWNER_ID;
            var skuInfo = _repo.Get<v_sku_list>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuId);
            var lineIds = details.Select(n => n.LINE_ID).ToList();
            var lots = _repo.GetByQuery<receipt_detail_lot>(x => lineIds.Contains(x.LINE_ID) && x.RECEIPT_ID == receiptId);
            // Only history rows not yet posted (IS_EDI_SYNC_FLG "N") count toward RECEIVED_QTY.
            // The receivedQty further down sums all open lines instead.
            var with = _repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.RECEIPT_LINE_ID) && x.IS_EDI_SYNC_FLG == "N");
            var RECEIVED_QTY = with.Sum(n => n.RECEIVED_QTY);
            // A serial-controlled SKU needs both a serial control setting on its owner and a
            // serial rule on the SKU. Otherwise it is rejected.
            if (skuInfo != null && skuInfo.IS_SERIAL == "Y")
            {
                var owner = _repo.GetQueryableByQuery<owner>(x => x.OWNER_ID == skuInfo.OWNER_ID).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(owner?.SERIAL_CONTROL))
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000308"), owner?.OWNER_ID));

                if (string.IsNullOrWhiteSpace(skuInfo.SERIAL_RULE_ID))
                    throw new BusinessException(C.R("CustomsDeclaration_000309"));
            }

            var item = details.First();
            var receiptDetailLots = WmsAutoMapper.Mapper.Map<List<receipt_detail_lot>, List<ReceiptDetailLotResponseDTO>>(lots);
            if (receiptDetailLots.Any())
            {
                receiptDetailLots.ForEach(data =>
                {
                    // Each lot row takes the status of the detail line with the same receipt and
                    // line id. It stays null if none matches.
                    data.RECEIPT_STATUS_SC = details.Where(x => x.RECEIPT_ID == ((ReceiptDetailLotQueryDTO)data).RECEIPT_ID && x.LINE_ID == ((ReceiptDetailLotQueryDTO)data).LINE_ID).FirstOrDefault()?.RECEIPT_STATUS_SC.ToString();
                });
            }

            var result = new
            {
                receiptId = item.RECEIPT_ID,
                lineId = item.LINE_ID,
                expectedQty = details.Sum(n => n.EXPECTED_QTY),
                receivedQty = details.Sum(n => n.RECEIVED_QTY),
                eA_UOM_ID = item.EA_UOM_ID,
                uOM_ID = item.UOM_ID,
                receiptDetailLots,
                pACK_ID = item.PACK_ID,
                pACK_QTY = item.PACK_QTY,
                oWNER_ID = item.OWNER_ID,
                skuId = item.SKU_ID,
                gROSS_WGT = skuInfo?.GROSS_WGT,
                iS_SERIAL = skuInfo?.IS_SERIAL,
                sERIAL_RULE_ID = skuInfo?.SERIAL_RULE_ID,
                iS_WEIGHTED = skuInfo?.IS_WEIGHTED,
                iS_SHELF_LIFE = skuInfo?.IS_SHELF_LIFE,
                sHELF_LIFE_DAYS = skuInfo?.SHELF_LIFE_DAYS,
                zONE_ID = skuInfo?.ZONE_ID,
                RECEIVED_QTY
            };
            return result;
        }

        /// <summary>
        /// 收货确认过帐
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="IsAutoBJ"></param>
        public void ReceiptConfirmPost(string receiptId, string IsAutoBJ)
        {
            // Only unposted history rows are confirmed. A receipt with none is rejected.
            List<receipt_detail_history> histories = _repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.IS_EDI_SYNC_FLG == "N").ToList();
            if (histories.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000310"));
            }

            // One timestamp is shared by every history row and lot attribute in this posting.
            // LOT_ATTR15 therefore marks the posting batch, and cancellation later selects and
            // groups rows by it.
            string time = GetTimeStamp();
            var lots = histories.Select(d => d.LOT);
            var lotAttrList = _repo.GetQueryableByQuery<lot_attribute>(x => lots.Contains(x.LOT)).ToList();
            histories.ForEach(item =>
            {
                // The row is marked "T" only when IsAutoBJ is empty. Otherwise the flag stays "N",
                // and the row still matches the unposted query next time.
                if (String.IsNullOrEmpty(IsAutoBJ))
                {
                    item.IS_EDI_SYNC_FLG = "T";
                }
                item.RDH_UDF6 = time;
                item.LOT_ATTR15 = time;
                _repo.Update(item);

                // A history row whose lot has no lot_attribute record is still stamped itself.
                var lot = lotAttrList.FirstOrDefault(d => d.LOT == item.LOT);
                if (lot != null)
                {
                    lot.LOT_ATTR15 = time;
                    _repo.Update(lot);
                }
            });

            // All updates are committed together once every row has been stamped.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 获取当前时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            // Milliseconds since the Unix epoch in UTC as a decimal string. For example, one
            // second after the epoch gives "1000".
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds).ToString();
        }



        /// <summary>
        /// 校验生产日期
        /// </summary>
        /// <param name="skuLot"></param>
        private void CheckSkuLot(LotAttributeDTO skuLot)
        {
            if (skuLot == null)
            {
                return;
            }

            if (skuLot.PRODUCE_DATE != null)
            {
                // Only the date parts are compared, so a production date of today is accepted.
                if (skuLot.PRODUCE_DATE.Value.Date > DateTime.Now.Date)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]必须小于等于当前日期"), C.R("PRODUCE_DATE"), skuLot.PRODUCE_DATE.Value.ToDate("-")));
                }
            }
        }

        /// <summary>
        /// 查询出库明细
        /// </summary>
        /// <param name="ownerID"></param>
        /// <param name="skuID"></param>
        /// <param name="lot01"></param>
        /// <returns></returns>
        public List<v_shipping_detail_list> QueryShippingDetailList(string ownerID, string skuID, string lot01)
        {
            var items = _repo.GetQueryableByQuery<v_shipping_detail_list>(x => ownerID == x.OWNER_ID && skuID == x.SKU_ID && x.LOT_ATTR01 == lot01).ToList();

            return items;
        }

        /// <summary>
        /// 查验当前明细对应的供应商批次
        /// </summary>
        /// <param name="skuID"></param>
        /// <param name="lot01"></param>
        /// <param name="ownerID"></param>
        /// <returns></returns>
        public string CheckReturnTypeSapLot(string skuID, string lot01, string ownerID)
        {
            var items = QueryShippingPickList(ownerID, skuID, lot01);
            if (items == null || items.Count == 0)
            {
                throw new Exception($"货主{ownerID}物料{skuID}供应商批次{lot01}未找到拣货明细!");
            }


            // The external lot comes from the newest pick row for this owner, SKU and supplier
            // lot.
            return items.First().EXTERNAL_LOT;
        }

 


        /// <summary>
        /// 查询出库明细拣货
        /// </summary>
        /// <param name="ownerID"></param>
        /// <param name="skuID"></param>
        /// <param name="lot01"></param>
        /// <returns></returns>
        public List<v_shipping_pick_list> QueryShippingPickList(string ownerID, string skuID, string lot01)
        {
            // A page size of 1 sorted by CREATED_DATE descending returns at most the newest pick
            // row.
            PageInfo search = new PageInfo
            {
                CurrentPage = 1,
                PageSize = 1,
                SortField = "CREATED_DATE",
                SortDirection = "DESC"
            };
            int cnt = 1;

            var items = _repo.GetByPage<v_shipping_pick_list>(x => ownerID == x.OWNER_ID && skuID == x.SKU_ID && x.LOT_ATTR01 == lot01, search, out cnt, true).ToList();
            return items;
        }

        /// <summary>
        /// 获取收货单
        /// </summary>
        /// <param name="receiptID"></param>
        /// <returns></returns>
        public receipt GetReceiptByID(string receiptID)
        {
            var receipt = _repo.Get<receipt>(x => x.RECEIPT_ID == receiptID);
            return receipt;
        }

        public bool IsNeedCheckSapLot(receipt receipt)
        {
            // Only these receipt types need the supplier lot check.
            var orderTypes = new List<string>() { "L16", "L12", "L19", "L1D", "ReturnIN" };
            if (orderTypes.Contains(receipt.RECEIPT_TYPE_SC))
            {
                return true;
            }

            return false;
        }

        public void NoReferenceReceiptCheck(string receiptType)
        {
            // The role check applies only to no-reference receipts. All other types return at
            // once.
            if (receiptType != "NoReference" && !receiptType.Contains("无参照入库"))
            {
                return;
            }

            var roleIds = UserContext.GetLoginUser().RoleIDs;
            var roles = CacheMethod.GetSysSetting("SYS-RALBENO-10005", _unity)?.VALUE;
            // An empty setting or "N" turns the role restriction off.
            if (roles.IsNullOrEmpty() || roles == YesOrNo.N.ToString())
            {
                return;
            }

            // The setting is a comma-separated role list. The user needs at least one role in
            // common with it.
            var inters = roles.Split(",", StringSplitOptions.RemoveEmptyEntries).Intersect(roleIds).ToList();
            if (inters == null || inters.Count == 0)
            {
                throw new Exception("当前用户无权限操作无参照入库类型订单!");
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="messageCode">消息编码</param>
        /// <param name="jsondata">发送数据</param>
        /// <param name="wh">仓库信息</param>
        public void SendMessage(string messageCode, string jsondata, WHConfigQueryDTO wh)
        {
            // The user and session are read on the calling thread and passed to the scoped task,
            // which logs the event with them.
            var user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            ScopedTask.Run((IWmsWorkContext taskUnity) =>
            {
                MessageTool.SaveEventLog("WMS", messageCode, jsondata, user, userssid, null, null, null, null, wh, false, false);
            });
        }

        /// <summary>
        /// 校验SAP是否已成功过账
        /// </summary>
        /// <param name="histories"></param>
        private void CheckHistories(List<receipt_detail_history> histories)
        {
            // Every history row must already be posted ("Y"). A single unposted row blocks the
            // cancellation.
            if (histories.Any(n => YesOrNo.Y.ToString() != n.IS_EDI_SYNC_FLG))
            {
                throw new BusinessException("收货明细未同步SAP，请手动取消收货");
            }
        }

        /// <summary>
        /// 校验订单类型
        /// </summary>
        /// <param name="order"></param>
        /// <param name="isWholeOrder"></param>
        private void CheckReceiptType(receipt order, bool isWholeOrder)
        {
            // The whole-order and partial cancellation each take their allowed receipt types from
            // a different setting. The value is a comma-separated list of type codes.
            string receiptOrderType = isWholeOrder ? "SYS-RALBENO-10002" : "SYS-RALBENO-10003";
            var wholeOrderCancelType = CacheSysSetting.GetSettingValue(_unity, receiptOrderType, order.OWNER_ID, false);
            if (string.IsNullOrEmpty(wholeOrderCancelType))
            {
                throw new BusinessException(C.R("SYS_SETTING_ID") + receiptOrderType + "，未设置");
            }

            if (!wholeOrderCancelType.Split(',').Contains(order.RECEIPT_TYPE_SC))
            {
                throw new BusinessException("订单类型不符合条件,请检查" + C.R("SYS_SETTING_ID") + receiptOrderType);
            }
        }

        private void CheckOrder(receipt order)
        {
            if (YesOrNo.Y.ToString() != order.IS_EDI_SYNC_FLG)
            {
                throw new BusinessException("订单" + order.RECEIPT_ID + "未过账，请手动取消收货");
            }
        }

#if CANNOT_COMPILE // IZTXNService member nothing calls; the write-off steps wholeOrderCancel / HistoryCancel it calls are not in the tree
        /// <summary>
        /// 取消收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="historyIds">为null或者空，整单取消</param>
        /// <returns></returns>
        public void CancelReceiving(string receiptId, List<string> historyIds)
        {
            /*--------满足以下两个条件可以取消 ----
                 * 1.收货单未过账
                 * 2.SAP已过账 || SAP未过账但SAP状态为Q */
            /*-------- 校验条件 -----
             * 1.收货单(不是整单冲销是)已过账
             * 2.所有明细对应物料已上架
             * 3.物料存在SAP批次属性15*/
            using (QuantumLockManagerProxy lockServce = QuantumLockManagerProxy.GetQuantumLockManager("CancelReceving", receiptId))
            {
                // The lock is keyed by the receipt id within the warehouse, so two cancellations
                // of one receipt cannot run at the same time.
                lockServce.SetWhId(CommonMethod.GetWhGid(_unity));
                lockServce.Lock();
                // A null or empty historyIds means the whole receipt is cancelled.
                bool isWholeOrder = historyIds == null || !historyIds.Any();
                ReceiptRelatedData relatedData = _unity.Resolve<ReceiptRelatedData>();
                relatedData.Register(receiptId);
                var allHistories = relatedData.GetRDHs();
                List<receipt_detail_history> processHistories = new List<receipt_detail_history>();
                List<inv_transfer_detail> sucessDetails = new List<inv_transfer_detail>();
                if (historyIds != null && historyIds.Any())
                {
                    // The selected rows are widened to every row that shares their LOT_ATTR15
                    // batch marker, so a posting batch is always reversed as a unit.
                    var tempLotAttr15s = allHistories.Where(n => historyIds.Contains(n.GUID)).Select(n => n.LOT_ATTR15).Distinct().ToArray();
                    processHistories = allHistories.Where(n => tempLotAttr15s.Contains(n.LOT_ATTR15)).ToList();
                }
                else
                {
                    processHistories = allHistories;
                }

                var order = relatedData.GetOrder();

                ReceiptEditDTO msgData = new ReceiptEditDTO();
                msgData.Extend<ReceiptEditDTO, receipt>(order);
                msgData.ReceiptDetailHistoryList = new List<ReceiptDetailHistoryEditDTO>();
                WmsAutoMapper.Mapper.Map(processHistories, msgData.ReceiptDetailHistoryList);
                // The event remark lists the distinct batch markers being reversed.
                msgData.R_REMARK = string.Join(",", processHistories.Select(n => n.LOT_ATTR15).Distinct().ToList());
                MessageTool.SaveBeginEventLog("WMS", isWholeOrder ? C.R("正泰新能入库冲销") : C.R("正泰新能收货明细冲销"), JsonConvert.JsonSerializer(msgData), UserContext.GetLoginUser(), UserContext.GetUserSessionID(), null, null, null, null, null,
                  true);


                // The receipt type is checked before any data is changed.
                CheckReceiptType(order, isWholeOrder);
                if (isWholeOrder)
                {
                    CheckOrder(order);
                    wholeOrderCancel(receiptId, processHistories);
                    // After a whole-order cancel, the receipt is marked as unposted again.
                    order.IS_EDI_SYNC_FLG = YesOrNo.N.ToString();
                }
                else
                {
                    var tempLotAttr15s = processHistories.Select(n => n.LOT_ATTR15).Distinct().ToArray();
                    // Transfer details are matched to the batches through FROM_LOT_ATTR15. Only
                    // those belonging to "QC" transfers are kept.
                    var tempDetails = _repo.GetQueryableByQuery<inv_transfer_detail>(n => tempLotAttr15s.Contains(n.FROM_LOT_ATTR15)).ToList();
                    if (tempDetails == null || !tempDetails.Any())
                    {
                        throw new BusinessException("未找到满足条件的转移记录");
                    }

                    var invTrans = tempDetails.Select(n => n.TRANSFER_ID).Distinct().ToArray();
                    var hh = _repo.GetQueryableByQuery<inv_transfer>(n => invTrans.Contains(n.TRANSFER_ID) && n.TRANSFER_TYPE_SC == "QC").ToList();
                    if (hh == null || !hh.Any())
                    {
                        throw new BusinessException("SAP冲销失败，没有符合条件的转移单！");
                    }

                    var qcTansferIDs = hh.Select(n => n.TRANSFER_ID).Distinct().ToArray();

                    /*---关键 TRD_UDF11=="E" && TRD_UDF12 == "1"为在ET过账,没有在实体仓库中移动 -----*/
                    sucessDetails = tempDetails.FindAll(d => d.TRD_UDF11 != "E" && d.TRD_UDF12 != "1" && qcTansferIDs.Contains(d.TRANSFER_ID));
                    if (sucessDetails == null || !sucessDetails.Any())
                    {
                        throw new BusinessException("SAP冲销失败，没有冲销成功的物料！");
                    }

                    var sucessLot15 = sucessDetails.Select(n => n.FROM_LOT_ATTR15).Distinct().ToArray();
                    // Only histories whose batch has a matching transfer detail are reversed.
                    processHistories = processHistories.FindAll(d => sucessLot15.Contains(d.LOT_ATTR15));
                    CheckHistories(processHistories);
                    HistoryCancel(processHistories);
                }

                // The transfer is built from _dicWriteOfffData as it stands after the cancellation
                // step. The entries whose stock already sits at the history's own lot, location,
                // LPN and case are dropped.
                var invTransferInfo = BuildInvTransfer(_dicWriteOfffData, order);
                if (invTransferInfo != null && invTransferInfo.InvTransferDetails.Any())
                {
                    var invTransferService = _unity.Resolve<IInvTransferServiceNew>();
                    _unitOfWorkWrap.ProhibitCommit();
                    // The order of these calls matters. Create returns the transfer id that every
                    // detail needs before CreateDetails, and allocation must come before
                    // confirmation.
                    invTransferService.SetOptions(new InvTransferServiceOptions() { IsAssignLot = true });
                    invTransferService.Init(null);
                    var invTransferId = invTransferService.Create(invTransferInfo);
                    invTransferInfo.InvTransferDetails.ForEach(n => { n.TRANSFER_ID = invTransferId; });
                    invTransferService.CreateDetails(invTransferInfo.InvTransferDetails);
                    invTransferService.Allocate();
                    invTransferService.Confirm();
                }

                if (sucessDetails.Count > 0)
                {
                    sucessDetails.ForEach(d =>
                    {
                        // Marking the detail as reversed keeps it out of the success filter on a
                        // repeated cancellation.
                        d.TRD_UDF12 = "1"; //已冲销
                        AutoFillModelData(d);
                        _repo.Update(d);
                        // The commit runs once per detail, so each one is saved on its own.
                        _unitofWork.Commit(true);
                    });
                }
            }
        }
#endif

        /// <summary>
        /// 校验库存是否可用
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="processHistories"></param>
        private void CheckInv(List<vinventory> invs, List<receipt_detail_history> processHistories)
        {
            // Available stock per batch marker must equal the received quantity exactly. For
            // example, 10 received with only 8 available means stock is in use, and the
            // cancellation stops.
            var invDics = invs.GroupBy(n => n.LOT_ATTR15).ToDictionary(n => n.Key, n => n.Sum(p => p.AVAILABLE_QTY));
            var rdhDics = processHistories.GroupBy(n => n.LOT_ATTR15).ToDictionary(n => n.Key, n => n.Sum(p => p.RECEIVED_QTY));
            foreach (var rdh in rdhDics)
            {
                if (invDics.ContainsKey(rdh.Key) && invDics[rdh.Key] == rdh.Value)
                {
                    continue;
                }

                throw new BusinessException(C.R("LOT_ATTR15") + "," + rdh.Key + "库存被占用，请检查库存占用 或 执行出库冲销");
            }
        }

        /// <summary>
        /// 校验库存是否可用(整单取消)
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="processHistories"></param>
        private void CheckInvWholeOrder(List<vinventory> invs, List<receipt_detail_history> processHistories)
        {
            // Keys join receipt id and line id with a dash. For example, receipt R1, line 2 gives
            // "R1-2". Stock and history are compared per line instead of per batch.
            var invDics = invs.GroupBy(n => new { RECEIPT_ID = n.RECEIPT_ID, RECEIPT_LINE_ID = n.RECEIPT_LINE_ID }).ToDictionary(
                n => $"{n.Key.RECEIPT_ID}-{n.Key.RECEIPT_LINE_ID}", n => n.Sum(p => p.AVAILABLE_QTY));
            var rdhDics = processHistories.GroupBy(n => new { RECEIPT_ID = n.RECEIPT_ID, RECEIPT_LINE_ID = n.RECEIPT_LINE_ID }).ToDictionary(
                n => $"{n.Key.RECEIPT_ID}-{n.Key.RECEIPT_LINE_ID}", n => n.Sum(p => p.RECEIVED_QTY));
            foreach (var rdh in rdhDics)
            {
                if (invDics.ContainsKey(rdh.Key) && invDics[rdh.Key] == rdh.Value)
                {
                    continue;
                }

                throw new BusinessException(C.R("RECEIPT_ID") + "-" + C.R("RECEIPT_LINE_ID") + "," + rdh.Key + "库存被占用，请检查库存占用 或 执行出库冲销");
            }
        }

        /// <summary>
        /// 创建库存调拨(整单)
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="processHistories"></param>
        private void BuildWriteOffDataWholeOrder(List<vinventory> invs, List<receipt_detail_history> processHistories)
        {
            // The field is replaced on every build, so it only ever holds the latest write-off
            // plan.
            _dicWriteOfffData = new Dictionary<receipt_detail_history, Dictionary<vinventory, decimal>>();
            foreach (var historyGroup in processHistories.GroupBy(n => new { RECEIPT_ID = n.RECEIPT_ID, RECEIPT_LINE_ID = n.RECEIPT_LINE_ID }))
            {
                foreach (var history in historyGroup)
                {
                    Dictionary<vinventory, decimal> dicVinv = new Dictionary<vinventory, decimal>();
                    decimal? lotCnt = history.RECEIVED_QTY;
                    // Each history takes available stock greedily from the rows of its receipt
                    // line. For example, 10 received against rows of 6 and 8 takes 6 and then 4.
                    var tmpInvs = invs.Where(n => n.RECEIPT_ID == historyGroup.Key.RECEIPT_ID && n.RECEIPT_LINE_ID == historyGroup.Key.RECEIPT_LINE_ID && n.AVAILABLE_QTY > 0).ToList();
                    foreach (var inv in tmpInvs)
                    {
                        decimal? dwffAvlQty = lotCnt >= inv.AVAILABLE_QTY ? inv.AVAILABLE_QTY : lotCnt;
                        dicVinv.Add(inv, (decimal)dwffAvlQty);
                        lotCnt = CommonMethod.GetDecReduce(lotCnt, dwffAvlQty);
                        // The stock row's available quantity is reduced in place, so later
                        // histories in the same group cannot take the same quantity twice.
                        inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, dwffAvlQty);
                        if (lotCnt == 0)
                        {
                            break;
                        }
                    }

                    _dicWriteOfffData.Add(history, dicVinv);
                }
            }
        }

        /// <summary>
        /// 创建库存调拨
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="processHistories"></param>
        private void BuildWriteOffData(List<vinventory> invs, List<receipt_detail_history> processHistories)
        {
            _dicWriteOfffData = new Dictionary<receipt_detail_history, Dictionary<vinventory, decimal>>();
            foreach (var historyGroup in processHistories.GroupBy(n => n.LOT_ATTR15))
            {
                string lotAttr15 = historyGroup.Key;
                foreach (var history in historyGroup)
                {
                    Dictionary<vinventory, decimal> dicVinv = new Dictionary<vinventory, decimal>();
                    decimal? lotCnt = history.RECEIVED_QTY;
                    // Same greedy split as the whole-order version, but stock is matched by the
                    // LOT_ATTR15 batch marker instead of by receipt line.
                    var tmpInvs = invs.Where(n => n.LOT_ATTR15 == lotAttr15 && n.AVAILABLE_QTY > 0).ToList();
                    foreach (var inv in tmpInvs)
                    {
                        decimal? dwffAvlQty = lotCnt >= inv.AVAILABLE_QTY ? inv.AVAILABLE_QTY : lotCnt;
                        dicVinv.Add(inv, (decimal)dwffAvlQty);
                        lotCnt = CommonMethod.GetDecReduce(lotCnt, dwffAvlQty);
                        inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, dwffAvlQty);
                        if (lotCnt == 0)
                        {
                            break;
                        }
                    }

                    _dicWriteOfffData.Add(history, dicVinv);
                }
            }
        }


        /// <summary>
        /// 构造库存调拨
        /// </summary>
        /// <param name="dicData"></param>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        private InvTransferEditDTO BuildInvTransfer(Dictionary<receipt_detail_history, Dictionary<vinventory, decimal>> dicData, receipt receiptModel)
        {
            InvTransferEditDTO invTransferInfo = new InvTransferEditDTO
            {
                TRANSFER_TYPE_SC = "Normal",
                TRANSFER_MODE_SC = "RFTransfer",
                TRANSFER_REASON_SC = "Optimize",
                OWNER_ID = receiptModel.OWNER_ID,
                SKU_OWNER_ID = receiptModel.SKU_OWNER_ID,
                TRANSFER_STATUS_SC = InvTransferStatus.New.ToString(),
                TR_UDF2 = receiptModel.RECEIPT_ID
            };
            List<InvTransferDetailEditDTO> details = new List<InvTransferDetailEditDTO>();
            foreach (var history in dicData)
            {
                var historyModel = history.Key;
                foreach (var item in history.Value)
                {
                    var invInfo = item.Key;
                    // Stock already at the history's lot, location, LPN and case needs no move, so
                    // no detail is created for it.
                    if (historyModel.LOT == invInfo.LOT && historyModel.LOC == invInfo.LOC && historyModel.LPN_ID == invInfo.LPN_ID && historyModel.CASE_ID == invInfo.CASE_ID)
                    {
                        continue;
                    }

                    InvTransferDetailEditDTO dto = new InvTransferDetailEditDTO();
                    // The stock row fills the plain fields and the FROM_ fields, and the history
                    // row fills the TO_ fields. The stock therefore moves back to where it was
                    // received.
                    dto.Extend<InvTransferDetailEditDTO, vinventory>(invInfo);
                    dto.Extend<InvTransferDetailEditDTO, vinventory>(invInfo, "FROM_");
                    dto.Extend<InvTransferDetailEditDTO, receipt_detail_history>(historyModel, "TO_");
                    dto.TRANSFER_QTY = item.Value;
                    dto.TRANSFER_STATUS_SC = InvTransferStatus.New;
                    details.Add(dto);
                }
            }

            invTransferInfo.InvTransferDetails = details;
            return invTransferInfo;
        }
        #region 整单取消后打开PC收货

        /// <summary>
        /// 收货确认过帐
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="hittoryID"></param>
        public void ReceiptConfirmPostForPC(string receiptId, string hittoryID)
        {
            // This PC variant re-stamps a single history row by GUID and leaves its posting flag
            // unchanged.
            List<receipt_detail_history> histories = _repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.GUID == hittoryID).ToList();
            if (histories.Count == 0)
            {
                throw new BusinessException(C.R("收货明细不存在!"));
            }

            string time = GetTimeStamp();
            var lots = histories.Select(d => d.LOT);
            var lotAttrList = _repo.GetQueryableByQuery<lot_attribute>(x => lots.Contains(x.LOT)).ToList();
            histories.ForEach(item =>
            {
                item.RDH_UDF6 = time;
                item.LOT_ATTR15 = time;
                _repo.Update(item);

                var lot = lotAttrList.FirstOrDefault(d => d.LOT == item.LOT);
                if (lot != null)
                {
                    lot.LOT_ATTR15 = time;
                    _repo.Update(lot);
                }
            });
            _unitofWork.Commit(true);
        }




        /// <summary>
        /// 事务回滚
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="tran"></param>
        private void Rollback(UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tran)
        {
            try
            {
                // Rollback failures are only logged, so the caller's original exception is not
                // replaced.
                unitOfWork.Reset();
                tran.Rollback();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
        }

        /// <summary>
        /// 更新装车单的发车状态
        /// </summary>
        /// <param name="loadId">装车单</param>
        public void UpdateLoadOrderShippingStatus(string loadId)
        {
            // Dispatch status 50 is targeted by default, and the matching load_status row is
            // looked up for that value.
            int status = 50; //30 、50
            var items = _repo.Get<load_order>(s => s.LOAD_ID == loadId);
            var curStatus = _repo.Get<load_status>(s => s.ORDER_ID == loadId && s.STATUS == status);
            var details = _repo.GetByQuery<load_order_detail>(s => s.LOAD_ID == loadId);
            // When the detail statuses are mixed and at least one is "50", the load is only partly
            // dispatched and gets status 40.
            if (details.GroupBy(d => d.LOAD_STATUS).Count() > 1)
            {
                var load = details.FirstOrDefault(d => d.LOAD_STATUS == "50");
                if (load != null)
                {
                    status = 40;
                }
            }

            var hasB = details.FirstOrDefault(d => d.LOAD_STATUS == "30");
            // When any detail is still at "30" and the load is not partly dispatched, nothing is
            // changed.
            if (status == 50 && hasB != null)
            {
                return;
            }

            var user = UserContext.GetLoginUser();
            // The update happens only when a load_status row for status 50 exists. Otherwise the
            // call changes nothing.
            if (curStatus != null)
            {
                curStatus.EXECUTE_B_DATE = DateTime.Now;
                if (status == 50)
                {
                    // The end date is set only for full dispatch (50). A partial dispatch records
                    // just the start.
                    curStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                curStatus.EXECUTE_BY = user.UserID;

                curStatus.UPDATED_DATE = DateTime.Now;
                curStatus.UPDATED_BY = user.UserID;
                _repo.Update(curStatus);
                items.LOAD_STATUS = status.ToString();
                // A new ROW_VERSION is generated whenever the load order is updated here.
                items.ROW_VERSION = CommonMethod.GenerateUUID();
                items.ACTUAL_SHIP_DATE = DateTime.Now;
                AutoFillModelData(items);
                _repo.Update(items);
                _unitofWork.Commit(true);
            }
        }

        private enum ReceiptType
        {
            [Description("领料入库")]
            TI03 = 0,
            [Description("调拨入库")]
            TO01 = 1,
        }
    }
}
#endregion
