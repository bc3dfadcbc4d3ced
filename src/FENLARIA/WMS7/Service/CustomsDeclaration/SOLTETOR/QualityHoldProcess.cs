/*
 * Loads the SOLTETOR quality notices that have order status "20", quality status "10" and a
 * non-empty Q_UDF1 into the orders field, which is shared by the members of this class. Init runs
 * the search. Each call replaces the list and logs how many notices were found, up to a single
 * page of 9999.
 */
using SCM.WMS7.Service.Common.ApplicationService;
using System.Collections.Generic;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common.ApplicationService;
using FENLARIA.WMS7.ServiceAssis;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using FENLARIA.WMS7.Service.CustomsDeclaration.ZENNETEC;
using FENLARIA.WMS7.Service.TransferOrders.YL;

namespace FENLARIA.WMS7.Service.CustomsDeclaration.SOLTETOR
{
    public partial class QualityHoldProcess: AppServiceBase
    {
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Read from UserContext on first use and cached in _user for the life of this instance.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        protected CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public QualityHoldProcess(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The repository and unit of work are resolved from the container, not taken from the
            // constructor arguments.
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }
        /// <summary>
        /// Replaced by each search. A null search result becomes an empty list, so the list is
        /// never null afterwards.
        /// </summary>
        private List<tt_soltetor_quality> orders;
        private List<tt_soltetor_quality_detail> details;

        public void Init()
        {
            SearchQuality();
        }

        /// <summary>
        /// As the SCM copy of this process: up to 9999 notices with order status 20, quality
        /// status 10 and a non-empty Q_UDF1.
        /// </summary>
        protected void SearchQuality()
        {
            var service = this.unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLLYQualityService>();
            var sp = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            // Notices beyond the 9999th are not loaded.
            sp.PageInfo.PageSize = 9999;
            sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "ORDER_STATUS_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = "20" });
            sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "QUALITY_STATUS_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = "10" });
            // NotIn with "" and null excludes notices whose Q_UDF1 is empty or unset.
            sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "Q_UDF1", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotIn, Value = new object[] { "", null } });
            // The null fallback lets the log line below read Count directly.
            orders = service.Search(sp) ?? new List<tt_soltetor_quality>();
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("QualityHoldProcess.SearchQuality:count" + orders.Count);
        }
    }
}
