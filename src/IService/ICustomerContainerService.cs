using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Customer container records; the id is an int here but a string in the other services.
    /// </summary>
    public interface ICustomerContainerService
    {
        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="data"></param>
        List<object> Import(List<object> data);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="dto"></param>
        SimpleJsonData Save(CustomerContainerEditDTO dto);

        /// <summary>
        /// Id查询
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        CustomerContainerEditDTO QueryById(int Id);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<CustomerContainerQueryDTO> Query(SearchParameters searchParameters);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids">主键字符串:A','B','C'</param>
        /// <returns></returns>
        SimpleJsonData Delete(string ids);
    }
}
