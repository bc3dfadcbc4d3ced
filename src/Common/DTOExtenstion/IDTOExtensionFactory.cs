/*
 * Two factories turn one extensions string into a list of extensions for a DTO type; one returns
 * plain extensions, the other extensions typed by TModel.
 */
using SCM.WMS7.DTO.Base;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public interface IDTOExtensionFactory
    {
        List<IDTOExtension> CreateInstance<TDTO>(string extensions);
    }
    public interface IDTOExtensionFactory<TModel>
    {
        List<IDTOExtension<TModel>> CreateInstance<TDTO>(string extensions);
    }
}
