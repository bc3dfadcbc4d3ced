/*
 * IDTOExtension tied to a model type; its Extend redeclares, and so hides, the base interface's
 * Extend.
 */
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public interface IDTOExtension<TModel>:IDTOExtension
    {
        void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs);
    }
}
