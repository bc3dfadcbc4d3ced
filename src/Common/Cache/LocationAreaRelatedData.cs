/*
 * Holds one area by id and fetches it at most once per registration. Register sets IsNewRegister
 * so subclasses can tell a fresh id from a repeat; an empty or null id always counts as new.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public class LocationAreaRelatedData : ILocationAreaRelatedData
    {
        private string areaId;
        private area area;
        private bool isGetArea;
        private bool isNewRegister;

        protected CrudRepositoryBase repo;

        protected bool IsNewRegister { get { return isNewRegister; } }
        public string AreaId { get { return areaId; } }

        public LocationAreaRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public virtual void Register(string areaId)
        {
            isNewRegister = false;

            if (!string.IsNullOrEmpty(this.areaId) && this.areaId == areaId)
            {
                return;
            }

            isNewRegister = true;
            this.areaId = areaId;

            Reset();
        }

        private void Reset()
        {
            area = null;
            isGetArea = false;
        }

        public virtual area Get()
        {
            // The flag, not a null check, marks the lookup as done, so a missing area is not
            // queried twice.
            if (!isGetArea)
            {
                isGetArea = true;
                area = repo.GetByID<area>(areaId);
            }
            return area;
        }

        protected void SetData(area area)
        {
            // A null argument is ignored, which leaves Get to run its own lookup.
            if (area != null)
            {
                isGetArea = true;
                this.area = area;
            }
        }
    }
}
