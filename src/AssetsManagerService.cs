using Quantum.Framework;
using Quantum.Framework.CommandStack;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Asset service that implements IAssetsManagerService on top of BaseService.
    /// </summary>
    public class AssetsManagerService : BaseService, IAssetsManagerService
    {
        private IWmsWorkContext _unity = null;
        CrudRepositoryBase _crud;
        /// <summary>
        /// The unit of work is bound to the scmwmsContext Entity Framework Core context type.
        /// </summary>
        UnitOfWork<Model.Models.scmwmsContext> _unitofWork = null;

        public AssetsManagerService(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
        }

        /// <summary>
        /// 根据格口ID检查格口是否已被占用
        /// </summary>
        /// <param name="gridPortList"></param>
        /// <returns></returns>
        public List<SyncResult> BatchProcessDataGridPort(List<GridPortEditDTO> gridPortList)
        {
            // Each row is saved on its own by the grid port service, which rejects a new port whose
            // id and type are taken; a failed row comes back with IS_OK "N" and its port id as DATA.
            var gridPortService = _unity.Resolve<IGridPortService>();
            return gridPortList.Select(gridPort =>
            {
                var result = gridPortService.SaveGridPort(gridPort);
                result.DATA = gridPort.GRID_PORT_ID;
                return result;
            }).ToList();
        }
    }
}
