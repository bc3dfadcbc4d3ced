/*
 * Declares item material maintenance: search returning query DTOs, load of one edit DTO by id,
 * batch save of edit DTOs under a type string returning objects, and delete by key list returning
 * strings.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IItemMaterialService
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<item_materialQueryDTO> GetQueryModeList(SearchParameters seachParameters);

        List<string> Delete(List<string> listKey);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        List<object> Save(List<item_materialEditDTO> datas, string type);

        item_materialEditDTO Get(string Id);
    }
}
