/*
 * Shared base for the order makers built from a manufacture plan. Init stores the work context,
 * resolves the repository and unit of work from it, and takes the plan. Only after that can a
 * subclass's CreateOrder run, since Requirement and ProductionLine read through the repository.
 * Both are fetched on first use by the plan's MANUFACTURE_REQUIRED_ID and PRODUCTION_LINE_ID and
 * are cached until the next Init. CheckProcessing is an empty hook for follow-up work.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Material;

namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    public abstract class ManufacturePlanOrderAbstract : IManufacturePlanOrder
    {
        protected IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private UnitOfWork<scmwmsContext> _unitOfWork;

        private manufacture_required _requirement;

        private manufacture_plan _plan;

        private production_line _productionLine;

        /// <summary>
        /// 生产计划
        /// </summary>
        protected manufacture_plan Plan => _plan;

        /// <summary>
        /// 生产需求
        /// </summary>
        protected manufacture_required Requirement
        {
            get
            {
                // A null lookup result is not cached, so each later access queries the repository
                // again.
                if (_requirement == null)
                {
                    _requirement = _repo.GetByID<manufacture_required>(Plan.MANUFACTURE_REQUIRED_ID);
                }
                return _requirement;
            }
        }

        /// <summary>
        /// 生产线
        /// </summary>
        protected production_line ProductionLine
        {
            get
            {
                if (_productionLine == null)
                {
                    _productionLine = _repo.GetByID<production_line>(Plan.PRODUCTION_LINE_ID);
                }
                return _productionLine;
            }
        }

        protected CrudRepositoryBase Repo => _repo;

        /// <summary>
        /// Sets the work context and the plan the order is built from (the requirement and line
        /// load again from it).
        /// </summary>
        public void Init(IWmsWorkContext unity, manufacture_plan plan)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _plan = plan;
            _requirement = null;
            _productionLine = null;
        }


        /// <summary>
        /// Each subclass builds its own order DTO and returns the string its service gives back.
        /// </summary>
        public abstract string CreateOrder();


        /// <summary>
        /// 生成订单生产的后续处理
        /// </summary>
        public virtual void CheckProcessing()
        {
        }
    }
}
