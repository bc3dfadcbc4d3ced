/*
 * Writes one weighing record per Log call to the jaldaren_shipping_weighing_log table. Init must
 * run first: it stores the order cache, operation type and operator and captures the login user.
 * Log then records the weight and runs a raw SQL insert built from that state. The order ID comes
 * from the cache, and the operator falls back to the login user's ID when none was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.ZS;
using SCM.WMS7.DTO.CustomsDeclaration.JALDAREN;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WMS7.Service.CommonService;
using Quantum.FrameWorkCore.WMSLogic;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LocationMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LotMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.OrderMethod;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 称重日志
    /// </summary>
    public class jaldarenWeightingLogService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        #region private
        private CrudRepositoryBase _repo;
        /// <summary>
        /// The constructor resolves a default cache; Init replaces it with the caller's, so the
        /// logged ORDER_ID is the order being weighed.
        /// </summary>
        private CacheShippingOrderRelatedData _relatedData;
        private string _operationType;
        private string _operationBy;
        private decimal _weight;
        #endregion
        /// <summary>
        /// Set only in Init; WeightLog dereferences it when no operator was given, so calling Log
        /// before Init fails there.
        /// </summary>
        private DTO_LOGIN_USER_INFO loginUser;
        /// <summary>
        /// The database of the service's unit of work, for the raw log insert.
        /// </summary>
        private Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Repository => unitOfWork.DataContext.Database;

        public jaldarenWeightingLogService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="type"></param>
        /// <param name="operationBy"></param>
        public void Init(CacheShippingOrderRelatedData relatedData, string type,string operationBy)
        {
            this._relatedData = relatedData;
            this._operationType = type;
            this._operationBy = operationBy;
            // The login user is captured when Init runs, not when Log runs.
            loginUser = UserContext.GetLoginUser();
        }

        /// <summary>
        /// 日志
        /// </summary>
        /// <param name="weight"></param>
        public void Log(decimal weight)
        {
            // The weight is kept in a field because WeightLog reads all its inputs from instance
            // state.
            _weight = weight;
            WeightLog();
        }

        /// <summary>
        /// 称重日志
        /// </summary>
        private void WeightLog()
        {
            // Builds one insert statement for ShippingWeightLog with GUID as the ignored key, then
            // swaps the default table name for jaldaren_shipping_weighing_log so the row lands in
            // that table.
            _ = Repository.ExecuteSqlRaw(
                CommonMethod.EntityConvertToIgnoreKeyInsertSqlStr<ShippingWeightLog>(false, new List<ShippingWeightLog>()
                {
                    new ShippingWeightLog() 
                    {
                         // A new GUID per call, so logging the same weight twice produces two
                         // rows.
                         GUID=Guid.NewGuid().ToString(),
                         ORDER_ID=_relatedData.OrderId,
                         OPERATION_TYPE=_operationType,
                         OPERATION_BY=string.IsNullOrWhiteSpace(_operationBy)?loginUser.UserID:_operationBy,
                         OPERATION_TIME=DateTime.Now,
                         OPERATION_WEIGHT=_weight
                    }
                }, false, null, "GUID").First().Replace("SHIPPINGWEIGHTLOG", "jaldaren_shipping_weighing_log")
            ); 
        }
    }
}
