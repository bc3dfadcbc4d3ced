/*
 * Edits a long-barcode rule detail and replaces its filter set as one database transaction opened
 * on the unit of work's DbContext. The detail is edited first, and then the filters are either
 * deleted or refreshed by the detail's GUID. Both steps commit together or roll back together.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LongBarcodeRuleAppService
    {
        public ILongBarcodeRuleService service;
        public UnitOfWork<scmwmsContext> unitOfWork;
        public LongBarcodeRuleAppService(ILongBarcodeRuleService service, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.service = service;
            this.unitOfWork = unitOfWork;
        }


        /// <summary>
        /// 编辑长条码规则明细，并刷新筛选条件
        /// </summary>
        public void EditDetailAndRefreshFilters(LongBarcodeRuleDetailEditDTO ruleDetail, List<ConstraintSetValue> filters)
        {
            using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    this.service.EditDetail(ruleDetail);
                    // A null or empty list sends the detail's GUID to DeleteFilter instead of
                    // calling RefreshFilter with nothing to apply.
                    if (filters == null || filters.Count == 0)
                    {
                        this.service.DeleteFilter(ruleDetail.GUID);
                    }
                    else
                    {
                        this.service.RefreshFilter(ruleDetail.GUID, filters);
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failure during rollback is only logged at debug level, so the caller
                    // receives the original exception, not the rollback error.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw ex;
                }
            }
        }
    }
}
