using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Location reservations for one receipt. Init takes the receipt id, and Appointment, Cancel
    /// and Close take no receipt id, so they act on the receipt given to Init. Both CalcLocs
    /// methods return the same DTO type that Appointment accepts. CalcLocsByZone asks for
    /// emptyLocQty locations across the given zones.
    /// </summary>
    public interface IReceiptLocAppointmentService
    {
        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="receiptId">入库单号</param>
        void Init(string receiptId);

        /// <summary>
        /// 按明细聚合SKU
        /// </summary>
        /// <param name="parameters">查询参数</param>
        /// <returns>list<receipt_loc_appointment></returns>
        List<receipt_loc_appointment> Search(SearchParameters parameters);

        /// <summary>
        /// 按上架规则计算推荐库位
        /// </summary>
        /// <param name="putawayRuleId">上架规则Id</param>
        /// <param name="calcMode">计算模式</param>
        /// <param name="appointmentMode">应用模式</param>
        /// <returns>list<ReceiptLocAppointmentQueryDTO></returns>
        List<ReceiptLocAppointmentQueryDTO> CalcLocsByPutawayRule(string putawayRuleId, string calcMode, string appointmentMode);

        /// <summary>
        /// 按库区计算推荐库位
        /// </summary>
        /// <param name="zoneIds">库区Id集合集合</param>
        /// <param name="emptyLocQty">推荐个数</param>
        /// <param name="appointmentMode">应用模式</param>
        /// <returns>list<ReceiptLocAppointmentQueryDTO></returns>
        List<ReceiptLocAppointmentQueryDTO> CalcLocsByZone(List<string> zoneIds, int emptyLocQty, string appointmentMode);

        /// <summary>
        /// 入库预约
        /// </summary>
        /// <param name="editDtos">编辑DTO</param>
        void Appointment(List<ReceiptLocAppointmentQueryDTO> editDtos);

        /// <summary>
        /// 取消
        /// </summary>
        void Cancel();

        /// <summary>
        /// 置预约库位已封仓
        /// </summary>
        void Close();

        /// <summary>
        /// 校验库位是否已被预约
        /// </summary>
        /// <param name="loc">库位号</param>
        void CheckLocIsAppointmented(string loc);
    }
}
