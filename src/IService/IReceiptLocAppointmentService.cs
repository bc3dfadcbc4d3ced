using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Stateful contract for booking locations to a receipt. Init must run first, because Cancel
    /// and Close take no receipt argument.
    /// </summary>
    public interface IReceiptLocAppointmentService
    {
        /// <summary>
        /// Sets the receipt that the later parameterless calls act on.
        /// </summary>
        void Init(string receiptId);

        List<receipt_loc_appointment> Search(SearchParameters parameters);

        /// <summary>
        /// 根据上架规则计算推荐库位
        /// </summary>
        /// <param name="putawayRuleId">上架规则Id</param>
        /// <param name="calcMode">规则计算模式:M - 仓指定订单最大库位数 C - 仓指定订单<=库位数 B - 规则与订单取最大值(库存优化+入库优化)</param>
        /// <param name="appointmentMode">绑定库位模式</param>
        /// <returns></returns>
        List<ReceiptLocAppointmentQueryDTO> CalcLocsByPutawayRule(string putawayRuleId, string calcMode, string appointmentMode);

        /// <summary>
        /// 根据库区推荐库位
        /// </summary>
        /// <param name="zoneIds">库区Id列表</param>
        /// <param name="emptyLocQty">推荐空库位个数</param>
        /// <param name="appointmentMode">绑定库位模式</param>
        /// <returns></returns>
        List<ReceiptLocAppointmentQueryDTO> CalcLocsByZone(List<string> zoneIds, int emptyLocQty, string appointmentMode);

        /// <summary>
        /// Commits the chosen recommended locations to the current receipt.
        /// </summary>
        void Appointment(List<ReceiptLocAppointmentQueryDTO> editDtos);

        void Cancel();

        void Close();

        /// <summary>
        /// Checks whether a location is already booked. It returns nothing, so the outcome must be
        /// signalled some other way than a return value.
        /// </summary>
        void CheckLocIsAppointmented(string loc);
    }
}
