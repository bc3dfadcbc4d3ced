using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public partial class LocGroupRelatedData : ILocGroupRelatedData
    {
        private List<string> locIds;
        protected string locGroupId;
        protected CrudRepositoryBase repo;

        public LocGroupRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Whitespace-only ids count as unregistered here, though Register stores them as given.
        /// </summary>
        protected bool IsRegister { get { return !string.IsNullOrWhiteSpace(locGroupId); } }

        public void Register(string locGroupId)
        {
            // An empty id always resets, even if already empty.
            if (string.IsNullOrEmpty(locGroupId) || locGroupId != this.locGroupId)
            {
                Reset();
                this.locGroupId = locGroupId;
            }
        }

        protected virtual void Reset()
        {
            locIds = null;
        }

        public virtual List<string> GetLocIds()
        {
            if (locIds == null && !string.IsNullOrEmpty(locGroupId))
            {
                // Indexing throws if GeLocIds returns no entry for the group.
                locIds = GeLocIds(new string[] { locGroupId })[locGroupId];
            }
            return locIds ?? new List<string>();
        }
    }
}
