/*
 * Declares the service contract for standard operating time records. Headers are searched
 * dynamically or handled by string id, and detail rows are handled by guid.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IStandardOperatingTimeService
    {
        /// <summary>
        /// 带参数搜索标准作业时间
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<standard_working_hours> Search(SearchParameters search);

        standard_working_hours Get(string id);

        string Create(StandardOperatingTimeEditDTO dto);

        void Edit(StandardOperatingTimeEditDTO dto);

        void Delete(string id);

        List<standard_working_hours_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// Unlike SearchDetail, this takes an order id rather than dynamic search parameters.
        /// </summary>
        List<standard_working_hours_detail> GetDetails(string orderId);

        standard_working_hours_detail GetDetail(string guid);

        string CreateDetail(StandardWorkingHoursDetailEditDTO dto);

        void EditDetail(StandardWorkingHoursDetailEditDTO dto);

        /// <summary>
        /// Takes an id, while DeleteDetail takes one guid.
        /// </summary>
        void DeleteDetails(string id);

        void DeleteDetail(string guid);
    }
}
