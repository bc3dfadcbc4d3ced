using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SkuManage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Sku单位服务
    /// </summary>
    public interface ISkuPackService
    {
        /// <summary>
        /// 使用货主和Sku查找单位
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        void SetData(string ownerId, string skuId);

        /// <summary>
        /// 使用Sku设置数据
        /// </summary>
        void SetData(sku sku);

        /// <summary>
        /// 使用单位Id初始化单位
        /// </summary>
        /// <param name="packId"></param>
        void Init(string packId);

        /// <summary>
        /// 获取指定单位的单位数据
        /// </summary>
        /// <param name="level"></param>
        /// <param name="getDefault">是否默认返回单位Detail，true:获取不到，则默认返回一个单位</param>
        /// <returns></returns>
        pack_detail GetPack(string level, bool getDefault = true);

        /// <summary>
        /// 获取指定单位等级的单位
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        pack_detail GetPackDetail(string level);

        /// <summary>
        /// 获取指定单位等级的单位
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        pack_detail GetPackDetailData(string level);

        /// <summary>
        /// 箱单位
        /// </summary>
        pack_detail CasePack { get; }
        /// <summary>
        /// EA单位
        /// </summary>
        pack_detail EAPack { get; }

        /// <summary>
        /// 毛重
        /// </summary>
        pack_detail GrossPack { get; }

        /// <summary>
        /// Lpn单位
        /// </summary>
        pack_detail LpnPack { get; }

        /// <summary>
        /// 内托单位
        /// </summary>
        pack_detail InnerPack { get; }

        /// <summary>
        /// 批量初始化单位信息
        /// </summary>
        /// <param name="packIds"></param>
        void Register(List<string> packIds);

        /// <summary>
        /// 批量初始化单位信息
        /// </summary>
        /// <param name="packIds"></param>
        void Register2(List<string> packIds);

        /// <summary>
        /// 通过计量单位获取单位
        /// </summary>
        /// <param name="uomid"></param>
        /// <returns></returns>
        pack_detail GetPackByUom(string uomid);

        /// <summary>
        /// 通过数量获取单位
        /// </summary>
        /// <param name="packQty"></param>
        /// <returns></returns>
        pack_detail GetPackByPackQty(decimal packQty);
        /// <summary>
        /// False when SetData or Init found no pack; GetPack with getDefault true still returns a
        /// detail in that case.
        /// </summary>
        bool HasPack { get; }
        /// <summary>
        /// Id of the pack currently loaded.
        /// </summary>
        string PackId { get; }

        /// <summary>
        /// Supplies the pack details to use when nothing is found in storage.
        /// </summary>
        void SetDefaultData(List<pack_detail> defaultData);

        /// <summary>
        /// Same as the overload above, but builds the default details from options.
        /// </summary>
        void SetDefaultData(PackDetailWrapOptions options);

        /// <summary>
        /// Loads the pack header by its id.
        /// </summary>
        pack Get(string packId);
        
        /// <summary>
        /// Details of the currently loaded pack; the method takes no id of its own.
        /// </summary>
        List<pack_detail> GetPackDetailsByID();
    }
}
