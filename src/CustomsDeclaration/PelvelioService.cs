/*
 * Runs an inventory-history job and pages SKUs for autocomplete. It also checks whether billing
 * rows already exist for a receipt or a shipping order. All collaborators are resolved from the
 * work context once, at construction, and kept in fields. The existence checks build raw count
 * queries, and the id string is passed through EscapeSqlValue before it is placed inside the
 * quoted literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.IUnity;
using SCM.WMS7.Service.Common.Unity;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OutBound;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.ServiceModel;
using SCM.WMS7.Service.Common.Exceptions.HttpResponseExceptions;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class PelvelioService : IPelvelioService, IAppService
    {

        #region 构造函数
        private Quantum.Framework.IWmsWorkContext _unity;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private WHConfigQueryDTO _whModel;
        private InvService _invService;

        public UnitOfWork<scmwmsContext> UnitOfWork => _unitofWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// Every dependency comes from the context's Resolve, so this instance uses whatever
        /// repository, unit of work, warehouse config and InvService the container supplies.
        /// </summary>
        public PelvelioService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _invService = unity.Resolve<InvService>();
        }
        #endregion






        public void ExecInvHistory(DateTime date)
        {
            // A default DateTime (MinValue) means no date was given and is replaced with the
            // current local time.
            if (date == DateTime.MinValue)
                date = DateTime.Now;
            // The options are applied to the shared InvService before the history run is started,
            // so they are in place for the AutoExecInsetInvHis call.
            _invService.SetOptions(new InvOptions() { IsFullInvUdf5 = true });
            _invService.AutoExecInsetInvHis(date, "N");


        }

        public List<SkuAdvancedRetrievalQueryDTO> AutoComplateSearchSku(SearchParameters search)
        {
            return _repo.GetByPage<sku>(search, "", false).ToList().Map<List<sku>, List<SkuAdvancedRetrievalQueryDTO>>(new List<SkuAdvancedRetrievalQueryDTO>());
        }


        #region 同步芜湖成功的数据
        public bool IsExistReceiptBilling(string receiptId)
        {
            // A count above zero means at least one billing row exists. A null id is interpolated
            // as an empty string, so the query then compares against ''.
            return _repo.SqlCount($" select  count(*) from tt_pelvelio_receipt_billing where receipt_id = '{EscapeSqlValue(receiptId)}' ") > 0;
        }

        public bool IsExistShippingBilling(string orderId)
        {
            return _repo.SqlCount($" select  count(*) from tt_pelvelio_shipping_billing where shipping_order_id = '{EscapeSqlValue(orderId)}' ") > 0;
        }

        /// <summary>
        /// Backslashes and single quotes are each doubled so the value stays inside a single-quoted
        /// SQL literal. For example, O'Neil becomes O''Neil and a\b becomes a\\b. A null input
        /// returns null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion
    }
}
