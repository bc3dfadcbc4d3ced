/*
 * Holds one custom data source row for the id passed to Register, reading it by primary key on
 * first request. The row is kept until Register gets a different, null or empty id, or Reset runs.
 * Fill works apart from the registered id: it loads the rows for a list of ids into the caller's
 * list.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWork.Common.Helpers;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CustomDataSourceRelatedData : ICustomDataSourceRelatedData
    {
        private CrudRepositoryBase _repo;
        protected custom_data_source _order;

        public string OrderId { get; private set; }

        private bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(OrderId);
            }
        }
        public virtual bool IsNoTracking { get; set; }

        public CustomDataSourceRelatedData(CrudRepositoryBase repo)
        {
            this._repo = repo;
        }

        public virtual void Fill(List<string> orderIds, List<custom_data_source> orders = null)
        {

            if (StringHelper.IsEmpty(orderIds))
            {
                return;
            }
            // A null orders list skips the query entirely.
            if (orders != null)
            {
                var q = _repo.GetQueryableByQuery<custom_data_source>(n => orderIds.Contains(n.CUSTOM_DATA_SOURCE_ID), false);
                if (IsNoTracking)
                {
                    q = q.AsNoTracking();
                }
                var p = q.ToList();
                // Rows whose id is already in orders are skipped, so the caller's list gets no
                // duplicate CUSTOM_DATA_SOURCE_ID. Example: orders holding X and a query returning
                // X and Y adds only Y.
                orders.AddRange(p.Where(w => !orders.Any(a => a.CUSTOM_DATA_SOURCE_ID == w.CUSTOM_DATA_SOURCE_ID)));

            }
        }

        public virtual void Register(string orderId)
        {
            // An unchanged non-empty id returns early and keeps the loaded row.
            if (!string.IsNullOrEmpty(orderId) && OrderId == orderId)
            {
                return;
            }
            Reset();
            OrderId = orderId;
        }

        public custom_data_source GetOrder()
        {
            if (_order != null)
            {
                return _order;
            }

            if (IsRegistered)
            {
                _order = _repo.GetByID<custom_data_source>(OrderId);
            }

            return _order;
        }

        public void Reset()
        {
            _order = null;
        }
    }
}
