/*
 * Declares saving and deleting container types, each answering with a SimpleJsonData result.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 拣货箱
    /// </summary>
    public interface IShippingContainerTypeService
    {
        #region 操作
        SimpleJsonData SaveContainerType(ShippingContainerTypeEditDTO data);
        /// <summary>
        /// Takes its ids as one string rather than a list.
        /// </summary>
        SimpleJsonData DeleteContainerType(string ids);
        #endregion
    }
}
