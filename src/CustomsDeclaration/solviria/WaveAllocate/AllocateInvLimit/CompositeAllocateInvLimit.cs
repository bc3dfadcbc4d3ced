/*
 * Runs a set of inventory limits one after another. Each limit narrows the candidate order list
 * that the previous one returned, so stock is offered only to orders that every limit accepts.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit
{
    public class CompositeAllocateInvLimit : IAllocateInvLimit
    {
        /// <summary>
        /// A limit added twice is kept once. HashSet enumeration order is not guaranteed, so the
        /// limits may not run in the order they were added.
        /// </summary>
        private HashSet<IAllocateInvLimit> childs;
        public CompositeAllocateInvLimit()
        {
            childs = new HashSet<IAllocateInvLimit>();
        }
        protected void Add(IAllocateInvLimit child)
        {
            childs.Add(child);
        }


        public List<WaveOrderDistributeInfo> GetLimitDatas(string skuId, vinventory inv, List<WaveOrderDistributeInfo> data)
        {
            foreach (var item in childs)
            {
                // Each child receives the previous child's output, not the original list.
                data = item.GetLimitDatas(skuId, inv, data);
            }

            return data;
        }
    }
}
