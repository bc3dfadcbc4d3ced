/*
 * Declares save and delete of container types, each returning SimpleJsonData; delete receives its
 * ids in one string.
 */
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    public interface IShippingContainerTypeService
    {
        SimpleJsonData SaveContainerType(ShippingContainerTypeEditDTO data);

        SimpleJsonData DeleteContainerType(string ids);
    }
}
