/*
 * Holds stock for quality orders: it loads orders in one status pair, finds matching inventory for
 * each, holds its full available quantity and marks the order as done. Init must run before
 * QualityHoldPossible, because QualityHoldPossible walks the orders list that SearchQuality fills.
 * For each order, GetVinv filters inventory rows against the order and Hold creates one hold per
 * row. ProhibitCommit is called first, and ResetCommit and Commit follow only for orders that had
 * stock, so each such order's holds and its edit are committed together.
 */
using FENLARIA.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SOLTETOR
{
    public class QualityHoldProcess : AppServiceBase
    {
        protected CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public QualityHoldProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap) 
        {
            // These values go into the NotIn condition on Q_UDF1 in SearchQuality, so orders whose
            // Q_UDF1 equals either of them are not selected.
            noudf1 = new List<object>() { "", null };
            repo = unity.Resolve<CrudRepositoryBase>();
            this.unity = unity;
            this.unitOfWork = unitOfWork;
        }
        DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Read once from UserContext and cached for this instance; Hold passes its UserID with
        /// every hold.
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
        public void Init()
        {
            SearchQuality();

        }
        /// <summary>
        /// Needs Init first; if orders is still null, the foreach throws.
        /// </summary>
        public void QualityHoldPossible()
        {
            IYLLYQualityService _service = this.Unity.Resolve<IYLLYQualityService>();
            foreach (var order in orders)
            {
                UnitOfWorkWrap.ProhibitCommit();
                var model = WmsAutoMapper.Mapper.Map<tt_soltetor_quality, LYQualityEditDTO>(order);
                var invs = GetVinv(order);
                // An order with no matching stock is neither edited nor committed.
                if (invs != null && invs.Any())
                {
                    Hold(invs);
                    // This marker text in Q_UDF1 records on the order that its stock was held.
                    model.Q_UDF1 = "库存已冻结";
                    _service.Edit(model);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                }

            }

        }

        protected void Hold(List<vinventory> invs)
        {
            InvFunction _service = this.unity.Resolve<InvFunction>();
            // One identity per call, with 14 digits to the second, groups all holds made for the
            // same order.
            string holdIdentity = DateTime.Now.ToString("yyyyMMddHHmmss");
            foreach (var inv in invs)
            {
                var dto = WmsAutoMapper.Mapper.Map<vinventory, InvHoldEditDTO>(inv);
                // The whole AVAILABLE_QTY of the row is held, not INV_QTY.
                dto.HOLD_QTY = inv.AVAILABLE_QTY;
                dto.HOLD_IDENTITY = holdIdentity;
                _service.ExecuteInvHold(unity, unitOfWork, dto, LoginUser.UserID);
            }
        }

        protected List<vinventory> GetVinv(tt_soltetor_quality order)
        {
            List<vinventory> data = new List<vinventory>();
            // The base match is SKU, factory against LOT_ATTR02 and product lot against
            // LOT_ATTR04, with only rows holding stock. The loop below narrows it by the order's
            // optional fields.
            var result = repo.GetByQuery<vinventory>(p => p.SKU_ID == order.SKU_ID
            && p.LOT_ATTR02 == order.FACTORY
            && p.LOT_ATTR04 == order.PRODUCT_LOT
            && p.INV_QTY > 0, true, true);

            foreach (var row in result)
            {
                // Dates are compared as yyyy-MM-dd text, so rows received at any time on the same
                // day match.
                if (order.RECEIPT_DATE != null && order.RECEIPT_DATE.Value.ToString("yyyy-MM-dd") != row.RECEIPT_DATE.Value.ToString("yyyy-MM-dd"))
                {
                    continue;
                }
                // An empty team or machine number on the order means any value is accepted.
                if (!string.IsNullOrEmpty(order.PRODUCTION_TEAM) && row.LOT_ATTR05 != order.PRODUCTION_TEAM)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(order.MACHINE_NUMBER) && row.LOT_ATTR06 != order.MACHINE_NUMBER)
                {
                    continue;
                }
                // A row with no PRODUCE_DATE gives null, which never equals the order's text, so
                // it is skipped.
                if (order.PRODUCE_DATE != null && order.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") != row.PRODUCE_DATE?.ToString("yyyy-MM-dd"))
                {
                    continue;
                }

                // The range check runs only when both bounds are set and neither is
                // DateTime.MinValue.
                if (order.START_DATE != null && order.START_DATE != DateTime.MinValue && order.END_DATE != null && order.END_DATE != DateTime.MinValue)
                {
                    // LOT_ATTR08 is read as the production date and LOT_ATTR09 as the expiry date.
                    // A row where either is empty or fails to parse is dropped.
                    if (string.IsNullOrEmpty(row.LOT_ATTR08) || !DateTime.TryParse(row.LOT_ATTR08, out DateTime produceDate)
                        || string.IsNullOrEmpty(row.LOT_ATTR09) || !DateTime.TryParse(row.LOT_ATTR09, out DateTime expireDate))
                    {
                        continue;
                    }

                    // Both dates must fall inside START_DATE to END_DATE, bounds included. With a
                    // window of day 1 to day 30, a row produced on day 5 and expiring on day 40 is
                    // dropped.
                    if (produceDate < order.START_DATE)
                    {
                        continue;
                    }
                    if (produceDate > order.END_DATE)
                    {
                        continue;
                    }
                    if (order.START_DATE > expireDate)
                    {
                        continue;
                    }
                    if (expireDate > order.END_DATE)
                    {
                        continue;
                    }
                }

                data.Add(row);
            }
            return data;
        }

        List<tt_soltetor_quality> orders;
        List<tt_soltetor_quality_detail> details;
        List<object> noudf1;

        protected void SearchQuality()
        {
            List<tt_soltetor_quality> result = new List<tt_soltetor_quality>();
            IYLLYQualityService _service = this.Unity.Resolve<IYLLYQualityService>();
            var sp = new SearchParameters();
            // At most 9999 orders are read in one run.
            sp.PageInfo.PageSize = 9999;
            sp.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.Equal,
                Value = "20"
            });
            sp.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "QUALITY_STATUS_SC",
                Method = QueryMethod.Equal,
                Value = "10"
            });
            sp.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "Q_UDF1",
                Method = QueryMethod.NotIn,
                Value = noudf1.ToArray()
            });

            var temp = _service.Search(sp);
            // A null or empty search result leaves the empty list, so orders is never null after
            // this method.
            if (temp != null && temp.Any())
            {
                result = temp;
            }
            orders = result;
            LogEx.LogInfo("QualityHoldProcess.SearchQuality:count" + orders.Count);
        }

    }
}
