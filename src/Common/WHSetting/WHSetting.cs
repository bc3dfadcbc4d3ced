using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.WHCopy;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WHSetting
{
    public abstract class WHSetting
    {
        private IList<SCM.WMS7.Service.Common.WHCopy.WHCopy> copys;
        protected abstract IList<SCM.WMS7.Service.Common.WHCopy.WHCopy> GenerateWHCopys();
        Quantum.Framework.IWmsWorkContext fromUnity;
        Quantum.Framework.IWmsWorkContext toUnity;

        public WHSetting(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh)
        {
            Init(fromwh, towh);
        }

        /// <summary>
        /// GenerateWHCopys is virtual and runs in the base constructor, so subclasses must not
        /// depend on their own fields being set there.
        /// </summary>
        private void Init(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh)
        {
            this.copys = this.GenerateWHCopys();
            this.fromUnity = UnityTool.GetUnityContainer(ref fromwh);
            this.toUnity = UnityTool.GetUnityContainer(ref towh);
        }

        /// <summary>
        /// Runs every copy of this setting (source warehouse to target warehouse) and saves the
        /// target warehouse's changes; false when a copy fails (the failure is logged and nothing
        /// is saved).
        /// </summary>
        public bool Copy()
        {
            try
            {
                foreach (var copy in copys)
                {
                    copy.Copy();
                }
                toUnity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>().Commit();
                return true;
            }
            catch (Exception ex)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                return false;
            }
        }

        /// <summary>The repository of T in the source warehouse (the copies read from it).</summary>
        public Quantum.FrameWorkCore.EFEx.CrudRepository<T> GetFromCrud<T>() where T : class, new()
        {
            return fromUnity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<T>>();
        }

        /// <summary>The repository of T in the target warehouse (the copies write to it).</summary>
        public Quantum.FrameWorkCore.EFEx.CrudRepository<T> GetToCrud<T>() where T : class, new()
        {
            return toUnity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<T>>();
        }


    }
}
