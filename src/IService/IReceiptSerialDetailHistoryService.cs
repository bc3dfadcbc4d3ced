using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Serial number history contract. SetParam and CheckStatus act on a model set beforehand
    /// rather than on arguments.
    /// </summary>
    public interface IReceiptSerialDetailHistoryService
    {
        /// <summary>
        /// 编辑序列号
        /// </summary>
        void Edit(ReceiptSerialDetailHistoryEditDTO serialHistoryModel);

        /// <summary>
        /// 查询序列号列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<receipt_serial_detail_history> Search(SearchParameters searchParameters);

        /// <summary>
        /// 根据Guid获取序列号
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        receipt_serial_detail_history GetModelByGuid(string guid);

        /// <summary>
        /// 根据序列号获取实体
        /// </summary>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        receipt_serial_detail_history GetModelBySerailNo(string serialNo);

        /// <summary>
        /// 设置序列号默认值
        /// </summary>
        /// <param name="serialHistory"></param>
        /// <returns></returns>
        void SetParam(receipt_serial_detail_history serialHistory);

        /// <summary>
        /// Takes no arguments, so it checks the state prepared by SetParam.
        /// </summary>
        void CheckStatus();

        /// <summary>
        /// 删除序列号
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DeleteByIds(List<string> ids);
    }
}
