/*
 * Builds value-added-service invoices in batches. It resolves a container scoped to the warehouse
 * config, loads the oldest vas_charge rows still in Processing status and maps them to edit DTOs.
 * Each DTO then goes to BillingService.BuildVasCharge, and the results and errors are joined into
 * one returned text log.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebClient;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.QueryParameter;
using SCM.Contract.Cloud.QueryDTO;
using SCM.Contract.Common.DTO;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SCM.WMS7.DTO.Enum;
using Newtonsoft.Json;
using System.Net.Http;
using SCM.WMS7.DTO.Helpers;
using SCM.WMS7.Service.Main;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.AutoMapperModelBuilder;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public string CreateVasInvoice(WHConfigQueryDTO whconfig, int takeCount = 100)
        {
            var sb = new StringBuilder();
            // whconfig is passed by ref, so this call can replace the caller's config; the
            // repository and billing service must come from this child container.
            IWmsWorkContext childContainer = UnityTool.GetUnityContainer(ref whconfig);
            
            var baseRepo = childContainer.Resolve<CrudRepository<vas_charge>>();

            var billingService = childContainer.Resolve<BillingService>();

            string sortExpression = "CREATED_DATE ASC";

            // The status is filtered, then the rows are sorted oldest first before Take, so with
            // the default of 100 each run gets the 100 oldest Processing charges.
            var vasChargeList = baseRepo.GetQueryableByQuery(q => true, false).Where(q => q.VAS_CHARGE_STATUS == (decimal)ProcessStatus.Processing).OrderBy(sortExpression).Take(takeCount).ToList();
            if (vasChargeList != null && vasChargeList.Count > 0)
            {
                sb.Append(string.Format(C.R("BaseInfoService_000235."), vasChargeList.Count));
                var vasChargeEditDTOs = new List<VasChargeEditDTO>();
                WmsAutoMapper.Mapper.Map(vasChargeList, vasChargeEditDTOs);
                foreach (var v in vasChargeEditDTOs)
                {
                    // Each charge has its own try, so one failure is logged with its VAS_CHARGE_ID
                    // and message while the rest still run.
                    try
                    {
                        string invoice = billingService.BuildVasCharge(childContainer, v, null, null);
                        sb.Append(invoice + ";");
                    }
                    catch (Exception ex)
                    {
                        sb.Append(string.Format(C.R("BaseInfoService_000236;"), v.VAS_CHARGE_ID, ex.Message));
                    }
                }
            }
            else
            {
                // With no Processing charges, only this message is returned.
                sb.Append(C.R("BaseInfoService_000234;"));
            }

            return sb.ToString();
        }


            #region V2.0.12.2 - START
            #endregion - END
    }
}
