/*
 * Turns stored equipment work-bench settings into typed page-config objects and validates saved
 * page data. A module name string is mapped to Module, then to WorkBenchModule, which selects the
 * query or edit DTO type. GetWorkBenchData fills an instance of that type from the matching
 * setting's PAGE_CONFIG JSON plus the setting's own fields. When no setting matches, it returns a
 * blank instance carrying only MODULE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WorkBench;
using SCM.WMS7.DTO.Other.WorkBench;
using SCM.WMS7.DTO.Other.WorkBench.Extensions;
using SCM.WMS7.DTO.Other.WorkBench.QueryDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.WorkBench
{
    public class GenerateWorkBenchPageProcessor
    {

        public static object GetWorkBenchData(string module, equipment_work_bench_setting setting, Type type)
        {
            // A single setting is mapped to a list, so the list overload does the work.
            return GetWorkBenchData(module, WmsAutoMapper.Mapper.Map<equipment_work_bench_setting, List<EquipmentWorkBenchSettingQueryDTO>>(setting, new List<EquipmentWorkBenchSettingQueryDTO>()), type);
        }

        public static object GetWorkBenchData(string module, List<EquipmentWorkBenchSettingQueryDTO> settings, Type type)
        {
            // The first setting whose MODULE matches exactly is used.
            var setting = settings.FirstOrDefault(f => f.MODULE == module);
            var data = Activator.CreateInstance(type);
            if (setting == null) {
                // With no setting, the blank instance gets MODULE set by reflection, so the type
                // needs a public settable MODULE property.
                SetDefault(module, data, type);
            }
            else {
                // The pre-created instance is replaced by the deserialized PAGE_CONFIG, then the
                // setting's properties are copied onto it through Extend.
                data = JsonConvert.DeserializeObject(setting.PAGE_CONFIG, type);
                SCM.WMS7.DTO.AutoMapper.Extend(data, setting, type, typeof(EquipmentWorkBenchSettingQueryDTO));
            }
            return data;
        }

        private static void SetDefault(string module, object data, Type type)
        {
            type.GetProperty("MODULE").SetValue(data, module);
        }

        public static Type GetWorkBenchDataQueryType(string module)
        {
            var workBenchModuleN = GetWorkBenchName(module);
            return workBenchModuleN == null ? null : GenerateWorkBenchQueryDTOFactory.GetQueryDTOType(workBenchModuleN.Value);
        }

        public static Type GetWorkBenchDataEditType(string module)
        {
            var workBenchModuleN = GetWorkBenchName(module);
            return workBenchModuleN == null ? null : GenerateWorkBenchQueryDTOFactory.GetEditDTOType(workBenchModuleN.Value);
        }

        public static WorkBenchModule? GetWorkBenchName(string module)
        {
            // An unknown module name gives null at either step.
            var equipmentModuleN = module.ToEnum<Module>();
            if (equipmentModuleN == null) { return null; }
            var workBenchModuleN = equipmentModuleN.Value.ToWorkBenName();
            return workBenchModuleN != null ? workBenchModuleN.Value : (WorkBenchModule?)null;
        }

        public static void Validtion(string module, string saveJsonData)
        {
            var type = GetWorkBenchDataEditType(module);
            // The JSON is read as the module's edit DTO type and validated. Failures throw one
            // message of Field:ErrorMessage pairs joined by commas.
            var result = JsonConvert.DeserializeObject(saveJsonData,type).ToValidate();
            if (result.IsValid == false)
            {
                var errors = result.Validators.Select(m => m.Field + ":" + m.ErrorMessage).ToList();
                throw new BusinessException(string.Join(",", errors));
            }
        }
    }
}
