using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 客户料箱设置服务接口
    /// </summary>
    public interface ICustomerContainerService
    {
        /// <summary>
        /// 客户料箱导入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        List<object> Import(List<object> data);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="dto"></param>
        SimpleJsonData Save(CustomerContainerEditDTO dto);

        /// <summary>
        /// 根据Id查询
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        CustomerContainerEditDTO QueryById(int Id);

        /// <summary>
        /// EFEx规范查询列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<CustomerContainerQueryDTO> Query(SearchParameters searchParameters);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        SimpleJsonData Delete(string ids);
    }
}
