// Stand-in for another system of the suite: the configuration service's base-data proxy
// (SCM.Contract.Configration.IService.Proxy), which can't be had. It keeps what it is given and answers from
// what it keeps (SCM.StandIns.SuiteStore) and from the host's settings (the storage locations and the field settings): attachments, transport
// modes, holidays, items, customer locations, storage locations, field settings, system settings and serial number statuses.
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.StandIns;

namespace SCM.Contract.Configration.IService.Proxy
{
    public class BaseInfoServiceProxy
    {
        private static readonly BaseInfoServiceProxy Instance = new BaseInfoServiceProxy();

        public static BaseInfoServiceProxy GetInstance()
        {
            return Instance;
        }

        /// <summary>Keeps the attachment; one with the GUID of a kept one replaces it.</summary>
        public void SaveAttachment(AttachmentEditDTO attachment)
        {
            if (attachment == null)
                return;
            if (string.IsNullOrEmpty(attachment.GUID))
                attachment.GUID = Guid.NewGuid().ToString("N");
            if (!attachment.CREATED_DATE.HasValue)
                attachment.CREATED_DATE = DateTime.Now;
            SuiteStore.Upsert(attachment, a => a.GUID == attachment.GUID);
        }

        public List<AttachmentQueryDTO> GetQueryAttachmentList(SearchParameters searchParameters)
        {
            var kept = SuiteStore.All<AttachmentEditDTO>().Select(a => ObjectCopy.To<AttachmentQueryDTO>(a));
            return SearchFilter.Apply(kept, searchParameters);
        }

        public TransportModeEditDTO GetTransportModeEditDTO(string transportModeGid)
        {
            return SuiteStore.All<TransportModeEditDTO>().FirstOrDefault(t => t.TransportModeGID == transportModeGid);
        }

        public List<TransportModeQueryDTO> GetQueryTransportModeModeList(ref SearchParameters searchParameters)
        {
            return GetTransportModeQueryDtoByPage(searchParameters);
        }

        public List<TransportModeQueryDTO> GetTransportModeQueryDtoByPage(SearchParameters searchParameters)
        {
            var kept = SuiteStore.All<TransportModeEditDTO>().Select(t => ObjectCopy.To<TransportModeQueryDTO>(t));
            return SearchFilter.Apply(kept, searchParameters);
        }

        /// <summary>The storage locations of the settings (Suite:WarehouseLocations) and those kept since.</summary>
        public List<WareHouseQueryDTO> GetQueryWareHouseModeList(ref SearchParameters searchParameters)
        {
            return SearchFilter.Apply(SuiteSettings.WarehouseLocations.Concat(SuiteStore.All<WareHouseQueryDTO>()), searchParameters);
        }

        /// <summary>The holidays kept for one day (yyyy-MM-dd).</summary>
        public List<HolidayQueryDTO> GetHolidayQuerydtoList(string day)
        {
            return SuiteStore.All<HolidayQueryDTO>()
                .Where(h => DateTime.TryParse(h.HolidayDate, out var date) && date.ToString("yyyy-MM-dd") == day)
                .ToList();
        }

        public List<ItemQueryDTO> GetItemByIds(List<string> itemIds)
        {
            var ids = new HashSet<string>(itemIds ?? new List<string>());
            return SuiteStore.All<ItemQueryDTO>().Where(i => ids.Contains(i.ItemID)).ToList();
        }

        public List<CustomerLocationQueryDTO> GetCustomerLocationsById(List<string> customerIds)
        {
            var ids = new HashSet<string>(customerIds ?? new List<string>());
            return SuiteStore.All<CustomerLocationQueryDTO>().Where(l => ids.Contains(l.CustomerID)).ToList();
        }

        /// <summary>The fields of the tenant's table that the settings list (Suite:FieldSettings), each with its IS_FORBID_COVER.</summary>
        public List<WhFieldSettingDetailEditDTO> GetWhFieldSettingDetail(string ttid, string tableName)
        {
            if (ttid == null || tableName == null || !SuiteSettings.FieldSettings.TryGetValue(ttid, out var tables) || !tables.TryGetValue(tableName, out var fields))
                return new List<WhFieldSettingDetailEditDTO>();
            return fields.Select(f => new WhFieldSettingDetailEditDTO { TTID = ttid, WH_TABLE_NAME = tableName, WH_FIELD_NAME = f.Key, IS_FORBID_COVER = f.Value }).ToList();
        }

        public List<SysSettingApiDTO> GetSysSettingList(SearchParameters searchParameters, string ttid)
        {
            return SearchFilter.Apply(SuiteStore.All<SysSettingApiDTO>().Where(s => s.TTID == ttid), searchParameters);
        }

        /// <summary>Keeps the receipt status of each serial number.</summary>
        public void UpdateSerialNumberReceipt(string ttid, string[] serialNos, string status)
        {
            foreach (var serialNo in serialNos ?? new string[0])
            {
                var record = new SerialNumberStatus { TTID = ttid, SerialNo = serialNo, Status = status, UpdatedDate = DateTime.Now };
                SuiteStore.Upsert(record, r => r.TTID == ttid && r.SerialNo == serialNo);
            }
        }
    }
}
