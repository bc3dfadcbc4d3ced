/*
 * Public contract for reading and maintaining area_use_carton_setting records: reads return
 * entities and writes take edit DTOs.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Customization.DALBEDEX;
using SCM.WMS7.Model.Models;



namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public  interface IAreaUseCartonSettingService
    {
        List<area_use_carton_setting> Search(SearchParameters search);

        area_use_carton_setting Get(string id);

        string Create(AreaUseCartonSettingEditDTO editDto);

        string BatchAdd(List<AreaUseCartonSettingEditDTO> editDtos);


        void Edit(AreaUseCartonSettingEditDTO editDto);

        /// <summary>
        /// Unlike the other members, delete is lower-case and takes its ids as a single string
        /// rather than a list.
        /// </summary>
        void delete(string ids);

    }
}
