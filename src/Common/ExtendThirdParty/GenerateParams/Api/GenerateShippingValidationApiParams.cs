/*
 * Turns a v_shipping_pick_list row into the REST request for shipping validation and returns the
 * response's Msg. Init must store the pick row before GenerateParams maps it. The warehouse id
 * always comes from the work context rather than from the row.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api
{
    public class GenerateShippingValidationApiParams : IGenerateApiParams, IParse
    {
        private v_shipping_pick_list pick;
        private IWmsWorkContext unity;

        public GenerateShippingValidationApiParams(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(v_shipping_pick_list pick)
        {
            this.pick = pick;
        }

        public ICallApiRequest GenerateParams()
        {
            ShippingValidationApiParams model = SCM.WMS7.DTO.AutoMapper.Map<v_shipping_pick_list, ShippingValidationApiParams>(
                pick, NamedMethod.Underscore, NamedMethod.PascalCase);
            // Set after mapping, so the work context's warehouse id overrides whatever value the
            // mapping copied.
            model.WhGid = CommonMethod.GetWhGidNew(unity);
            return model;
        }

        public object Parse(object obj)
        {
            // A null or differently typed response gives null; otherwise Msg is returned as the
            // validation result.
            return (obj as ShippingValidationApiResponse)?.Msg;
        }

        public Type GetResponseType()
        {
            return typeof(ShippingValidationApiResponse);
        }
    }

    public class ShippingValidationApiResponse
    {
        public string Msg { get; set; }
    }
}
