using AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.Configration.DTO.Udf;
using SCM.Contract.Configration;
using SCM.Contract.WMS7;
using SCM.Contract.WebWork.DTO;
using SCM.DataSourceConfig.DTO;
using SCM.WMS7.DTO.Balance;
using SCM.WMS7.DTO.Biling;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Others.EIService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.AutoMap
{
    public class OtherDTOProfile : Profile
    {
        public OtherDTOProfile()
        {

            CreateMap<UdfRecordSetLine, UdfRecordSetLineQueryDTO>().ReverseMap();
            // An identity map for ConditionItem allows query conditions to be copied through the
            // mapper.
            CreateMap<ConditionItem, ConditionItem>();
            // A system setting copied to the owners (BaseInfoService.SyncOwnerWorkSetting): an owner's SETTING_* columns
            // hold the setting's SYS_SETTING_* ones.
            CreateMap<sys_setting, owner_work_setting>()
                .ForMember(d => d.SETTING_ID, o => o.MapFrom(s => s.SYS_SETTING_ID))
                .ForMember(d => d.SETTING_DESCR_CH, o => o.MapFrom(s => s.SYS_SETTING_DESCR_CH))
                .ForMember(d => d.SETTING_DESCR_EN, o => o.MapFrom(s => s.SYS_SETTING_DESCR_EN))
                .ForMember(d => d.SETTING_UDF_DESCR, o => o.MapFrom(s => s.UDF_DESCR));
            // A stock row handed to the moves (BaseInfoService.MoveByLPN, InvInfoService.MoveForRF): its usable quantity is
            // the row's available one.
            CreateMap<vinventory, SCM.WMS7.DTO.Query.InvQueryDTO>()
                .ForMember(d => d.USABLE_QTY, o => o.MapFrom(s => s.AVAILABLE_QTY ?? 0m));


        }
    }
}
