/*
 * Parameterizes IDTOExtension by TModel and redeclares Extend over a repository and a DTO list.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Base;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public interface IDTOExtension<TModel> : IDTOExtension
    {
        void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs);
    }
}
