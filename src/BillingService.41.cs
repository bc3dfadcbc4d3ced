/*
 * Resolves display names for billing objects, saves value-added charge detail lines that come from
 * import templates or EDI, and moves a charge to a new status. The untyped SaveVasChargeInfo finds
 * an import setting when the operation names a DTO. It passes each row on its own to the typed
 * overload and keeps only the rows that failed. The typed overload checks that the parent charge
 * exists and is still New, numbers lines after the highest stored line, then inserts or updates
 * each line with its own commit. SetVasCharge writes the status and stamps the execution time on
 * the matching status record in one commit.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.Contract.WebApi;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
#endregion

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 业务结算服务
    /// </summary>


    public partial class BillingService : BaseService, IAppService
    {
        #region Private Methods
        /// <summary>
        /// 根据客户、货主、承运商、供应商 类型和编码 自动填充名称.
        /// </summary>
        /// <param name="contractType">对象类型</param>
        /// <param name="billingObjectId">对象编码</param>
        /// <returns>通过Id获得名称</returns>
        private string chargeObjectName(string contractType, string billingObjectId)
        {
            // Stays empty and is returned as is when the type is not matched or no record has this
            // id.
            string result = "";
            var disUser = UserContext.GetLoginUser();
            var objDisCache = CacheManager.GetCache();
            var whInfo = Contract.Common.CommonHelper.GetWarehouseFromSession();
            // The container is chosen by the session warehouse GID, or by an empty string when the
            // session has no warehouse.
            var unity = UnityTool.GetUnityContainer(whInfo?.WH_GID ?? string.Empty);
            var ownerCrud = unity.Resolve<CrudRepository<owner>>();
            var customerCrud = unity.Resolve<CrudRepository<customer>>();
            var carrierCrud = unity.Resolve<CrudRepository<carrier>>();
            var vendorCrud = unity.Resolve<CrudRepository<vendor>>();
            var billingentityCrud = unity.Resolve<CrudRepository<billing_entity>>();
            // Matching is case-sensitive against five literal names; any other value, null
            // included, falls to default and returns an empty string.
            switch (contractType)
            {
                case "Owner":
                    // Primary-key lookup; a missing owner leaves the result empty rather than
                    // throwing.
                    var owner = ownerCrud.GetByID(billingObjectId);
                    if (owner != null)
                        result = owner.OWNER_NAME;
                    break;
                case "Customer":
                    var customer = customerCrud.GetByID(billingObjectId);
                    if (customer != null)
                        result = customer.CUSTOMER_NAME;
                    break;
                case "Carrier":
                    var carrier = carrierCrud.GetByID(billingObjectId);
                    if (carrier != null)
                        result = carrier.CARRIER_NAME;
                    break;
                case "Vendor":
                    var vendor = vendorCrud.GetByID(billingObjectId);
                    if (vendor != null)
                        result = vendor.VENDOR_NAME;
                    break;
                case "BillingEntity":
                    var billingEntity = billingentityCrud.GetByID(billingObjectId);
                    if (billingEntity != null)
                        result = billingEntity.BILLING_ENTITY_NAME;
                    break;
                default:
                    break;
            }
            return result;
        }
        #endregion
        #region 增加或修改费用项
#region 状态表
#region 待执行的赋值
#region 执行人赋值
#endregion
#endregion
#endregion
#region 保存明细表消减
#endregion
        #endregion

        #region 导入模版或EDI 保存费用明细项
        /// <summary>
        /// 导入模版或EDI 保存费用明细项
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="vasChargeDetailList"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<object> SaveVasChargeInfo(string operation, List<object> vasChargeDetailList, WHConfigQueryDTO wh = null)
        {
            // wh is passed by ref, so the call can replace the caller's value.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            var importSettingCrud = unity.Resolve<CrudRepository<import_setting>>();
            var importSettingDetailCrud = unity.Resolve<CrudRepository<import_setting_detail>>();
            var returnList = new List<object>();

            // The import setting is looked up only when the operation contains "DTO"; otherwise it
            // is null and the typed overload skips the update comparison. A null operation throws
            // here.
            var importSettingModel = !operation.Contains("DTO")
                ? null
                : CommonMethod.GetImportSetting(importSettingCrud, importSettingDetailCrud, operation);


            foreach (var vc in vasChargeDetailList)
            {
                // An item that is not a VasChargeDetailEditDTO becomes null, and the typed
                // overload then throws when it reads that item's charge id, outside its per-line
                // catch.
                var vasChargeDetailDto = vc as VasChargeDetailEditDTO;
                // Saving one row per call means each row gets its own validation, line numbering
                // and commit, so a failing row does not stop the rest.
                var syncResults = SaveVasChargeInfo("", new List<VasChargeDetailEditDTO> { vasChargeDetailDto }, null,
                    importSettingModel);
                // A one-row call yields one result, either the early rejection or the single line
                // outcome, so at most one "N" is found.
                var failedResult = syncResults.FirstOrDefault(f => f.IS_OK == "N");
                if (failedResult != null)
                {
                    // A failure is recorded as the original row paired with its message; saved
                    // rows are not reported, so an empty list means every row was stored.
                    returnList.Add(new List<object> { vc, failedResult.ERROR_MSG });
                }
            }
            return returnList;
        }

        /// <summary>
        /// 保存费用明细项 
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="vasChargeDetailList"></param>
        /// <param name="wh"></param>
        /// <param name="importsetting"></param>
        /// <returns></returns>
        public List<SyncResult> SaveVasChargeInfo(string operation, List<VasChargeDetailEditDTO> vasChargeDetailList, WHConfigQueryDTO wh = null, import_setting importsetting = null)
        {
            var objDisCache = CacheManager.GetCache();
            var whInfo = Contract.Common.CommonHelper.GetWarehouseFromSession();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var vasChargeCrud = unity.Resolve<CrudRepository<vas_charge>>();
            var vasChargeDetailCrud = unity.Resolve<CrudRepository<vas_charge_detail>>();

            List<SyncResult> resultList = new List<SyncResult>();

            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var disUser = UserContext.GetLoginUser(); //当前登录用户
            //判断费用是否待确认，是不能导入

            int VasDetailLineId = 1;//明细项的 行项目编码

            // An empty list skips all checks and the loop, and an empty result list is returned.
            if (vasChargeDetailList.Count > 0)
            {
                // Validation and numbering use only the first line's charge id; later lines are
                // numbered against that charge's stored lines.
                string vaschargeid = vasChargeDetailList[0].VAS_CHARGE_ID;

                //判断费用项是否可以修改明细
                var explsinfo = vasChargeCrud.GetByID(vaschargeid);
                if (explsinfo != null)
                {
                    // Details may change only while the charge is New; any other status returns a
                    // single "N" result and nothing is saved.
                    if (explsinfo.VAS_CHARGE_STATUS != (decimal)VasChargeStatus.New)
                    {
                        resultList.Add(new SyncResult()
                        {
                            WH_ID = whInfo?.WH_GID ?? string.Empty,
                            DATA_ID = vaschargeid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("BillingService_000041!"), vaschargeid)
                        });
                        return resultList;
                    }
                }
                else
                {
                    // An unknown charge id also returns a single "N" result before any line is
                    // touched.
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = whInfo?.WH_GID ?? string.Empty,
                        DATA_ID = vaschargeid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("BillingService_000042!"), vaschargeid)
                    });
                    return resultList;
                }

                var chargeObjectId = explsinfo.CHARGE_OBJECT_ID;

                var existDetailList = vasChargeDetailCrud.GetByQuery(q => q.VAS_CHARGE_ID == vaschargeid).ToList();
                if (existDetailList != null && existDetailList.Count > 0)
                {
                    VasDetailLineId = Convert.ToInt32(existDetailList.Max(m => m.LINE_ID)) + 1;
                }

            }

            foreach (var line in vasChargeDetailList)
            {
                try
                {
                    // Any LINE_ID sent by the caller is overwritten. The counter moves on even if
                    // this line later fails, so a failed line's id is skipped.
                    line.LINE_ID = VasDetailLineId;
                    ++VasDetailLineId;

                    // Composite-key lookup on charge id and the new line id. The update branch
                    // runs only when a row with exactly that key already exists.
                    var visitor = vasChargeDetailCrud.GetByID(line.VAS_CHARGE_ID, line.LINE_ID);

                    //判断是否新增
                    if (visitor == null)
                    {
                        CommonMethod.CheckUpdateData("INSERT", importsetting, null, null);
                        visitor = new vas_charge_detail(); //保存明细表对象
                        visitor = WmsAutoMapper.Mapper.Map<VasChargeDetailEditDTO, vas_charge_detail>(line);
                        AutoFillModelData(visitor);
                        // WH_ID always comes from the session warehouse, whatever wh was passed
                        // in, and is empty when the session has none.
                        visitor.WH_ID = whInfo?.WH_GID ?? string.Empty; //仓库编码  
                        CommonMethod.ConvertNULL(visitor, true);
                        vasChargeDetailCrud.Insert(visitor);
                    }
                    else
                    {
                        var oldModel = new VasChargeDetailEditDTO();
                        // Stored values are captured only when an import setting exists, so the
                        // update check can compare the incoming line with the stored one.
                        if (importsetting != null)
                        {
                            oldModel = WmsAutoMapper.Mapper.Map<vas_charge_detail, VasChargeDetailEditDTO>(visitor, oldModel); //获取原有的信息;
                            CommonMethod.CheckUpdateData("UPDATE", importsetting, line, oldModel);
                        }
                        // Incoming values are mapped onto the fetched entity itself, not onto a
                        // copy.
                        WmsAutoMapper.Mapper.Map(line, visitor);
                        CommonMethod.ConvertNULL(visitor, true);
                        AutoFillModelData(visitor);

                    }
                    // Committing per line keeps earlier lines saved when a later line throws.
                    unitOfWork.Commit(true);
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = whInfo?.WH_GID ?? string.Empty,
                        DATA_ID = line.VAS_CHARGE_ID,
                        DATA_LINE_ID = line.LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception vasex)
                {
                    // Any exception becomes an "N" result carrying its message, and the loop
                    // continues with the next line.
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = whInfo?.WH_GID ?? string.Empty,
                        DATA_ID = line.VAS_CHARGE_ID,
                        DATA_LINE_ID = line.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = (vasex.Message)
                    });
                }
            }

            return resultList;
        }
        #endregion

        #region CRUD批量方法
        #region 批量操作费用 - 作废，财务审核，反财务审核，确认
        /// <summary>
        /// 批量操作费用 - 作废，财务审核，反财务审核，确认
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="vasChargeId"></param>
        /// <param name="Flag"></param>
        public void SetVasCharge(IWmsWorkContext unity, string vasChargeId, int Flag)
        {
            // The unit of work comes from the same container as the repositories, so one commit
            // stores both the status and the date change.
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var vasChargeCrud = unity.Resolve<CrudRepository<vas_charge>>();

            // Flag is written as the new status; an unknown charge id makes GetByID return nothing
            // and throws here.
            vasChargeCrud.GetByID(vasChargeId).VAS_CHARGE_STATUS = Flag;

            var vasStatusCrud = unity.CR(_vasChargeStatusCrud);


            // Takes the first status record for this charge whose STATUS equals Flag and stamps it
            // with local time. With no such record, indexing [0] throws and nothing is committed.
            vasStatusCrud.GetByQuery(a => a.VAS_CHARGE_ID == vasChargeId && a.STATUS == Flag).ToList()[0]
                .EXECUTE_B_DATE = System.DateTime.Now;

            // Single commit for the status change and the execution date.
            unitOfWork.Commit(true);

        }

        #endregion
        #endregion
        #region 应付绝大多数操作
                    #region 待执行的赋值
                        #region 执行人赋值
                        #endregion
                    #endregion


        #endregion
    }
}
