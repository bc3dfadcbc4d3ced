/*
 * Holds one constraint and its detail rows for the id passed to Register. Each is loaded from the
 * repository the first time it is asked for, and the held copy is returned after that. Registering
 * a different id clears both, and SetData lets a subclass or caller place values directly.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public  class ConstraintsRelatedData
    {

        string constraintId;
        protected CrudRepositoryBase repo;
        List<constraints_detail> details;
        constraints constraint;

        public ConstraintsRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(constraintId);
            }
        }

        public string ConstraintId
        {
            get
            {
                return constraintId;
            }
        }

        public virtual void Register(string id)
        {
            // Re-registering the same non-empty id keeps the loaded values.
            if (string.IsNullOrEmpty(constraintId) || constraintId != id)
            {
                constraintId = id;
                constraint = null;
                details = null;
            }
        }

        public virtual constraints GetConstraints()
        {
            if (constraint != null)
            {
                return constraint;
            }
            if (IsRegistered)
            {
                constraint = repo.GetByID<constraints>(constraintId);
            }

            return constraint;
        }

        public List<constraints_detail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }

            if (IsRegistered)
            {
                var q = repo.GetQueryableByQuery<constraints_detail>(n => n.CONSTRAINT_ID == constraintId, false);
                details = q.ToList();
            }

            return details;
        }

        /// <summary>
        /// Does nothing while unregistered. Otherwise it replaces both values, so passing null
        /// makes the matching getter query again.
        /// </summary>
        public void SetData(constraints order = null, List<constraints_detail> details = null)
        {
            if (!IsRegistered)
            {
                return;
            }
            constraint = order;
            this.details = details;

        }
    }
}
