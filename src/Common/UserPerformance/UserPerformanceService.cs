/*
 * Records each user's share of the work for one operation. Record first removes duplicate user IDs
 * and loads those users from the role-management client, filtered by the logged-in user's TTID; if
 * any ID is not found, the call is rejected. It then looks up the SKU and its rule through the
 * owner cache and splits the quantity evenly across the users found. One user_performance_data row
 * is built per user, all sharing one timestamp and price, and every row goes to the unit of work
 * in a single insert.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataExchange;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.TreeStructure;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common.CommonModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.UserPerformance
{
    public class UserPerformanceService : IUserPerformanceService
    {
        EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWork;
        CacheOwnerInfo ownerInfo;
        public UserPerformanceService(EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWork,CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;
            this.unitOfWork = unitOfWork;
        }
        public void Record(List<string> userIds, string workOrderId, string externalOrderId,string ownerId,string skuId, string createMode, string workType, string operationDeviceType, decimal qty)
        {
            // Duplicates are removed first so that both the count check in CheckUserIdExists and
            // the per-user split count each person once.
            userIds = userIds.Distinct().ToList();
            var userInfos = GetUserInfoList(userIds);
            CheckUserIdExists(userIds, userInfos);
            var sku = ownerInfo.GetSku(ownerId, skuId, false);
            var skurule = ownerInfo.GetSkuRule(ownerId, skuId);
            // The price stays 0 when there is no SKU rule or the rule has no OPERATION_PRICE.
            decimal price = 0;
            if (skurule != null)
            {
                price = skurule.OPERATION_PRICE.GetValueOrDefault();
            }
           // Each user's share is rounded to three decimals using Math.Round's default
           // midpoint-to-even rule. For qty 10 and 3 users, each row gets 3.333, so the shares
           // total 9.999 while ORIGINAL_QTY keeps the full 10.
           var WORK_QTY= Math.Round(qty / userInfos.Count, 3);
           // The time is read once, so every row from this call has the same local WORK_DATE.
           // WORK_MONTH holds only the month number, 1 to 12, with no year.
           var WORK_DATE = DateTime.Now;
           var WORK_MONTH = WORK_DATE.Month.ToString();
            var baseService = new BaseService();
            List<user_performance_data> dataList = new List<user_performance_data>();
            foreach (var userInfo in userInfos)
            {
                var perData = new user_performance_data()
                {
                    SKU_ID = skuId,
                    SKU_NAME = sku?.SKU_NAME,
                    GUID = CommonMethod.GenerateGUID(),
                    WORK_ORDER_ID = workOrderId,
                    OPERATION_DEVICE_TYPE = operationDeviceType,
                    STATUS = "10",
                    CREATE_MODE = createMode,
                    EXTERNAL_ORDER_ID = externalOrderId,
                    OPERATION_PRICE = price,
                    FROM_CODE = CommonMethod.GenerateGUID(),
                    ORIGINAL_QTY = qty,
                    WORK_QTY = WORK_QTY,
                    USER_ID = userInfo.UserID,
                    USER_NAME = userInfo.UserName,
                    WORK_TYPE_SC = workType,
                    WORK_DATE= WORK_DATE,
                    WORK_MONTH= WORK_MONTH
                };
                baseService.AutoFillModelData(perData);
                dataList.Add(perData);
            }
            unitOfWork.Insert(dataList);


          
        }

      
        private void CheckUserIdExists(List<string> userIds, List<DTOQueryUserInfo> userInfos)
        {
            // Because userIds is already distinct, getting back fewer users than requested means
            // at least one ID was not found. The message lists the requested IDs that are missing
            // from the result.
            if (userIds.Count > userInfos.Count)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                    string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("用户[{0}]不存在"),
                     userIds.Except(userInfos.Select(n => n.UserID)).ToList().Plain(null, ",")
                    ));
            }
        }

        List<DTOQueryUserInfo> GetUserInfoList(List<string> userIds)
        {
            DTO_LOGIN_USER_INFO loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var parameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters()
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 200,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 10,
                },
            };
            // This replaces the page size of 200 set above, so the whole requested ID set comes
            // back on the single page 1.
            parameters.PageInfo.PageSize = 99999;
            // The lookup is limited to users with the logged-in user's TTID, so IDs outside that
            // TTID are reported as missing.
            parameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TTID",
                Method = QueryMethod.Equal,
                Value = loginUser.TTID,
            });
            parameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "UserID",
                Method = QueryMethod.In,
                Value = userIds,
            });
            List<DTOQueryUserInfo> users = SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetUsers(parameters);
            return users;
        }


    }
}
