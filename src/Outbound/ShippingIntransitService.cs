/*
 * Stores the work context and, through InitUnity, resolves the repository and unit of work from
 * it, and caches the context's current warehouse in _whModel.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库在途服务实现
    /// </summary>
    public partial class ShippingIntransitService
    {
        public ShippingIntransitService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }
        private IWmsWorkContext _unity;
        public CrudRepositoryBase _repo;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            // The warehouse is read once at construction, so this instance keeps using it even if
            // the context's warehouse later changes.
            _whModel = _unity.GetWh();
        }
    }
}
