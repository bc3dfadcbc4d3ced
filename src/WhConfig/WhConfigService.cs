/*
 * Saves the current warehouse's configuration row. The warehouse model resolved in the constructor
 * supplies the key and the database connection settings, and Save copies those onto the incoming
 * DTO. It then inserts a new wh_config or updates the loaded one, and commits through the unit of
 * work.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using QPT.Applications.Module.WMS.Common;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.WhConfig
{
    public class WhConfigService : IWhConfigService
    {
        private IWmsWorkContext _unity;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;

        wh_config _whconfig;
        WHConfigQueryDTO _whModel;

        /// <summary>Takes the services the fields name, and the current warehouse's model, from the container (the class had no constructor).</summary>
        public WhConfigService(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
            => (_unity, _crud, _unitofWork, _whModel) = (unity, crud, unitofWork, unity.Resolve<WHConfigQueryDTO>());
        
        public void Save(WhConfigEditDTO editDto)
        {
            // The connection fields are always taken from the current warehouse model, overwriting
            // whatever the caller sent in the DTO.
            string whGid = _whModel.WH_GID;
            editDto.WH_ID = _whModel.WH_ID;
            editDto.WH_SERVER = _whModel.WH_SERVER;
            editDto.WH_DATABASE_TYPE = _whModel.WH_DATABASE_TYPE;
            editDto.WH_DATABASE = _whModel.WH_DATABASE;
            editDto.WH_DB_LOGIN_ID = _whModel.WH_DB_LOGIN_ID;
            editDto.WH_DB_LOGIN_PWD = _whModel.WH_DB_LOGIN_PWD;
            editDto.WH_DB_PORT = _whModel.WH_DB_PORT;
            // The existing row is looked up by WH_GID.
            _whconfig = _crud.GetByID<wh_config>(whGid);
            if (_whconfig == null)
            {
                _whconfig = WmsAutoMapper.Mapper.Map<WhConfigEditDTO, wh_config>(editDto, new wh_config());
                // Auto-fill runs on the mapped entity so the inserted row receives the filled values.
                new BaseService().AutoFillModelData(_whconfig);
                _crud.Insert(_whconfig);
            }
            else
            {
                // Mapped onto the loaded entity in place, with no Insert or Update call; the
                // Commit below follows in both branches.
                WmsAutoMapper.Mapper.Map<WhConfigEditDTO, wh_config>(editDto, _whconfig);
                new BaseService().AutoFillModelData(_whconfig);
            }
            _unitofWork.Commit(true);
        }
    }
}
