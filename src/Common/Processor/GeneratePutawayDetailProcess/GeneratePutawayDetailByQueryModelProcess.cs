/*
 * Gathers New-status putaway details matching a dynamic QueryModel and reports whether their
 * single receipt has finished putaway. Init sets the query, GetProcessData runs it and records the
 * distinct receipt ids, and GetWebApiResult reads those ids, so it must be called after
 * GetProcessData.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class GeneratePutawayDetailByQueryModelProcess : IGeneratePutawayDetailProcess
    {
        private CrudRepositoryBase repo;
        private QueryModel query;
        private List<string> receiptIds;

        public GeneratePutawayDetailByQueryModelProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(QueryModel query)
        {
            this.query = query;
        }

        /// <summary>
        /// The New-status putaway details matching the query set by Init; their receipts are kept
        /// for GetWebApiResult.
        /// </summary>
        public List<putaway_detail> GetProcessData()
        {
            // A null query is replaced by an empty QueryModel, which leaves only the New-status
            // filter.
            var details = repo.GetQueryableByQuery<putaway_detail>(n => n.PT_STATUS_SC == PutawayStatus.New, false).Where(query ?? new QueryModel()).ToList();
            // Rewritten on every call, replacing ids from any earlier run.
            receiptIds = details.Select(n => n.RECEIPT_ID).Distinct().ToList();
            return details;
        }

        public WebApiResult GetWebApiResult()
        {
            // Only a single receipt gets a status. With none, several, or no GetProcessData call
            // yet, a default WebApiResult is returned.
            if (receiptIds != null && receiptIds.Count == 1)
            {
                var rId = receiptIds.First();
                // STATUS is "Y" when that receipt's putaway status is Complete, otherwise "N".
                bool res = repo.GetQueryableByQuery<receipt>(q => q.RECEIPT_ID == rId && q.PT_STATUS_SC == PutawayStatus.Complete, true).Count() > 0;
                return new WebApiResult()
                {
                    STATUS = res ? "Y" : "N"
                };
            }
            return new WebApiResult();
        }
    }
}
