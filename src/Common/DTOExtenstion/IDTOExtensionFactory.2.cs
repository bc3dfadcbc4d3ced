/*
 * Two factories build DTO extensions from an extensions string: one returns plain IDTOExtension
 * instances and the other returns model-typed instances.
 */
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
