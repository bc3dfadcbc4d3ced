/*
 * Base for a chain of inventory providers. Each link checks IsHandle to decide whether it serves
 * GetInvs itself or hands the request to the next link. The outcome of the last GetInvs call is
 * kept in isHandle, so Rule and SurplusQty follow whichever link handled it. Before any GetInvs
 * call, Rule and SurplusQty forward to next.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public abstract class InvProvideChain : IInvProvide
    {
        protected CacheShippingOrderRelatedData relatedData;

        protected IInvProvide next;

        private bool isHandle;

        protected InvProvideChain(CacheShippingOrderRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void SetNext(IShippingOrderDetailInvProvide next)
        {
            this.next = next;
        }

        public virtual allocate_rule_detail Rule
        {
            get
            {
                // Null when this link served the invs, because the rule belongs to the next link.
                // Also null when there is no next link.
                return isHandle ? null : next?.Rule;
            }
        }

        public abstract bool IsHandle();

        /// <summary>
        /// 获取库存方法
        /// </summary>
        /// <returns></returns>
        protected abstract IEnumerable<List<vinventory>> GetInnerInvs();

        public virtual IEnumerable<List<vinventory>> GetInvs()
        {
            // Recomputed on every call. A link that declines passes the whole request to next, and
            // the end of the chain gives an empty list rather than null.
            isHandle = IsHandle();
            if (isHandle)
            {
                Validition();
                return GetInnerInvs();
            }
            else if (next != null)
            {
                return next.GetInvs();
            }
            else
            {
                return new List<List<vinventory>>();
            }
        }

        protected virtual void Validition()
        {
        }

        public abstract List<AllocateInvData> GetAllocateInvDatas(List<vinventory> invs);

        public decimal SurplusQty
        {
            get
            {
                // Reads as zero and ignores writes when this link handled the request or there is
                // no next link to forward to.
                return (isHandle || next == null) ? decimal.Zero : next.SurplusQty;
            }
            set
            {
                if (isHandle || next == null)
                {
                    return;
                }
                next.SurplusQty = value;
            }
        }
    }
}
