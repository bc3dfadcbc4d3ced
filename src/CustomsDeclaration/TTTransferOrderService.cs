using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.Biz;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.SOLRILIO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.Common;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.IService.CustomsDeclaration;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TTTransferOrderService : ITTTransferOrderService
    {
        /// <summary>
        /// This service keeps per-call state (id, loaded order and detail) in fields, so one
        /// instance must not serve concurrent requests.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private BaseService BaseService => baseService ??= unity.Resolve<BaseService>();
        private tt_transfer_order _transferOrder;
        private tt_transfer_order_detail _transferOrderDetail;
        private string id;
        private List<tt_transfer_order> _transferOrders;
        public TTTransferOrderService(IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }
        public List<tt_transfer_order> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<tt_transfer_order>(searchParameters, "").ToList();
        }
        public tt_transfer_order Get(string id)
        {
            return repo.GetByID<tt_transfer_order>(id);
        }

        /// <summary>
        /// A transfer order line by its order id and line id.
        /// </summary>
        public tt_transfer_order_detail GetDetail(string id, decimal lineID)
        {
            return repo.Get<tt_transfer_order_detail>(d => d.TRANSFER_ORDER_ID == id && d.LINE_ID == lineID);
        }

        /// <summary>
        /// A new order without an id takes the next TT_TRANSFER_ORDER number.
        /// </summary>
        private TTTransferOrderEditDTO GenerateOrderId(TTTransferOrderEditDTO transferOrderDTO)
        {
            if (string.IsNullOrEmpty(transferOrderDTO.TRANSFER_ORDER_ID))
            {
                transferOrderDTO.TRANSFER_ORDER_ID = unity.Resolve<NextNumGenService>().GenNextNumStr("TT_TRANSFER_ORDER");
            }
            return transferOrderDTO;
        }

        /// <summary>
        /// A line without a line id takes the order's next line number.
        /// </summary>
        private TTTransferOrderDetailEditDTO GenerateLineID(TTTransferOrderDetailEditDTO transferOrderDetailDTO)
        {
            if (transferOrderDetailDTO.LINE_ID == 0)
            {
                transferOrderDetailDTO.LINE_ID = GetNewLineiD(transferOrderDetailDTO.TRANSFER_ORDER_ID);
            }
            return transferOrderDetailDTO;
        }
        public void Init(string id)
        {
            this.id = id;
            _transferOrder = Get(id);
        }
        private void SetDefault(TTTransferOrderEditDTO transferOrderDTO)
        {
            if (string.IsNullOrEmpty(transferOrderDTO.TRANSFER_STATUS_SC))
            {
                // A new or edited order with no status gets status "10"; delete is allowed only in
                // that status.
                transferOrderDTO.TRANSFER_STATUS_SC = "10";
            }
        }
        public string Create(TTTransferOrderEditDTO transferOrderDTO)
        {
            // The order id has to be generated before Init, because Init loads by that id to
            // detect a duplicate.
            transferOrderDTO = GenerateOrderId(transferOrderDTO);
            this.CheckReqired(transferOrderDTO);
            this.Init(transferOrderDTO.TRANSFER_ORDER_ID);
            this.CheckAleadyExist();
            SetDefault(transferOrderDTO);
            this._transferOrder = WmsAutoMapper.Mapper.Map<TTTransferOrderEditDTO, tt_transfer_order>(transferOrderDTO);
            CommonMethod.ConvertNULL(this._transferOrder, true);
            this.BaseService.AutoFillModelData(this._transferOrder);
            this.UnitOfWork.Insert(this._transferOrder);
            this.UnitOfWork.Commit();
            return transferOrderDTO.TRANSFER_ORDER_ID;
        }
        public void Edit(TTTransferOrderEditDTO transferOrderDTO)
        {
            this.CheckReqired(transferOrderDTO);
            this.Init(transferOrderDTO.TRANSFER_ORDER_ID);
            this.CheckExist();
            SetDefault(transferOrderDTO);
            WmsAutoMapper.Mapper.Map(transferOrderDTO, this._transferOrder);
            CommonMethod.ConvertNULL(this._transferOrder, true);
            this.BaseService.AutoFillModelData(this._transferOrder);
            this.repo.Update(this._transferOrder);
            this.UnitOfWork.Commit();
        }
        private void CheckReqired(TTTransferOrderEditDTO transferOrderDTO)
        {
            if (string.IsNullOrEmpty(transferOrderDTO.TRANSFER_OUT_COMPANY))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("TRANSFER_OUT_COMPANY")));
            }
            if (string.IsNullOrEmpty(transferOrderDTO.TRANSFER_IN_COMPANY))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("TRANSFER_IN_COMPANY")));
            }
            if (string.IsNullOrEmpty(transferOrderDTO.TRANSFER_IN_DEPARTMENT))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("TRANSFER_IN_DEPARTMENT")));
            }
        }
        private void CheckAleadyExist()
        {
            if (this._transferOrder != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("TRANSFER_ORDER_ID"), this.id));
            }
        }
        private void CheckExist()
        {
            if (this._transferOrder == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TRANSFER_ORDER_ID"), this.id));
            }
        }
#if CANNOT_COMPILE // never called; DeleteShippingOrder (removing the transfer's shipping order in the other warehouse) is written nowhere in the tree
        public void UpdateSataus(TTTransferOrderEditDTO transferOrderDTO)
        {
            this.Init(transferOrderDTO.TRANSFER_ORDER_ID);
            this.CheckExist();

            var wl = QueryWhConfigList();
            var whconfig = wl.SelectMany(d => d.WhConfigList);
            var owner = this.QueryOwnerList(transferOrderDTO.TRANSFER_OUT_COMPANY)?.FirstOrDefault();
            var ownerId = owner?.OWNER_ID;
            var ownerWH = whconfig.FirstOrDefault(d => d.OWNER_ID == ownerId);
            if (ownerWH == null)
            {
                // The out-company is matched by owner id or owner name; if no active warehouse
                // config for the current TTID has that owner, the update stops before anything is
                // written.
                throw new Exception("未匹配到" + transferOrderDTO.TRANSFER_OUT_COMPANY + "的目标仓库信息!");
            }
            var wh = wl.FirstOrDefault(d => d.WH_GID == ownerWH.WH_GID);
            // The shipping order is deleted before the new status is mapped and the order is
            // committed.
            DeleteShippingOrder(transferOrderDTO, wh);

            WmsAutoMapper.Mapper.Map(transferOrderDTO, this._transferOrder);
            this.repo.Update(this._transferOrder);
            this.UnitOfWork.Commit();
        }
#endif
        public void delete(string ids)
        {
            this.CheckOrderStatus(ids);
            // ids is a comma-separated list, e.g. "A1,A2"; only orders whose id equals one of
            // its entries are deleted.
            var idList = ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            this.repo.Delete<tt_transfer_order>(d => idList.Contains(d.TRANSFER_ORDER_ID));
            this.UnitOfWork.Commit();
        }
        private void CheckOrderStatus(string ids)
        {
            // Any matched order whose status is not "10" blocks the whole delete, so all orders in
            // the request must still be in status "10".
            var idList = ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            var shippingorders = this.repo.GetByQuery<tt_transfer_order>(d => idList.Contains(d.TRANSFER_ORDER_ID) && d.TRANSFER_STATUS_SC != "10", true,false);
            if (shippingorders != null && shippingorders.Count > 0)
            {
                throw new Exception("审核状态不能删除!");
            }
        }
        public List<owner> QueryOwnerList(string txt)
        {
            return repo.GetByQuery<owner>(d => d.OWNER_ID == txt || d.OWNER_NAME == txt);
        }
#if CANNOT_COMPILE // never called; SaveShippingOrder (the transfer's shipping order made in the other warehouse, its fields) is written nowhere in the tree
        public string ApplyOrder(string id)
        {
            var model =this.Get(id);
            var details = this.SearchDetailByID(id);
            //校验并获取所需
            if (details == null || details.Count == 0)
            {
                // An order with no detail lines cannot be approved.
                throw new Exception("没有可用的明细信息!");
            }
            var whInfo = this.GetTargetWhInfo(model.TRANSFER_OUT_COMPANY);
            // The shipping order is saved before the status moves to "20", and both are committed
            // together by the single Commit below.
            SaveShippingOrder(model, details, whInfo);
            model.APPROVER = UserContext.GetLoginUser().UserName;
            model.APPROVER_TIME = System.DateTime.Now;
            model.TRANSFER_STATUS_SC = "20";
            this.repo.Update(model);
            UnitOfWork.Commit();
            return "";
        }
#endif
        private WHConfigQueryDTO GetTargetWhInfo(string TargetOwnerID) 
        {
            List<WHConfigQueryDTO> whList = QueryWhConfigList();
            var whconfig = whList.SelectMany(d => d.WhConfigList);
            //目标仓库
            var owner = this.QueryOwnerList(TargetOwnerID)?.FirstOrDefault();
            var ownerId = owner?.OWNER_ID;
            var ownerWH = whconfig.FirstOrDefault(d => d.OWNER_ID == ownerId);
            if (ownerWH == null)
            {
                throw new Exception("未匹配到" + TargetOwnerID + "的目标仓库信息!");
            }
            var wh = whList.FirstOrDefault(d => d.WH_GID == ownerWH.WH_GID);
            return wh;
        }
        private static List<WHConfigQueryDTO> QueryWhConfigList()
        {
            var sp = new SearchParameters();
            // A page size of 9999 is used to fetch the whole warehouse config list in one call;
            // any rows past that are not returned.
            sp.PageInfo.PageSize = 9999;
            sp.PageInfo.SortField = "WH_GID";
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
            // The list is limited to active warehouses of the logged-in user's TTID, so results
            // depend on the caller's session.
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = UserContext.GetLoginUser().TTID });
            return SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetWHConfigData(sp, "").ToList();
        }
        public List<tt_transfer_order_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<tt_transfer_order_detail>(searchParameters, "").ToList();
        }
        public List<tt_transfer_order_detail> SearchDetailByID(string Id)
        {
            return repo.GetQueryableByQuery<tt_transfer_order_detail>(d=>d.TRANSFER_ORDER_ID==Id).ToList();
        }
        public void InitDetail(string id, decimal lineID)
        {
            this.id = id;
            this._transferOrderDetail = this.GetDetail(id, lineID);
        }
        public void BatchCreateDetail(string orderID, List<TTTransferOrderDetailEditDTO> details)
        {
            // BatchCreateDetail hands out consecutive ids, but CreateDetail recomputes LINE_ID
            // from the stored lines and commits each line, so the stored ids come from those lines.
            var lineID = this.GetNewLineiD(orderID);
            details.ForEach(d =>
            {
                d.TRANSFER_ORDER_ID = orderID;
                d.LINE_ID = lineID;
                this.CreateDetail(d);
                lineID++;
            });
            this.UnitOfWork.Commit();
        }
        private decimal GetNewLineiD(string orderID)
        {
            var detailModels = this.SearchDetailByID(orderID);
            // The next line number is the highest existing line number plus one, so with lines 1,
            // 2 and 4 (after deleting 3) it returns 5.
            return detailModels == null || detailModels.Count == 0 ? 1 : detailModels.Max(d => d.LINE_ID) + 1;
        }
        public string CreateDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO)
        {
            transferOrderDetailDTO = GenerateLineID(transferOrderDetailDTO);
            this.CheckReqiredDetail(transferOrderDetailDTO);
            this.InitDetail(transferOrderDetailDTO.TRANSFER_ORDER_ID, transferOrderDetailDTO.LINE_ID);
            this.CheckDetailAleadyExist();
            // The line id is recomputed after the existence check, so the id that was checked can
            // differ from the id that is inserted.
            var newLineID = GetNewLineiD(transferOrderDetailDTO.TRANSFER_ORDER_ID);
            transferOrderDetailDTO.LINE_ID = newLineID;
            var detailModel = WmsAutoMapper.Mapper.Map<TTTransferOrderDetailEditDTO, tt_transfer_order_detail>(transferOrderDetailDTO);
            CommonMethod.ConvertNULL(detailModel, true);
            this.BaseService.AutoFillModelData(detailModel);
            this.UnitOfWork.Insert(detailModel);
            this.UnitOfWork.Commit();
            return transferOrderDetailDTO.TRANSFER_ORDER_ID + string.Format("|{0}", transferOrderDetailDTO.LINE_ID);
        }
        public void EditDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO)
        {
            this.CheckReqiredDetail(transferOrderDetailDTO);
            this.InitDetail(transferOrderDetailDTO.TRANSFER_ORDER_ID, transferOrderDetailDTO.LINE_ID);
            this.CheckDetailExist();
            var detailModel = WmsAutoMapper.Mapper.Map<TTTransferOrderDetailEditDTO, tt_transfer_order_detail>(transferOrderDetailDTO);
            CommonMethod.ConvertNULL(detailModel, true);
            this.BaseService.AutoFillModelData(detailModel);
            this.repo.Update(detailModel);
            this.UnitOfWork.Commit();
        }
        private void CheckReqiredDetail(TTTransferOrderDetailEditDTO transferOrderDetailDTO)
        {
            if (transferOrderDetailDTO.ORDER_QTY == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为0"), C.R("ORDER_QTY")));
            }
            if (string.IsNullOrEmpty(transferOrderDetailDTO.LOT_ATTR02))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LOT_ATTR02")));
            }
        }
        private void CheckDetailAleadyExist()
        {
            if (this._transferOrderDetail != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("TRANSFER_ORDER_ID"), this.id));
            }
        }
        private void CheckDetailExist()
        {
            if (this._transferOrderDetail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TRANSFER_ORDER_ID"), this.id));
            }
        }
        public void deleteDetail(string id, List<decimal> lineIDs)
        {
            // The detail delete reuses the order-level status check, so lines can only be removed
            // while their order is in status "10".
            this.CheckOrderStatus(id);
            this.repo.Delete<tt_transfer_order_detail>(d => id == d.TRANSFER_ORDER_ID && lineIDs.Contains(d.LINE_ID));
            this.UnitOfWork.Commit();
        }
        public void ReceiptHC(string id)
        {
            var recipet = repo.Get<receipt>(d => d.RECEIPT_ID == id);
            // A reversal is allowed only while the receipt status is 10; receipt type is then set
            // to "R09". A missing receipt causes a null reference.
            if (recipet.RECEIPT_STATUS_SC != 10)
            {
                throw new Exception("非开放状态不允许做红冲!");
            }
            recipet.RECEIPT_TYPE_SC = "R09";
            repo.Update(recipet);
            UnitOfWork.Commit();
        }
        public void ShippingOrderHC(string id)
        {
            var shipping = repo.Get<shipping_order>(d => d.SHIPPING_ORDER_ID == id);
            // A reversal is allowed only while the shipping status is 10; order type is then set
            // to "S05".
            if (shipping.ORDER_STATUS_SC != 10)
            {
                throw new Exception("非开放状态不允许做红冲!");
            }
            shipping.ORDER_TYPE_SC = "S05";
            repo.Update(shipping);
            UnitOfWork.Commit();
        }

        //生成入库单明细
        private ReceiptDetailEditDTO GenralReceiptDetail(ShippingDetailHistoryQueryDTO shippingDetailInfo)
        {
            ReceiptDetailEditDTO receiptDetail = new ReceiptDetailEditDTO();
            // EXTERNAL_LINE_ID is excluded from the reflective copy because it is a string on the
            // shipping detail and is converted to decimal below.
            Extend(receiptDetail, shippingDetailInfo, null, false, null, "EXTERNAL_LINE_ID");
            receiptDetail.EXPECTED_QTY = shippingDetailInfo.SHIPPED_QTY;
            // An empty external line id becomes 0; a non-numeric value makes Convert.ToDecimal
            // throw.
            receiptDetail.EXTERNAL_LINE_ID = string.IsNullOrEmpty(shippingDetailInfo.EXTERNAL_LINE_ID) ? 0 : Convert.ToDecimal(shippingDetailInfo.EXTERNAL_LINE_ID);
            return receiptDetail;
        }
        #region
        /// <summary>
        /// 删除前缀
        /// </summary>
        /// <param name="str"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public static string CutoutStart(string str, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return str;
            }
            // str must not be null when a prefix is given, or StartsWith throws.
            if (!str.StartsWith(prefix))
            {
                return str;
            }
            return str.Substring(prefix.Length);
        }
        /// <summary>
        /// 在已有属性上扩展属性
        /// </summary>
        /// <param name="source">需扩展的类</param>
        /// <param name="extend">扩展的类</param>
        /// <param name="prefix">扩展属性</param>
        public static void ExtendByType(object source, object extend, Type sourceType, Type destinationType, string prefix, bool isNullSet = false, string ePrefix = null, string extendFileds = null, params string[] extendRestrictNames)
        {
            var destinationProperty = ReflectionTool.GetPropertyInfosFromCache(destinationType);
            foreach (var s in destinationProperty)
            {
                if (extendRestrictNames != null && extendRestrictNames.Length > 0)
                {
                    // When restrict names are given, only those destination property names are
                    // copied; all others are skipped.
                    if (!extendRestrictNames.Contains(s.Name))
                    {
                        continue;
                    }
                }
                if (extendFileds != null && extendFileds.Length > 0)
                {
                    // extendFileds is a single string, so Contains is a substring test: a property
                    // is skipped when its name appears anywhere inside that string, e.g. "LINE_ID"
                    // is skipped when extendFileds is "EXTERNAL_LINE_ID".
                    if (extendFileds.Contains(s.Name))
                    {
                        continue;
                    }
                }
                // The ePrefix is stripped from the extend property name and prefix is prepended to
                // find the matching property; with prefix "A_" and ePrefix "B_", B_QTY maps to
                // A_QTY.
                var newName = CutoutStart(s.Name, ePrefix);
                var sourceProperty = ReflectionTool.GetPropertyInfoFromCache(sourceType, string.Format("{0}{1}", prefix, newName));
                if (sourceProperty == null)
                {
                    continue;
                }
                // Properties with a virtual accessor are never written, which keeps EF navigation
                // properties out of the copy.
                if (sourceProperty.GetAccessors().Any(n => n.IsVirtual))
                {
                    continue;
                }
                var value = s.GetValue(extend);
                if (value == null && !isNullSet)
                {
                    continue;
                }
                if (sourceProperty.CanWrite == false)
                {
                    continue;
                }
                // Conversion only runs when the types differ; date or number to string, and string
                // to int, are handled. Any other mismatch falls through to a plain SetValue, which
                // throws if the types are not assignable.
                if (value != null && s.PropertyType != sourceProperty.PropertyType)
                {
                    //时间
                    if (sourceProperty.PropertyType == typeof(string))
                    {
                        if (s.PropertyType == typeof(DateTime) || s.PropertyType == typeof(DateTime?))
                        {
                            // Dates are written as "yyyy-MM-dd HH:mm:ss", e.g. 2020-03-05
                            // 14:07:09.
                            sourceProperty.SetValue(source, Convert.ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss"));
                            continue;
                        }
                    }

                    //int,decimal 到 string
                    if (sourceProperty.PropertyType == typeof(string))
                    {
                        if (s.PropertyType == typeof(int) || s.PropertyType == typeof(int?) || s.PropertyType == typeof(decimal) || s.PropertyType == typeof(decimal?))
                        {
                            sourceProperty.SetValue(source, value.ToString());
                            continue;
                        }
                    }
                    if (sourceProperty.PropertyType == typeof(int) || sourceProperty.PropertyType == typeof(int?))
                    {
                        if (s.PropertyType == typeof(string))
                        {
                            int val = 0;
                            // A string that does not parse as int leaves the destination property
                            // unchanged instead of writing 0.
                            if (!int.TryParse(value.ToString(), out val))
                            {
                                continue;
                            }
                            sourceProperty.SetValue(source, val);
                            continue;
                        }
                    }
                }

                sourceProperty.SetValue(source, value);
            }
        }
        public static void Extend<TSource, TDestination>(TSource source, TDestination extend, string prefix, bool isNullSet = false, string ePrefix = null, string extendFileds = null, params string[] extendRestrictNames)
        {
            ExtendByType(source, extend, typeof(TSource), typeof(TDestination), prefix, isNullSet, ePrefix, extendFileds, extendRestrictNames);
        }
        #endregion
    }
}
