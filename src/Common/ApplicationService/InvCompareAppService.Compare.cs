/*
 * Runs each change to the ERP stock-compare data under a warehouse lock and ends it with a commit.
 * Every public method takes a lock handle by name, binds it to the current warehouse id, locks it,
 * resolves its worker from Unity, does the work and calls Commit inside the using block, before
 * the handle is disposed. CreateCompareSet and Compare use fixed lock names, while the other
 * methods use their own method names.
 */
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Quantum.Applications.QuantumLock;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Infrastructure.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv.InvCompare;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Maintains the ERP stock-compare settings, pulls ERP stock and runs the comparison, each
    /// under its own warehouse lock.
    /// </summary>
    public class InvCompareAppService : AppServiceBase
    {
        /// <summary>
        /// Hands the work context and both units of work to AppServiceBase, which supplies the
        /// Unity and Commit used below.
        /// </summary>
        public InvCompareAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void CreateCompareSet(ERPInvCompareSetEditDTO editDTO)
        {
            using (var lockHandle = GetQuantumLockManager("CreateERPApiSet"))
            {
                // The warehouse id is set before Lock is taken; every method here keeps that
                // order.
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                var invCompareService = Unity.Resolve<InvCompareService>();
                // Delete then create, so the set is replaced as a whole rather than merged.
                invCompareService.DeleteCompareSet();
                invCompareService.CreateCompareSet(editDTO);
                Commit();
            }
        }

        public void CreateCompareFieldSet(ERPInvCompareFieldSetEditDTO editDTO)
        {
            using (var lockHandle = GetQuantumLockManager(nameof(CreateCompareFieldSet)))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                var invCompareService = Unity.Resolve<InvCompareService>();
                // Only the settings for this ERP field are replaced. Other fields keep theirs.
                invCompareService.DeleteCompareFieldSet(editDTO.ERP_COMPARE_FIELD);
                invCompareService.CreateCompareFieldSet(editDTO);
                Commit();
            }
        }

        public void DeleteCompareFieldSet(string erpInvField)
        {
            using (var lockHandle = GetQuantumLockManager(nameof(DeleteCompareFieldSet)))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                var invCompareService = Unity.Resolve<InvCompareService>();
                // Removes the settings of one ERP field and creates nothing in their place.
                invCompareService.DeleteCompareFieldSet(erpInvField);
                Commit();
            }
        }

        public void PullERPInv(ERPInvCompareEditDTO editDTO)
        {
            using (var lockHandle = GetQuantumLockManager(nameof(PullERPInv)))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                var invCompareService = Unity.Resolve<InvCompareService>();
                // Init gets the same DTO that CreateInvCompare uses, then Execute does the pull;
                // one Commit follows the delete, the create and the pull.
                var processer = Unity.Resolve<PullERPInvProcessor>();
                // Earlier compare data is cleared first, so the compare rows hold only this pull.
                invCompareService.DeleteInvCompare();
                invCompareService.CreateInvCompare(editDTO);
                processer.Init(editDTO);
                processer.Execute();
                Commit();
            }
        }

        public void Compare()
        {
            using (var lockHandle = GetQuantumLockManager("InvCompare"))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                // Takes no input: Execute runs without an Init call, unlike PullERPInv.
                var processer = Unity.Resolve<CompareProcessor>();
                processer.Execute();
                Commit();
            }
        }
    }
}
