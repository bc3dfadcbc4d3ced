/*
 * Extends the single-constraint holder with two dictionaries, keyed by constraint id, that keep
 * constraints and their detail lists across registrations. Fill serves requested ids from those
 * dictionaries first, queries the repository for the rest, and adds the results to both the
 * caller's lists and the dictionaries. Register then hands the stored entries for an id to the
 * base class through SetData, so GetConstraints and GetDetails can return them without a query
 * when they are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheConstraintsRelatedData : ConstraintsRelatedData
    {
        /// <summary>
        /// Constraint rows by CONSTRAINT_ID. An id keeps its first stored row, because
        /// FillConstraints never overwrites.
        /// </summary>
        Dictionary<string, constraints> constraints;

        /// <summary>
        /// Detail lists by CONSTRAINT_ID. An id keeps the list it first received.
        /// </summary>
        Dictionary<string, List<constraints_detail>> constraintDetails;


        /// <summary>
        ///构造函数
        /// </summary>
        /// <param name="repo"></param>
        public CacheConstraintsRelatedData(CrudRepositoryBase repo) : base(repo)
        {
            constraints = new Dictionary<string, SCM.WMS7.Model.Models.constraints>();
            constraintDetails = new Dictionary<string, List<SCM.WMS7.Model.Models.constraints_detail>>();
        }


        /// <summary>
        /// 通过ID 集合填入约束和约束明细
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="constraintList"></param>
        /// <param name="constraintDetailList"></param>
        public void Fill(List<string> ids, List<constraints> constraintList = null, List<constraints_detail> constraintDetailList = null)
        {
            // FillExists gets no detail list here, so only stored constraints are copied into
            // constraintList; details come from the query below.
            FillExists(ids, constraintList);
            // The constraint query skips ids already in the store, because FillExists has added
            // those. The detail query still uses the full id list.
            if (ids == null || ids.Count == 0)
            {
                return;
            }


            if (constraintList != null)
            {
                // Example: ids [A, B] with A already stored queries only B.
                var newIds = ids.Except(constraints.Keys).ToList();
                var w = repo.GetByQuery<constraints>(n => newIds.Contains(n.CONSTRAINT_ID), true, false);
                constraintList.AddRange(w);
                FillConstraints(w);
            }

            if (constraintDetailList != null)
            {
                // FillConstraintsDetails stores only ids not yet present, so a stored id's list is
                // not replaced. constraintDetailList still receives the fresh rows.
                var w = repo.GetByQuery<constraints_detail>(n => ids.Contains(n.CONSTRAINT_ID), true, false);
                constraintDetailList.AddRange(w);
                FillConstraintsDetails(w);
            }

        }


        /// <summary>
        /// 从缓存中获取已有约束及明细
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="constraintsList"></param>
        /// <param name="constraintDetailList"></param>
        private void FillExists(List<string> ids, List<constraints> constraintsList = null, List<constraints_detail> constraintDetailList = null)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            foreach (var id in ids)
            {
                // The Any checks only skip lookups on an empty dictionary; ContainsKey alone
                // decides the result.
                if (constraintsList != null && constraints.Any() && constraints.ContainsKey(id))
                {
                    constraintsList.Add(constraints[id]);
                }

                if (constraintDetailList != null && constraintDetails.Any() && constraintDetails.ContainsKey(id))
                {
                    constraintDetailList.AddRange(constraintDetails[id]);
                }

            }
            ids = ids.Except(constraints.Keys.ToList()).ToList();
        }


        /// <summary>
        /// 缓存约束明细
        /// </summary>
        /// <param name="datas"></param>
        private void FillConstraintsDetails(List<constraints_detail> datas)
        {
            if (datas == null || !datas.Any())
            {
                return;
            }
            // Groups rows by CONSTRAINT_ID so each id is stored as one list. For example, rows for
            // A, A and B give A with two rows and B with one.
            var map = datas
                .GroupBy(p => p.CONSTRAINT_ID)
                .ToDictionary(k => k.Key, v => v.ToList());
            foreach (var orderId in map)
            {
                if (!constraintDetails.ContainsKey(orderId.Key))
                {
                    constraintDetails.Add(orderId.Key, orderId.Value);
                }
            }
        }

        /// <summary>
        /// 缓存约束
        /// </summary>
        /// <param name="datas"></param>
        private void FillConstraints(List<constraints> datas)
        {
            if (datas == null || !datas.Any())
            {
                return;
            }
            foreach (var w in datas)
            {
                if (!constraints.ContainsKey(w.CONSTRAINT_ID))
                {
                    constraints.Add(w.CONSTRAINT_ID, w);
                }
            }
        }


        public override void Register(string constraintId)
        {
            base.Register(constraintId);
            // When the id changed, base.Register has already cleared the held constraint and
            // details. An empty id stops here.
            if (string.IsNullOrEmpty(constraintId))
            {
                return;
            }
            SCM.WMS7.Model.Models.constraints order = null;
            if (constraints != null && constraints.ContainsKey(constraintId))
            {
                order = constraints[constraintId];
            }
            List<constraints_detail> details = null;
            if (constraintDetails != null && constraintDetails.ContainsKey(constraintId))
            {
                details = constraintDetails[constraintId];
            }
            // SetData replaces the base's held values even with nulls. An id absent from the
            // dictionaries therefore makes the base getters query the repository.
            SetData(order, details);
        }

    }
}
