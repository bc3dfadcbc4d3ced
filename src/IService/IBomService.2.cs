using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// BOM
    /// </summary>
    public interface IBomService
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(string bomId);
        /// <summary>
        /// 创建
        /// </summary>
        void Create(BomEditDTO bomDTO);
        /// <summary>
        /// 编辑
        /// </summary>
        void Edit(BomEditDTO bomDTO);
        /// <summary>
        /// 删除BOM
        /// </summary>
        /// <param name="bomIDs">BOMID以","拼接</param>
        /// <returns>返回结果</returns>
        List<SyncResult> DeleteBomById(string bomIDs);
        /// <summary>
        /// 获取一个BOM实体
        /// </summary>
        /// <param name="BomId">BOM</param>
        /// <returns>返回BOM实体</returns>
        BomEditDTO GetBomEditDTOById(string BomId);
        /// <summary>
        /// 根据BOM 前两个条件（动态查询/查询条件框）进行查询，返回查询集合
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回BOM集合</returns>
        List<BomQueryDTO> GetBomQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存BOM
        /// </summary>
        /// <param name="BomDto">BOM</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveBom(BomEditDTO BomDto);
        /// <summary>
        /// 通过BOM明细
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回BOM明细集合</returns>
        List<BomDetailQueryDTO> GetBomDetailQueryParam(SearchParameters seachParameters);
        /// <summary>
        /// 通过BOM明细ID
        /// </summary>
        /// <param name="queryDto">BOM明细ID</param>
        /// <returns>返回BOM明细实体</returns>
        BomDetailEditDTO GetBomDetailEditDTOById(BomDetailQueryDTO queryDto);
        /// <summary>
        /// 保存BOM明细
        /// </summary>
        /// <param name="bomDto">BOM明细</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveBomDetail(BomDetailEditDTO bomDto);

        /// <summary>
        /// 保存bom信息到本系统
        /// </summary>
        /// <param name="bomInfo">bom信息</param>
        /// <returns>返回结果</returns>
        SyncResult SaveSonyBomInfo(SonyBomInfo bomInfo);
    }
}
