/*
 * Creates, edits and deletes a zone record. Init chooses which zone the service works on, and the
 * Zone property lazily loads that record by ZoneId. Create calls Init itself with the DTO's
 * ZONE_ID, while Edit and Delete act on whatever id Init last set, so Init must come before them.
 * Each path validates first and then passes the entity to the repository's insert, update or
 * delete.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.ServiceAuto;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.LocationManage
{
    public class ZoneProcessService : IZoneProcessService
    {
        private Quantum.Framework.IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Cached zone for ZoneId. Null means not yet loaded or not found, so a missing zone is
        /// queried again on each access.
        /// </summary>
        private SCM.WMS7.Model.Models.zone _zone;

        public ZoneProcessService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        public string ZoneId { get; private set; }

        public SCM.WMS7.Model.Models.zone Zone
        {
            get
            {
                if (_zone == null)
                {
                    _zone = repo.GetByID<SCM.WMS7.Model.Models.zone>(ZoneId);
                }
                return _zone;
            }
        }



        public void Create(ZoneEditDTO editDTO)
        {
            CheckRequired(editDTO);
            Init(editDTO.ZONE_ID);
            // Init runs before this check so that Zone looks up the new id; a record found here
            // means the id is already taken.
            CheckAleadyExist();
            CheckVirtualZoneIsHasVirtualLoc(editDTO);
            var newZone = WmsAutoMapper.Mapper.Map<ZoneEditDTO, SCM.WMS7.Model.Models.zone>(editDTO);
            newZone.ConvertNULL(true);

            newZone.AutoFillModelData(unity);

            repo.Insert(newZone);
        }

        public void Edit(ZoneEditDTO editDTO)
        {
            CheckRequired(editDTO);
            CheckZoneExist();
            CheckVirtualZoneIsHasVirtualLoc(editDTO);

            // Maps the DTO onto the loaded entity itself, so Update receives that same instance;
            // the zone is chosen by Init's id, not by the DTO's ZONE_ID.
            WmsAutoMapper.Mapper.Map(editDTO, Zone);
            Zone.AutoFillModelData(unity);

            repo.Update(Zone);
        }


        /// <summary>
        /// Deletes the zone set by Init; like Create and Edit it leaves the commit to the caller.
        /// </summary>
        public void Delete()
        {
            CheckZoneExist();
            repo.Delete(Zone);
        }

        public void Init(string zoneId)
        {
            // Clearing the cache only when the id changes keeps an already loaded zone across
            // repeated Init calls with the same id.
            if (ZoneId != zoneId)
            {
                _zone = null;
            }
            ZoneId = zoneId;
        }

        private void CheckAleadyExist()
        {
            if (null != Zone)
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("ZONE_ID"), ZoneId));

        }

        private void CheckRequired(ZoneEditDTO editDTO)
        {
            if (editDTO == null)
            {
                throw new BusinessException("保存储区数据不能为空");
            }
            if (string.IsNullOrWhiteSpace(editDTO.ZONE_ID))
            {
                throw new BusinessException(C.R("ZONE_ID") + ":不能为空!");
            }
        }

        private void CheckZoneExist()
        {
            if (null == Zone)
                throw new BusinessException(C.R("数据不存在或已删除"));
        }

        /// <summary>
        /// 虚拟储区必须维护虚拟货位
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckVirtualZoneIsHasVirtualLoc(ZoneEditDTO editDTO)
        {
            // An empty VIRTUAL_LOC skips the whole check.
            if (!string.IsNullOrEmpty(editDTO.VIRTUAL_LOC))
            {
                var virtualLoc = repo.GetByID<location>(editDTO.VIRTUAL_LOC);
                var virtualLocZoneId = virtualLoc?.ZONE_ID;
                // A virtual location that belongs to the zone being saved is accepted at once;
                // otherwise the zone owning that location must itself have a VIRTUAL_LOC.
                if (virtualLocZoneId == editDTO.ZONE_ID) return;
                var virtualLocZone = repo.GetByID<zone>(virtualLocZoneId);
                if (string.IsNullOrEmpty(virtualLocZone?.VIRTUAL_LOC))
                {
                    throw new BusinessException(C.R("储区" + virtualLocZoneId + "没有维护虚拟货位"));
                }
            }
        }
    }
}
