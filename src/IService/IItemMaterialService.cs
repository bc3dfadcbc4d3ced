using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Recipe (material) maintenance.
    /// </summary>
    public interface IItemMaterialService
    {
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<item_materialQueryDTO> GetQueryModeList(SearchParameters seachParameters);


        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="listKey"></param>
        /// <returns></returns>
        List<string> Delete(List<string> listKey);


        /// <summary>
        /// The type string chooses the save mode; one result object comes back for each item.
        /// </summary>
        List<object> Save(List<item_materialEditDTO> datas,string type);

        /// <summary>
        /// 查询单个配方
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        item_materialEditDTO Get(string Id);





    }
}
