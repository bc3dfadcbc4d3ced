using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SKU和store相关的业务接口
    /// </summary>
    public interface ISkuStoreService
    {
        /// <summary>
        /// 获取单一商品和供应商的关系
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        SkuStoreEditDTO GetSkuStoreInformation(string id);
        /// <summary>
        /// 根据查询条件获取商品和供应商的关系
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<SkuStoreQueryDTO> GetSkuStoreListByParam(SearchParameters searchParameters);
        /// <summary>
        /// 商品供应商导入
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<object> ImportSkuStoreInformation(List<object> datas);
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="ids"></param>
        void DeleteSkuStore(List<string> ids);
        /// <summary>
        /// 保存单条
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string SaveSkuStore(SkuStoreEditDTO data);
    }
}
