using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Mobile.DTO.Query;
using SCM.StandIns;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// The mobile system's equipment registry (GPS devices, trucks), read from and written to the
    /// records the suite's stand-ins keep (SCM.StandIns.SuiteStore), as the suite's mobile proxies do.
    /// </summary>
    public class SCMMobileClinet
    {
        private static readonly SCMMobileClinet instance = new SCMMobileClinet();

        private SCMMobileClinet() { }

        public static SCMMobileClinet GetInstance()
        {
            return instance;
        }

        /// <summary>The GPS devices that match the search.</summary>
        public List<GPSEquipmentQueryDTO> GetGPSEquipmentByQueryList(SearchParameters searchParameters)
        {
            return SearchFilter.Apply(SuiteStore.All<GPSEquipmentQueryDTO>(), searchParameters);
        }

        /// <summary>Saves the given GPS devices (the records read through GetGPSEquipmentByQueryList) back to the registry.</summary>
        public void UpdateGPSEquipmentByGid(List<GPSEquipmentQueryDTO> equipments)
        {
            foreach (var equipment in equipments ?? new List<GPSEquipmentQueryDTO>())
            {
                SuiteStore.Upsert(equipment, stored => ReferenceEquals(stored, equipment));
            }
        }

        /// <summary>The truck registered for the equipment (vehicle) id; null when none is.</summary>
        public TruckMstQueryDTO GetTruckMstByEquipmentId(string equipmentId)
        {
            var search = new SearchParameters();
            search.QueryModel.Items.Add(new ConditionItem("EQUIPMENT_ID", QueryMethod.Equal, equipmentId));
            return SearchFilter.Apply(SuiteStore.All<TruckMstQueryDTO>(), search).FirstOrDefault();
        }
    }
}
