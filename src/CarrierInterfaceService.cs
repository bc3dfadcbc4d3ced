/*
 * Reads, saves and deletes carrier interface records. Reads go through BaseDataServiceEx, which
 * maps entities to edit or query DTOs. SaveCarrierInterface and DeleteCarrierInterfaceById work on
 * entities through the CRUD repository and commit the unit of work before returning true.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public class CarrierInterfaceService : BaseService, ICarrierInterfaceService
    {

        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;

        public CarrierInterfaceService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud,
        UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity
        )
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }

        public CarrierInterfaceEditDTO GetCarrierInterfaceEditDTOById(string id)
        {
            return _baseDataEx.GetEditModel<carrier_interface, CarrierInterfaceEditDTO>(id);
        }

        public List<CarrierInterfaceQueryDTO> SearchCarrierInterfaceQueryDTOList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<carrier_interface, CarrierInterfaceQueryDTO>(seachParameters);
        }


        public bool SaveCarrierInterface(CarrierInterfaceEditDTO editDto)
        {
            // The logged-in user's id stamps the created or updated audit fields below.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            carrier_interface tempModel = _crud.GetByID<carrier_interface>(editDto.CARRIER_INTERFACE_ID);
            // An existing row with a non-empty id is updated in place; anything else, including no
            // row for that id, is inserted as a new record.
            if (tempModel != null && !string.IsNullOrEmpty(tempModel.CARRIER_INTERFACE_ID))
            {
                // Mapping onto the loaded entity keeps the fields the DTO does not map.
                WmsAutoMapper.Mapper.Map<CarrierInterfaceEditDTO, carrier_interface>(editDto, tempModel);
                tempModel.UPDATED_BY = user.UserID;
                tempModel.UPDATED_DATE = DateTime.Now;
                _crud.Update(tempModel);
            }
            else
            {
                tempModel = new carrier_interface();
                WmsAutoMapper.Mapper.Map<CarrierInterfaceEditDTO, carrier_interface>(editDto, tempModel);
                tempModel.CREATED_BY = user.UserID;
                tempModel.CREATED_DATE = DateTime.Now;
                _crud.Insert<carrier_interface>(tempModel);
            }
            _unitofWork.Commit(true);
            return true;
        }

        public bool DeleteCarrierInterfaceById(List<string> pkList)
        {
            // Interfaces still referenced by any carrier block the whole delete: nothing is
            // removed if even one id is in use.
            List<carrier> carrierList = _crud.GetByQuery<carrier>(x => pkList.Contains(x.CARRIER_INTERFACE_ID));
            if (carrierList.Count > 0)
            {
                IEnumerable<string> carrierCodeList = carrierList.Select(x => { return x.CARRIER_INTERFACE_ID; });
                // The message lists the interface id of each referencing carrier, so an id used by
                // two carriers appears twice.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Join(",", carrierCodeList) + C.R("Setting_000646"));
            }

            // All listed interfaces are removed in one delete and committed together.
            _crud.Delete<carrier_interface>(x => pkList.Contains(x.CARRIER_INTERFACE_ID));
            _unitofWork.Commit(true);
            return true;
        }
    }
}
