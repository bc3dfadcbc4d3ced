/*
 * Declares wave template search and lookup of a template's sku, order, location and customer
 * filters. It also declares create, edit and delete operations for the template's rotations, which
 * are keyed by template id and a decimal line id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IWaveTemplateService
    {
        List<wave_template> Search(SearchParameters searchParameters);
        wave_template Get(string id);
        List<wave_template_sku_filter> GetSkuFilters(string id);
        List<wave_template_order_filter> GetOrderFilters(string id);
        List<wave_template_location_filter> GetLocationFilters(string id);
        List<wave_template_customer_filter> GetCustomerFilters(string id);
        List<wave_template_rotation> GetTemplateRotations(string id);
        wave_template_rotation GetRotation(string id, decimal lineId);
        void CreateTemplateRotation(WaveTemplateRotationEditDTO rotation);
        void EditTemplateRotation(WaveTemplateRotationEditDTO rotation);
        /// <summary>
        /// Removes rotations by template id alone, whereas DeleteTemplateRotation names one
        /// rotation by guid and line id.
        /// </summary>
        void DeleteTemplateRotations(string id);
        void DeleteTemplateRotation(string guid,decimal lineId);
    }
}
