using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.CustomerManage;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Pack contract that holds state. SetData or Init choose the pack. GetPack, the pack
    /// properties, HasPack and PackId take no pack argument, so they answer for that choice.
    /// </summary>
    public interface ISkuPackService
    {
        /// <summary>
        /// Chooses by owner and SKU. The overload below takes a SKU entity.
        /// </summary>
        void SetData(string ownerId, string skuId);

        /// <summary>
        /// 设置商品及其跟踪带入
        /// </summary>
        /// <param name="sku"></param>
        void SetData(sku sku);

        /// <summary>
        /// Chooses the pack directly by pack id.
        /// </summary>
        void Init(string packId);

        /// <summary>
        /// 根据层级获取包装
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        pack_detail GetPack(string level, bool getDefault = true);

        /// <summary>
        /// 根据层级获取包装
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        pack_detail GetPackDetail(string level);

        /// <summary>
        /// 根据层级获取包装
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        pack_detail GetPackDetailData(string level);

        /// <summary>
        /// 箱包装
        /// </summary>
        pack_detail CasePack { get; }

        /// <summary>
        /// 小单位包装
        /// </summary>
        pack_detail EAPack { get; }

        /// <summary>
        /// 整包装
        /// </summary>
        pack_detail GrossPack { get; }

        /// <summary>
        /// Same shape as CasePack and EAPack: answers for the pack currently chosen.
        /// </summary>
        pack_detail LpnPack { get; }

        pack_detail InnerPack { get; }

        /// <summary>
        /// Register and Register2 both take a list of pack ids.
        /// </summary>
        void Register(List<string> packIds);

        void Register2(List<string> packIds);

        /// <summary>
        /// 根据计量单位来获取包装信息
        /// </summary>
        /// <param name="uomid"></param>
        /// <returns></returns>
        pack_detail GetPackByUom(string uomid);

        /// <summary>
        /// 根据转换数量获取
        /// </summary>
        /// <param name="packQty"></param>
        /// <returns></returns>
        pack_detail GetPackByPackQty(decimal packQty);

        /// <summary>
        /// 是否存在包装
        /// </summary>
        bool HasPack { get; }

        /// <summary>
        /// Read-only id of the pack currently chosen.
        /// </summary>
        string PackId { get; }

        /// <summary>
        /// Defaults come either as a ready list of pack details or as wrap options.
        /// </summary>
        void SetDefaultData(List<pack_detail> defaultData);

        void SetDefaultData(PackDetailWrapOptions options);

        /// <summary>
        /// 获取包装信息
        /// </summary>
        /// <param name="packId"></param>
        /// <returns></returns>
        pack Get(string packId);

        /// <summary>
        /// 提前将pacjId对应的所有包装组都加载进来
        /// </summary>
        /// <returns></returns>
        List<pack_detail> GetPackDetailsByID();




    }
}
