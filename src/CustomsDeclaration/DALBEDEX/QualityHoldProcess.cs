/*
 * Finds quality orders through the quality service by status. For each order it looks up QC
 * inventory that matches the order's SKU, lot attributes and produce date and whose date window
 * overlaps the order's. It holds the whole available quantity of those rows and writes a marker
 * text back onto the order. There are two parallel flows: Init then QualityHoldPossible works on
 * Q_UDF1, and InitExt then QualityHoldPossibleExt works on Q_UDF3. The search step fills the
 * shared orders field, so it must run before the matching hold step. Each order is committed on
 * its own, and only when at least one inventory row was held.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.Model.CommonModels;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.WaveAppService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    /// <summary>
    /// QT单库存冻结
    /// </summary>
    public class QualityHoldProcess : AppServiceBase
    {
        /// <summary>
        /// Resolved in the constructor and used by GetVinv to query vinventory rows.
        /// </summary>
        protected CrudRepositoryBase repo;

        /// <summary>
        /// Read from UserContext on first access and cached in _user; its UserID is passed to every
        /// hold call.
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
        DTO_LOGIN_USER_INFO _user;

        IWmsWorkContext unity;
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;


        public QualityHoldProcess(IWmsWorkContext unity, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            noudf1 = new List<dynamic>() { "", null };
            repo = unity.Resolve<CrudRepositoryBase>();
            this.unity = unity;
            this.unitOfWork = unitOfWork;
        }


        /// <summary>
        /// Used as the Not_In value list for Q_UDF1 in SearchQuality; it holds an empty string and
        /// null.
        /// </summary>
        List<dynamic> noudf1;
        /// <summary>
        /// Replaced on each SearchQuality or SearchQualityExt call and read by both hold loops; it
        /// stays null until one of those runs, so a hold loop called first throws
        /// NullReferenceException.
        /// </summary>
        List<tt_dalbedex_quality> orders;
        List<tt_dalbedex_quality_detail> details;


        public void Init()
        {
            SearchQuality();
        }

        public void QualityHoldPossible()
        {
            var ser = Unity.Resolve<IYLYNQualityService>();
            foreach (var order in orders)
            {
                // Commit is prohibited at the start of every order; when no inventory matches,
                // nothing is reset or committed for that order and the next pass prohibits again.
                UnitOfWorkWrap.ProhibitCommit();
                var qualityEditDTO = WmsAutoMapper.Mapper.Map<tt_dalbedex_quality, QualityEditDTO>(order);

                var inventories = GetVinv(order);
                if (inventories != null && inventories.Any())
                {
                    Hold(inventories);
                    qualityEditDTO.Q_UDF1 = "库存已冻结";
                    ser.Edit(qualityEditDTO);
                    // ResetCommit comes before Commit so the holds and the order edit above are
                    // committed together for this one order.
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                }
            }

        }

        protected void Hold(List<vinventory> invs)
        {
            var service = unity.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
            // Timestamp to the second, shared as HOLD_IDENTITY by every hold made for one order;
            // two orders handled within the same second get the same identity.
            var invHold = DateTime.Now.ToString("yyyyMMddHHmmss");

            foreach (var item in invs)
            {
                InvHoldEditDTO dto = WmsAutoMapper.Mapper.Map<vinventory, InvHoldEditDTO>(item);
                // Holds the entire available quantity, which is always positive here because
                // GetVinv only returns rows with AVAILABLE_QTY > 0.
                dto.HOLD_QTY = item.AVAILABLE_QTY;
                dto.HOLD_IDENTITY = invHold;

                service.ExecuteInvHold(unity, unitOfWork,dto, LoginUser.UserID);
            }

        }
        protected List<vinventory> GetVinv(tt_dalbedex_quality order)
        {
            List<vinventory> invs = new List<vinventory>();

            DateTime dtEndDate;
            DateTime dtStartDate;
            // Exact match on SKU, LOT_ATTR01 to LOT_ATTR03 and produce date, limited to rows with
            // positive stock and available quantity and SKU_PROPERTY "QC".
            var allInv = repo.GetByQuery<vinventory>(p => (p.SKU_ID == order.SKU_ID) &&
                    (p.LOT_ATTR01 == order.FACTORY) &&
                    (p.LOT_ATTR02 == order.PRODUCTION_TEAM) &&
                    (p.LOT_ATTR03 == order.MACHINE_NUMBER) &&
                    (p.PRODUCE_DATE == order.PRODUCE_DATE) && (p.INV_QTY > 0) &&
                    (p.AVAILABLE_QTY > 0) && (p.SKU_PROPERTY == "QC"));


            foreach (var inv in allInv)
            {
                // Rows whose LOT_ATTR06 or LOT_ATTR07 is empty or does not parse as a date are
                // dropped, so they are never held.
                if (!string.IsNullOrEmpty(inv.LOT_ATTR06) && DateTime.TryParse(inv.LOT_ATTR06, out dtStartDate) && !string.IsNullOrEmpty(inv.LOT_ATTR07) && DateTime.TryParse(inv.LOT_ATTR07, out dtEndDate))
                {

                    // Closed-interval overlap test: a window of days 1 to 10 against an order of
                    // days 5 to 20 passes (1 <= 20 and 5 <= 10), while days 1 to 4 fails because 5
                    // <= 4 is false; windows that touch on one day still count.
                    if (dtStartDate <= order.END_DATE && order.START_DATE <= dtEndDate)
                    {
                        invs.Add(inv);
                    }

                }
            }

            return invs;
        }

        protected void SearchQuality()
        {
            List<tt_dalbedex_quality> list = new List<tt_dalbedex_quality>();

            var service = Unity.Resolve<IYLYNQualityService>();
            SearchParameters para = new SearchParameters();
            // Only a single page of up to 9999 orders is requested.
            para.PageInfo.PageSize = 9999;
            // The status codes are compared as strings.
            para.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "20",
            });
            para.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "QUALITY_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "10",
            });
            para.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "Q_UDF1",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Not_In,
                Value = noudf1.ToArray(),
            });
            var qualities = service.Search(para);

            // A null or empty result leaves orders as an empty list, so the hold loop then does
            // nothing.
            if (qualities != null && qualities.Any())
            {
                list = qualities;
            }
            orders = list;
            LogEx.LogInfo("QualityHoldProcess.SearchQuality:count" + orders.Count);
        }

        public void InitExt()
        {
            SearchQualityExt();
        }

        /// <summary>
        /// Uses the same filters as SearchQuality except the third one, which selects orders whose
        /// Q_UDF3 contains the text that QualityHoldPossibleExt writes; the log line reuses the
        /// SearchQuality name.
        /// </summary>
        protected void SearchQualityExt()
        {
            List<tt_dalbedex_quality> list = new List<tt_dalbedex_quality>();

            var service = Unity.Resolve<IYLYNQualityService>();
            SearchParameters para = new SearchParameters();
            para.PageInfo.PageSize = 9999;
            para.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "20",
            });
            para.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "QUALITY_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "10",
            });
            para.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "Q_UDF3",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains,
                Value = "已冻结",
            });
            var qualities = service.Search(para);

            if (qualities != null && qualities.Any())
            {
                list = qualities;
            }
            orders = list;
            LogEx.LogInfo("QualityHoldProcess.SearchQuality:count" + orders.Count);
        }

        /// <summary>
        /// Runs the same per-order hold and commit loop as QualityHoldPossible, but writes its
        /// marker to Q_UDF3 instead of Q_UDF1.
        /// </summary>
        public void QualityHoldPossibleExt()
        {
            var ser = Unity.Resolve<IYLYNQualityService>();
            foreach (var order in orders)
            {
                UnitOfWorkWrap.ProhibitCommit();
                var qualityEditDTO = WmsAutoMapper.Mapper.Map<tt_dalbedex_quality, QualityEditDTO>(order);

                var inventories = GetVinv(order);
                if (inventories != null && inventories.Any())
                {
                    Hold(inventories);
                    qualityEditDTO.Q_UDF3 = "已冻结";
                    ser.Edit(qualityEditDTO);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                }
            }

        }
    }
}
