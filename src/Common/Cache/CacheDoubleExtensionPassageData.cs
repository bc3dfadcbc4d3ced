/*
 * Caches one lane (passage) record for the registered id and reports whether that lane accepts
 * putaways. GetPassage checks the current record first, then the list of lanes fetched earlier,
 * then the repository by id, adding each repository hit to that list. Register clears only the
 * current record, so the list outlives re-registration.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 缓存双伸料道数据
    /// </summary>
    public class CacheDoubleExtensionPassageData
    {
        private CrudRepositoryBase repo;

        private passage passage;
        /// <summary>
        /// Every lane fetched from the repository while this instance lives; Reset leaves it
        /// intact, so registering an earlier id again finds it here without a query.
        /// </summary>
        private List<passage> passages;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public decimal PassageId { get; private set; }

        public CacheDoubleExtensionPassageData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.passages = new List<passage>();
        }

        /// <summary>
        /// The registered lane can take putaways: it exists and its STATUS is OK (a blocked lane has
        /// another status, as MivirioSuggestLocProcess treats it).
        /// </summary>
        public bool IsAvailablePassage()
        {
            return GetPassage()?.STATUS == LocStatus.OK;
        }

        private bool IsRegistered
        {
            get
            {
                // Zero and negative ids count as unregistered, so GetPassage returns null for them
                // without a query.
                return PassageId > 0;
            }
        }

        public void Register(decimal passageId)
        {
            // Registering 0 always clears the current record; registering the same nonzero id
            // again keeps it.
            if (passageId == 0 || passageId != PassageId)
            {
                this.PassageId = passageId;
                this.Reset();
            }
        }

        private void Reset()
        {
            this.passage = null;
        }

        public passage GetPassage()
        {
            if (passage != null)
                return passage;

            if (IsRegistered)
            {
                passage = passages.Find(x => x.PASSAGE_ID == PassageId);

                if (passage != null)
                    return passage;

                passage = repo.GetByID<passage>(PassageId);

                if (passage != null)
                    passages.Add(passage);
            }

            return passage;
        }

        private List<putaway_task_detail> tasks;

        public void SetProcessingTask(List<putaway_task_detail> tasks)
        {
            this.tasks = tasks;
        }
    }
}
