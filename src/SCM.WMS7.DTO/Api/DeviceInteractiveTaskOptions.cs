/*
 * Holds the options for a device interactive task request: module, order, task type, data source,
 * equipment, execute status, filters and UDF settings, plus several boolean switches.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class DeviceInteractiveTaskOptions
    {
        public string DataSource { get; set; }
        public UDFSettingDTO DetailUdf { get; set; }
        public string EquipmentCode { get; set; }
        public DeviceExcuteStatus ExcuteStatus { get; set; }
        public List<ConditionItem> Filter { get; set; }
        /// <summary>
        /// Each bool switch defaults to false, so an option is off unless a caller sets it.
        /// </summary>
        public bool IsFilterCompleteStatus { get; set; }
        public bool IsForceGenerate { get; set; }
        public bool IsMatchTaskId { get; set; }
        public bool IsShowError { get; set; }
        public bool IsUdfLpn { get; set; }
        public string Module { get; set; }
        public string OrderId { get; set; }
        /// <summary>
        /// Priority is nullable here, so null can stand for no priority given, unlike the int
        /// PRIORITY on DeviceInteractiveTaskDTO.
        /// </summary>
        public int? Priority { get; set; }
        public string TaskDetailFromInfo { get; set; }
        public string TaskType { get; set; }
        public UDFSettingDTO Udf { get; set; }
    }
}
