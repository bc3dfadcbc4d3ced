/*
 * Defines the shared run sequence for one step of an assembly order. Process(id) binds the
 * order-scoped data source to the id and registers the step's status list with the step manager.
 * It then clears per-run caches and rejects an order that is missing, closed or canceled. After
 * that it runs the subclass's DoProcess and then its three update hooks. Subclasses supply the
 * step code and those hooks; the data source, both unit-of-work objects, the number generator and
 * the inventory transaction recorder are resolved once from the work context and shared with them.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    using System.Collections.Generic;
    using System.Linq;

    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.EFEx;

    using Quantum.Framework;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.WebUI;

    public abstract class AssemblyFlowAbstratorProcessor : IOrderFlowProcessor
    {
        /// <summary>
        /// Built for the assembly process; Init registers the current step and its status list on
        /// it at the start of each run.
        /// </summary>
        protected ProcessStepManager stepManager;
        protected IWmsWorkContext unity;
        /// <summary>
        /// Every order, status and BOM read in this class goes through this object, so those reads
        /// depend on Init having called Register with the order id.
        /// </summary>
        protected IAssemblyOrderRelatedData relatedData;
        protected UnitOfWork<scmwmsContext> oldUnitOfWork;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;
        protected NextNumGenService nextNumberGenService;
        protected InvTransRecord invTransRecord;
        /// <summary>
        /// Per-run cache behind ProcessBomDetails; null means the next read reloads all BOM
        /// details, and Reset puts it back to null.
        /// </summary>
        private List<assembly_bom_detail> processBomDetails;
        private BaseService fillService;

        protected AssemblyFlowAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.stepManager = new ProcessStepManager(ProcessStepManager.ASSEMBLY, unity);
            this.relatedData = unity.Resolve<IAssemblyOrderRelatedData>();
            this.oldUnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.nextNumberGenService = unity.Resolve<NextNumGenService>();
            this.invTransRecord = unity.Resolve<InvTransRecord>();
            this.fillService = new BaseService();
        }

        /// <summary>
        /// Step code used both to pick this step's status from relatedData and to register statuses
        /// with the step manager.
        /// </summary>
        public abstract int Step { get; }

        /// <summary>
        /// Runs only after both order checks pass; the update hooks run only if it returns without
        /// throwing.
        /// </summary>
        protected abstract void DoProcess();

        protected abstract void UpdateOrderProcess();

        protected abstract void UpdateOrderStatus();

        protected abstract void UpdateOrderInfo();

        /// <summary>
        /// Not cached here: every read asks relatedData again.
        /// </summary>
        protected List<assembly_bom_detail> AllBomDetails
        {
            get
            {
                return this.relatedData.GetBomDetails();
            }
        }

        /// <summary>
        /// Defaults to all BOM details of the order, loaded on first read; a subclass can narrow it
        /// through the setter or by overriding.
        /// </summary>
        protected virtual List<assembly_bom_detail> ProcessBomDetails
        {
            get
            {
                if (this.processBomDetails == null)
                {
                    this.processBomDetails = this.AllBomDetails;
                }

                return this.processBomDetails;
            }

            set
            {
                this.processBomDetails = value;
            }
        }

        /// <summary>
        /// Status record for this processor's Step, read from relatedData on each access.
        /// </summary>
        public assembly_status OrderProcess
        {
            get
            {
                return this.relatedData.GetStatus(this.Step);
            }
        }

        public bool IsAutoExceuteNext
        {
            get
            {
                return false;
            }
        }

        public assembly_order Order
        {
            get
            {
                return this.relatedData.GetOrder();
            }
        }

        /// <summary>
        /// Recreated on demand if the field is null, so callers get an instance even after the
        /// field was cleared.
        /// </summary>
        protected BaseService FillService
        {
            get
            {
                if (this.fillService == null)
                {
                    this.fillService = new BaseService();
                }

                return this.fillService;
            }
        }

        private void Init(string id)
        {
            // Must come first: GetStatus below and every later read of Order depend on the
            // registered id.
            this.relatedData.Register(id);
            // Each status row becomes a ProcessStatusList entry; a missing SEQ_NO is registered as
            // 0.
            this.stepManager.Register(
                this.Step,
                this.relatedData.GetStatus().Select(n => new ProcessStatusList() { Descr = n.STATUS_NAME, Status = n.STATUS, SeqNo = n.SEQ_NO.GetValueOrDefault() })
                .ToList());

            // Runs after registering, so caches from an earlier order do not carry into this run.
            this.Reset();
        }

        protected virtual void Reset()
        {
            this.processBomDetails = null;
        }

        public void Process(string id)
        {
            this.Init(id);
            // CheckExist has to precede the status check, which dereferences Order.
            this.CheckExist();
            this.CheckOrderStatusCompleted();
            this.DoProcess();
            this.UpdateOrder();
        }

        private void CheckExist()
        {
            if (this.Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        private void CheckOrderStatusCompleted()
        {
            if (this.Order.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.Closed) ||
                this.Order.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.Canceled))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已[取消]或[关闭]"), C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID));
            }
        }

        private void UpdateOrder()
        {
            // Hook order: order info first, then step progress, then overall order status.
            this.UpdateOrderInfo();
            this.UpdateOrderProcess();
            this.UpdateOrderStatus();
        }
    }
}
