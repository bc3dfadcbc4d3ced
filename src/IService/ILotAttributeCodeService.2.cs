using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 批次属性代码服务接口
    /// </summary>
    public interface ILotAttributeCodeService
    {
        /// <summary>
        /// 删除批次属性代码
        /// </summary>
        /// <param name="LotAttributeCodeIDs"></param>
        /// <returns></returns>
        bool DeleteLotAttributeCodeById(List<string> LotAttributeCodeIDs);
        /// <summary>
        /// 根据Id获取编辑DTO信息
        /// </summary>
        /// <param name="LotAttributeCodeId"></param>
        /// <returns></returns>
        LotAttributeCodeDTO GetLotAttributeCodeEditDTOById(string LotAttributeCodeId);
        /// <summary>
        /// 根据Id获取编辑DTO信息
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="codeId"></param>
        /// <returns></returns>
        LotAttributeCodeDTO GetLotAttributeCodeEditDTOById(string groupId, string codeId);
        /// <summary>
        /// 根据查询条件获取列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LotAttributeCodeQueryDTO> GetLotAttributeCodeQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存或编辑批次属性代码
        /// </summary>
        /// <param name="LotAttributeCodeDto"></param>
        /// <returns></returns>
        bool SaveLotAttributeCode(LotAttributeCodeDTO LotAttributeCodeDto);

        /// <summary>
        /// Returns a string, whereas SaveLotAttributeCode returns a bool; both take a
        /// LotAttributeCodeDTO. GetLotAttributeCodeEditDTOById can look up a code by its single id
        /// or by groupId and codeId together.
        /// </summary>
        string CheckGroupNameAndSaveLotAttributeCode(LotAttributeCodeDTO LotAttributeCodeDTO);
    }
}
