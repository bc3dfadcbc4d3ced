/*
 * Answers, for one location and moving type, the flag that GetInvMoving reports, and computes it
 * at most once per registration. Register drops the cached flag when the location or type changes
 * or the id is empty.
 */
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Cache
{
    public partial class LocInvMovingRelatedData : ILocInvMovingRelatedData
    {

        protected string locId;
        protected LocMovingType type;

        protected CrudRepositoryBase repo;

        public LocInvMovingRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected bool IsRegister { get { return !string.IsNullOrWhiteSpace(locId); } }

        public void Register(string locId, LocMovingType type)
        {
            if (string.IsNullOrEmpty(locId) || locId != this.locId || this.type != type)
            {
                Reset();
                this.locId = locId;
                this.type = type;
            }
        }

        private bool? isInvMoving;

        protected virtual void Reset()
        {
            isInvMoving = null;
        }

        public virtual bool IsInvMoving()
        {
            if (!isInvMoving.HasValue && !string.IsNullOrEmpty(locId))
            {
                // Looks up a single location and picks the entry at the type's Ordinal() position.
                isInvMoving = GetInvMoving(new string[] { locId })[locId][type.Ordinal()];
            }
            // Gives false when no location is registered.
            return isInvMoving.GetValueOrDefault();
        }
    }
}
