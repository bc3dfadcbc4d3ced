/*
 * Edits one long-barcode rule detail and brings its filters in line inside a single EF Core
 * database transaction, so the detail change and the filter change are committed or rolled back
 * together.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using static SCM.WMS7.DTO.Other.SerialGenerator;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LongBarcodeRuleAppService
    {
        public SCM.WMS7.Service.IService.ILongBarcodeRuleService service;
        public UnitOfWork<scmwmsContext> unitOfWork;
        public LongBarcodeRuleAppService(SCM.WMS7.Service.IService.ILongBarcodeRuleService service, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.service = service;
            this.unitOfWork = unitOfWork;
        }

        public void EditDetailAndRefreshFilters(LongBarcodeRuleDetailEditDTO ruleDetail, List<DTO.Other.ConstraintSetValue> filters)
        {
            // The using block disposes the transaction on every exit path, including the rethrow
            // below.
            using (IDbContextTransaction tx = this.unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    service.EditDetail(ruleDetail);
                    // A null or empty filter list removes all filters for the detail; any other
                    // list is handed to RefreshFilter together with the detail's GUID.
                    if (filters == null || filters.Count == 0)
                    {
                        service.DeleteFilter(ruleDetail.GUID);
                    }
                    else
                    {
                        service.RefreshFilter(ruleDetail.GUID, filters);
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged at debug level, so the exception rethrown
                    // to the caller is the one from the edit or filter step.
                    try
                    {
                        tx.Rollback();
                    }
                    catch (Exception ex0)
                    {
                        LogEx.LogDebug(ex0.Message);
                    }
                    throw ex;
                }
            }
        }
    }
}
