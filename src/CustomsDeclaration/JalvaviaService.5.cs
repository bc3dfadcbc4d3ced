/*
 * Groups several warehouse service operations that share the `_repo` repository and the
 * `_unitOfWork`: stamping a shipping packing as printed with empty cartons, closing stockup
 * details, copying customer data into billing receivable UDF fields, maintaining receiving
 * restriction rows, and tagging inventory history rows with billing ids. Public methods that
 * change data load rows through `_repo`, call `AutoFillModelData` on the changed rows, and then
 * commit. `UpdateBillingReceivableUdfByCustomerInfo` chains `GetCustomerId` and
 * `FillBillingReceivableUdf`. `CloseStockupDetail` changes rows but leaves the commit to its
 * caller.
 */
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IMService;

using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.IMService.Inbound.ReceiptOrderDTO;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Interface;
using SCM.RoleManage.DTO;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
        /// <summary>
        /// Flags the packing (EXTERNAL_PACKING_ID "Y", PACKING_UDF20 set to this method's name).
        /// When caseCount is positive, it also adds that many empty cartons. A zero or negative
        /// caseCount still updates and commits the packing flags.
        /// </summary>
        public void SavePrintEmptyCase(string packingId, int caseCount)
        {
            var packing = _repo.Get<shipping_packing>(p => p.SHIPPING_PACKING_ID == packingId);
            packing.CheckExists();
            packing.EXTERNAL_PACKING_ID = "Y";
            packing.PACKING_UDF20 = nameof(SavePrintEmptyCase);
            if (caseCount > 0)
            {
                // Draws one number per carton from the "SHIPPING_PACKING_DETAIL" sequence for
                // `_whModel`. For example, caseCount 3 yields three numbers and so three cartons.
                var cartonNos = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING_DETAIL", caseCount, null, _whModel);
                var cartons = new List<shipping_packing_detail>();
                // The login user is read once and its UserID becomes REVIEW_BY on every new
                // carton.
                DTO_LOGIN_USER_INFO user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                foreach (var item in cartonNos)
                {
                    var case_ = new shipping_packing_detail();
                    case_.SHIPPING_PACKING_ID = packingId;
                    case_.SHIPPING_ORDER_ID = packing?.SHIPPING_ORDER_ID;
                    case_.EXTERNAL_ORDER_ID = packing?.EXTERNAL_ORDER_ID;
                    // Each carton starts as New with zero quantity, size and weights and IS_WEIGHT
                    // "N".
                    case_.CARTON_STATUS = CartonStatus.New;
                    case_.CARTON_QTY = 0;
                    case_.IS_ACTIVE = "Y";
                    case_.CARTON_NO = item;
                    case_.LENGTH = 0;
                    case_.WIDTH = 0;
                    case_.HEIGHT = 0;
                    case_.VOLUME = 0;
                    case_.GROSS_WGT = 0;
                    case_.NET_WGT = 0;
                    case_.THEORY_WEIGHT = 0;
                    case_.IS_WEIGHT = "N";
                    case_.REVIEW_BY = user.UserID;
                    case_.REVIEW_DATE = DateTime.Now;
                    AutoFillModelData(case_);
                    cartons.Add(case_);
                }
                // All cartons go in one batch insert. They are committed together with the packing
                // update by the single Commit at the end.
                _repo.BatchInsert(cartons.ToArray());

                // Raises the existing count by the number of cartons just added. For example, 5
                // existing plus caseCount 3 gives 8.
                packing.TOTAL_CARTON_COUNT = packing.TOTAL_CARTON_COUNT + caseCount;
            }
            AutoFillModelData(packing);
            _repo.Update(packing);
            _unitOfWork.Commit(true);
        }

        /// <summary>
        /// Sets STOCKUP_STATUS_SC to Closed on every stockup detail whose shipping order appears in
        /// containerDetails and whose TO_LPN_ID equals toLpnId. No Update or Commit is made here,
        /// so persisting relies on the caller's unit of work.
        /// </summary>
        private void CloseStockupDetail(List<shipping_container_detail> containerDetails, string toLpnId)
        {
            // Distinct order ids keep the IN list short when many container lines share one order.
            var shippingOrderIds = containerDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToArray();
            var staues = _repo.GetByQuery<shipping_stockup_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.TO_LPN_ID == toLpnId);
            foreach (var detail in staues)
            {
                detail.STOCKUP_STATUS_SC = CommonStatus.Closed;
                AutoFillModelData(detail);
            }
        }

        /// <summary>
        /// A null udfSetting leaves the receivable unchanged; otherwise `Extend` is called with the
        /// prefix "RECEIVABLE_".
        /// </summary>
        private void FillBillingReceivableUdf(billing_receivable receivable, UDFSettingDTO udfSetting)
        {
            if (udfSetting != null)
            {
                receivable.Extend(udfSetting, "RECEIVABLE_");
            }
        }

        /// <summary>
        /// Loads the receivable, resolves its customer by business type, then writes the customer's
        /// UDF1, UDF2 and id plus the receivable's creation time (to the minute) into UDF1 to UDF4.
        /// A missing receivable, customer id or customer returns without committing anything.
        /// </summary>
        public void UpdateBillingReceivableUdfByCustomerInfo(string receivableId)
        {
            var receivable = _repo.GetByID<billing_receivable>(receivableId);
            if (receivable == null) { return; }
            var customerId = GetCustomerId(receivable);
            if (string.IsNullOrEmpty(customerId)) { return; }
            var customer = _repo.GetByID<customer>(customerId);
            if (customer == null) { return; }
            UDFSettingDTO udfSetting = new UDFSettingDTO()
            {
                UDF1 = customer.CUSTOMER_UDF1,
                UDF2 = customer.CUSTOMER_UDF2,
                UDF3 = customer.CUSTOMER_ID,
                UDF4 = receivable.CREATED_DATE.Value.ToString("yyyy-MM-dd HH:mm"),
            };

            FillBillingReceivableUdf(receivable, udfSetting);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// Inbound and Outbound receivables take CUSTOMER_ID from the trade partner row keyed by
        /// BILLING_ORDER_ID, and return null if that row is absent. Storage receivables resolve it
        /// by contract type. Any other business type returns an empty string, which the caller
        /// treats as no customer.
        /// </summary>
        private string GetCustomerId(billing_receivable billingReceivable)
        {
            if (billingReceivable.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Inbound)
            {
                var tradePartner = _repo.GetByID<receipt_trade_partner>(billingReceivable.BILLING_ORDER_ID);
                return tradePartner?.CUSTOMER_ID;
            }

            if (billingReceivable.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Outbound)
            {
                var tradePartner = _repo.GetByID<shipping_trade_partner>(billingReceivable.BILLING_ORDER_ID);
                return tradePartner?.CUSTOMER_ID;
            }

            if (billingReceivable.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage)
            {
                //非客户时根据合同类型和收费对象获取客户信息
                if (billingReceivable.CONTRACT_TYPE_SC == BillObjectType.Customer)
                {
                    //客户类型就直接使用收费对象
                    return billingReceivable.CHARGE_OBJECT_ID;
                }
                else
                {
                    var objFieldKey = string.Empty;

                    switch (billingReceivable.CONTRACT_TYPE_SC)
                    {
                        case "Owner": objFieldKey = "OWNER_ID"; break;
                        case "Vendor": objFieldKey = "VENDOR_ID"; break;
                        case "BillingEntity": objFieldKey = "BILLING_ENTITY_ID"; break;
                    }
                    // For storage bills, BILLING_ORDER_ID is matched against INV_DAY of the
                    // inventory history. The charge object is matched on the column named by the
                    // contract type; for example, a Vendor contract filters VENDOR_ID ==
                    // CHARGE_OBJECT_ID.
                    var itemLambda = new DefaultLambdaExpression<inventory_history>(n => n.INV_DAY == billingReceivable.BILLING_ORDER_ID);
                    itemLambda.Append(objFieldKey, billingReceivable.CHARGE_OBJECT_ID);
                    // The rate ids on this receivable's detail lines select the rate filters
                    // defined for INVENTORY_HISTORY. The customer is therefore taken only from
                    // history rows those rates apply to.
                    var rateIds = _repo.GetQueryableByQuery<billing_receivable_detail>(n => n.RECEIVABLE_ID == billingReceivable.RECEIVABLE_ID).Select(n => n.RATE_ID).Distinct().ToArray();
                    var filterWhereSql = string.Empty;
                    var rateFilters1 = _repo.GetQueryableByQuery<billing_rate_data_filter>(n => rateIds.Contains(n.RATE_ID) && n.FILTER_TABLE == "INVENTORY_HISTORY").ToList();
                    if (rateFilters1 != null && rateFilters1.Any())
                    {
                        // Each filter row becomes one rule ordered by LINE_ID. The operator
                        // "NOTIN" becomes "NI" and every other operator passes through unchanged.
                        var qtFilters1 = rateFilters1.Select(s => new RuleSetValue
                        {
                            SortId = Convert.ToInt32(s.LINE_ID),
                            FiledValue = s.FILTER_FIELD,
                            Group = s.GROUP,
                            Logic = s.LOGIC,
                            Op = "NOTIN".Equals(s.OPERATOR) ? "NI" : s.OPERATOR,
                            Val = s.FILTER_VALUE,
                        }).ToList();

                        var filer1 = QtRuleSet.BuildSqlWhereByRule(qtFilters1);
                        filterWhereSql = filer1.ToString();
                    }
                    // Rows without a CUSTOMER_ID are excluded in the query. The rate filter string
                    // is then applied in memory through the string-based Where.
                    var invList1 = _repo.GetQueryableByQuery<inventory_history>(itemLambda.GetExpression()).Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).ToList();
                    if (!string.IsNullOrEmpty(filterWhereSql))
                    {
                        invList1 = invList1.Where(filterWhereSql).ToList();
                    }

                    // The first remaining row decides the customer. No match gives null, on which
                    // the caller stops.
                    return invList1.FirstOrDefault()?.CUSTOMER_ID;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 收货限制查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<tt_wmszfc_receiving_restriction> SearchReceivingRestriction(SearchParameters search)
        {
            List<tt_wmszfc_receiving_restriction> infos = _repo.GetByPage<tt_wmszfc_receiving_restriction>(search).ToList();
            return infos;
        }

        /// <summary>
        /// 获取详细
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public tt_wmszfc_receiving_restriction GetReceivingRestriction(string id)
        {
            var info = _repo.Get<tt_wmszfc_receiving_restriction>(d => d.GUID == id);
            return info;
        }


        /// <summary>
        /// 保存收货限制信息
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        public string SaveReceivingRestrictions(List<tt_wmszfc_receiving_restriction> infos)
        {
            var errMessage = string.Empty;
            var errList = new List<String>();
            // The SKU ids of the import drive both lookups below, so existing restrictions and
            // SKUs are fetched once for the whole batch.
            var skuIDs = infos.Select(d => d.SKU_ID);
            var oldList = _repo.GetByQuery<tt_wmszfc_receiving_restriction>(d => skuIDs.Contains(d.SKU_ID));
            var skuList = _repo.GetByQuery<sku>(d => skuIDs.Contains(d.SKU_ID));

            //获取收货限制有重复的
            var sameList = infos.GroupBy(d => new { d.SKU_ID, d.PRODUCE_DATE }).Where(d => d.Count() > 1);
            // Two import rows with the same SKU and production date abort the whole batch before
            // anything is saved. The message lists each pair as "SKU-date", joined by "|".
            if (sameList.Count() > 0)
            {
                throw new Exception("导入列表存在相同数据请检查!" + string.Join("|", sameList.Select(d => d.Key.SKU_ID + "-" + d.Key.PRODUCE_DATE)));
            }

            // Each row is validated and saved with its own Commit. A failing row is recorded and
            // skipped (the return only leaves this lambda), while rows already committed stay
            // saved.
            infos.ForEach(d =>
            {
                // Owner, SKU, name and production date are concatenated without separators to
                // identify the row in its error text.
                var info = d.OWNER_ID + d.SKU_ID + d.SKU_NAME + d.PRODUCE_DATE?.ToString("yyyy-MM-dd HH:mm:ss");
                try
                {
                    if (d.OWNER_ID.IsNullOrEmpty())
                    {
                        throw new Exception("货主不能为空");
                    }
                    if (d.SKU_ID.IsNullOrEmpty())
                    {
                        throw new Exception("货品不能为空");
                    }
                    if (!d.PRODUCE_DATE.HasValue)
                    {
                        throw new Exception("生产日期不能为空");
                    }
                    //check sku exists
                    var skuInfo = skuList?.FirstOrDefault(s => d.OWNER_ID == s.OWNER_ID && s.SKU_ID == d.SKU_ID);
                    if (skuInfo == null)
                    {
                        throw new Exception("货品" + d.SKU_ID + "不存在!");
                    }
                    // An existing row with the same SKU and production date rejects the new one,
                    // unless it is the row being edited (same GUID).
                    var temp = oldList?.FirstOrDefault(s => d.PRODUCE_DATE == s.PRODUCE_DATE && s.SKU_ID == d.SKU_ID && s.GUID != d.GUID);
                    if (temp != null)
                    {
                        throw new Exception(string.Format("货品{0}生产日期{1}已存在!", d.SKU_ID, d.PRODUCE_DATE));
                    }
                    // A blank name is filled from the SKU master row found above.
                    if (string.IsNullOrEmpty(d.SKU_NAME))
                    {
                        d.SKU_NAME = skuInfo.SKU_NAME;
                    }
                    // An empty GUID means a new row, which gets a 32-digit hyphen-free GUID and is
                    // inserted. Otherwise the stored row is loaded and only SKU_ID, SKU_NAME and
                    // PRODUCE_DATE are copied onto it, so OWNER_ID and other stored fields keep
                    // their values.
                    if (d.GUID.IsNullOrEmpty())
                    {
                        d.GUID = Guid.NewGuid().ToString("N");
                        AutoFillModelData(d);
                        _repo.Insert(d);
                    }
                    else
                    {
                        var info2 = _repo.Get<tt_wmszfc_receiving_restriction>(t => t.GUID == d.GUID);
                        info2.SKU_ID = d.SKU_ID;
                        info2.SKU_NAME = d.SKU_NAME;
                        info2.PRODUCE_DATE = d.PRODUCE_DATE;
                        AutoFillModelData(info2);
                    }
                    _unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    var errrow = info + "," + ex.Message;
                    errList.Add(errrow);
                    return;
                }
            });
            // The return value is an empty string when every row was saved; otherwise it holds the
            // failed rows joined by "|".
            if (errList.Count() > 0)
            {
                errMessage = String.Join("|", errList);
            }
            return errMessage;
        }

        /// <summary>
        /// 删除一条收货限制信息
        /// </summary>
        /// <param name="IDs"></param>
        public void DeleteReceivingRestriction(List<string> IDs)
        {
            // Removes every restriction whose GUID is in IDs. Ids that match nothing are ignored.
            _repo.Delete<tt_wmszfc_receiving_restriction>(d => IDs.Contains(d.GUID)); ;
            _unitOfWork.Commit();
        }

        /// <summary>
        /// Both arguments are comma-separated lists with empty entries dropped. The history rows
        /// are fetched with a GUID IN condition through `FetchAllData`, passing "GUID" and 10000.
        /// </summary>
        public void UpdatePayBillingIDToInvHistoryPayBillingID(string hisguid, string billingID)
        {
            var guids = hisguid.Split(",", StringSplitOptions.RemoveEmptyEntries);
            var se = new SearchParameters();
            se.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "GUID",
                Value = guids,
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
            });
            var queryList = CommonMethod.FetchAllData<inventory_history>(_unity, se.QueryModel.Items, "GUID", 10000);
            var bIDs = billingID.Split(",", StringSplitOptions.RemoveEmptyEntries);
            // Each billing id is looked up as both a receivable id and a payable id. For example,
            // "R1,P1" with R1 a receivable and P1 a payable gives INV_UDF1 "R1" and INV_UDF2 "P1".
            // Ids found in neither table are ignored.
            var receivableBills = _repo.GetByQuery<billing_receivable>(d => bIDs.Contains(d.RECEIVABLE_ID));
            var payableBills = _repo.GetByQuery<billing_payable>(d => bIDs.Contains(d.PAYABLE_ID));
            if (payableBills != null && payableBills.Any())
            {
                var billIDIDs = string.Join(",", payableBills.Select(d => d.PAYABLE_ID));
                queryList.ForEach(d =>
                {
                    // Only rows with IS_BILLING "Y" are tagged. Their earlier INV_UDF2 value is
                    // overwritten.
                    if (d.IS_BILLING == "Y")
                    {
                        d.INV_UDF2 = billIDIDs;
                        _repo.Update(d);
                    }
                });
            }
            if (receivableBills != null && receivableBills.Any())
            {
                var billIDIDs = string.Join(",", receivableBills.Select(d => d.RECEIVABLE_ID));
                queryList.ForEach(d =>
                {
                    // Matched receivable ids overwrite INV_UDF1 on the same billed rows.
                    if (d.IS_BILLING == "Y")
                    {
                        d.INV_UDF1 = billIDIDs;
                        _repo.Update(d);
                    }
                });
            }
            // One commit saves the tags from both loops together.
            _unitOfWork.Commit();
        }
    }

}
