/*
 * Caches a carrier interface's access token and its expiry time in the CIS_UDF1 and CIS_UDF2
 * fields of the carrier_interface record. GetToken reads the cached token from the DTO and drops
 * it once the stored expiry has passed. RecordToken writes a new token and expiry into the same
 * DTO and then saves the DTO to the database. Both methods share the DTO, so whatever RecordToken
 * writes is what the next GetToken call sees.
 */
using System;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Class;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Carrier;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.Layout;
using SCM.WMS7.Service.ThreeCarrierInterface;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 三方快递电商平台鉴权管理
    /// </summary>
    public class ThreeCarrierECommercePlatformAuthManager
    {
        public ThreeCarrierECommercePlatformAuthManager(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        private IWmsWorkContext unity = null;
        private CrudRepositoryBase repo = null;
        private WHConfigQueryDTO WhModel
        {
            get { return unity.Resolve<WHConfigQueryDTO>(); }
        }

        public string GetToken(CarrierInterfaceEditDTO dto)
        {
            string token = dto.CIS_UDF1;
            var tokenExpireDt = DateTime.Now;
            // The token is kept when the expiry is empty or cannot be parsed. For example, an
            // expiry one hour in the past parses and is earlier than now, so null is returned.
            if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(dto.CIS_UDF2) && DateTime.TryParse(dto.CIS_UDF2, out tokenExpireDt)
                && tokenExpireDt < DateTime.Now)
            {
                token = null;
            }
            return token;
        }

        public void RecordToken(CarrierInterfaceEditDTO dto, string token, DateTime? expireDate)
        {
            if (string.IsNullOrEmpty(token)) return;

            dto.CIS_UDF1 = token;
            // An empty expiry makes GetToken treat the token as never expiring.
            dto.CIS_UDF2 = expireDate.HasValue ? DateTimeExtensions.ToDateTime(expireDate.Value, "-", ":") : string.Empty;
            UpdateCarrierInterface(dto);
        }

        private void UpdateCarrierInterface(CarrierInterfaceEditDTO carrierInterfaceDto)
        {
            // If no row matches the ID, nothing is saved, but the DTO keeps the new token in
            // memory.
            var carrierInterface = repo.GetByID<carrier_interface>(carrierInterfaceDto.CARRIER_INTERFACE_ID);
            if (carrierInterface != null)
            {
                //更新token_id
                var unitOfScm = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Every mapped DTO field is copied onto the entity, not just the token fields, so
                // any other values the DTO holds are saved as well.
                AutoMapperTool.Map<CarrierInterfaceEditDTO, carrier_interface>(carrierInterfaceDto, carrierInterface);
                LogEx.LogInfo("持久化carrier_interface自定义1到数据库开始:" + carrierInterface?.CIS_UDF1);
                repo.Update(carrierInterface);
                new BaseService().AutoFillModelData(carrierInterface);
                unitOfScm.Commit(true);
                LogEx.LogInfo("持久化carrier_interface自定义1到数据库结束");
            }
        }
    }
}
