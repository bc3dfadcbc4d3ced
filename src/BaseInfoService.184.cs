/*
 * Turns WCS weighing records into DPS shipping data, checks user IDs against the role-management
 * service, and records user performance. GetShippingPackDetailToDps runs one packing-detail search
 * per WCS record and pools the rows. It then loads orders, packing rows, SKUs and order details in
 * batches and joins them in memory into Datas and SkuDetail objects. ProhibitCommit and
 * ResetCommit toggle the shared isCommit flag, which InsertUserPerformance reads to decide whether
 * to commit its unit of work.
 */
using Autofac;
using FluentFTP;
using Microsoft.EntityFrameworkCore.Storage;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CoreEx;
using Quantum.FrameWorkCore.CoreEx.Message;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CrudExtension;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.LogHandler;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomerAdded;
using SCM.WMS7.DTO.CustomerAdded.Param;
using SCM.WMS7.DTO.CustomerAdded.Result;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Condition;
using SCM.WMS7.DTO.WebForm;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ExcelHelper;
using SCM.WMS7.Proxy.ExternalProxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomerAdded.Param;
using SCM.WMS7.Service.CustomerAdded.Result;
using SCM.WMS7.Service.Ftp;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Lpn;
using SCM.WMS7.Service.Lpn.Bl;
using SCM.WMS7.Service.Lpn.Dl;
using SCM.WMS7.Service.Site;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Wcs;
using SCM.WMS7.Service.WH;
using SCM.WMS7.Service.Zh;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        ///  解析DPS 获取出货作业明细
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public List<Datas> GetShippingPackDetailToDps(List<WCSDetail> detail)
        {
            // Pools the completed-carton rows of every WCS record so that the later lookups run
            // once over all of them.
            List<VPackingDetailListQueryDTO> list = new List<VPackingDetailListQueryDTO>();
            IShippingPackingService pack = unity.Resolve<IShippingPackingService>();
            unity.Resolve<CrudRepository<v_shipping_list>>();
            foreach (var v in detail)
            {
                // Builds a fresh search for each WCS record so that conditions from one record
                // never carry into the next.
                SearchParameters param = new SearchParameters()
                {

                    PageInfo = new PageInfo()
                    {
                        CurrentPage = 1,
                        IsPaging = true,
                        PageSize = 200,
                        SortDirection = "",
                        SortField = "",
                        TotalCount = 10
                    }
                };
                // Raises the page size from 200 to 99999 so that a single page holds every
                // matching row.
                param.PageInfo.PageSize = 99999;
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CARTON_STATUS",
                    Method = QueryMethod.Equal,
                    Value = CartonStatus.Complete
                });
                // Matches the packing row's SPD_UDF1 against the record's machine code.
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SPD_UDF1",
                    Method = QueryMethod.Equal,
                    Value = v.Mach_Code
                });
                // The two REVIEW_DATE conditions form an inclusive window from start to end weight
                // date. Nullable .Value throws InvalidOperationException if either date is null.
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "REVIEW_DATE",
                    Method = QueryMethod.GreaterThanOrEqual,
                    Value = v.Start_Weight_Date.Value
                });
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "REVIEW_DATE",
                    Method = QueryMethod.LessThanOrEqual,
                    Value = v.End_Weight_Date.Value
                });
                var res = pack.SearchPackingDetailList(param);

                // A null or empty result adds nothing. Rows from different records are appended as
                // they come, with no de-duplication.
                if (res != null && res.Count() > 0)
                {
                    list.AddRange(res);
                }
            }
            // With no rows there is nothing to join, so the batch queries below are skipped.
            if (list.Count == 0)
            {
                return new List<Datas>();
            }
            // Each table is loaded once with Contains filters and joined in memory, instead of
            // being queried once per carton.
            var crud = unity.Resolve<CrudRepositoryBase>();
            var ids = list.Select(r => r.SHIPPING_ORDER_ID).Distinct();
            List<shipping_order> orders = crud.GetByQuery<shipping_order>(r => ids.Contains(r.SHIPPING_ORDER_ID), true, false);
            List<shipping_udf> orderUdfs = crud.GetByQuery<shipping_udf>(r => ids.Contains(r.SHIPPING_ORDER_ID), true, false);
            var packIds = list.Select(r => r.SHIPPING_PACKING_ID).Distinct();
            var cartonNos = list.Select(r => r.CARTON_NO).Distinct();
            // Packing IDs and carton numbers are filtered on their own, so rows for pairs not in
            // the list may load. The exact pair is matched later in the Detail Where clause.
            List<shipping_packing_detail> packDetailList = crud.GetByQuery<shipping_packing_detail>(r => packIds.Contains(r.SHIPPING_PACKING_ID) && cartonNos.Contains(r.CARTON_NO), true, false);
            List<shipping_packing_detail_list> packDetailSkuList = crud.GetByQuery<shipping_packing_detail_list>(r => packIds.Contains(r.SHIPPING_PACKING_ID) && cartonNos.Contains(r.CARTON_NO), true, false);
            var skuIds = packDetailSkuList.Select(r => r.SKU_ID).Distinct();
            var ownerIds = packDetailSkuList.Select(r => r.OWNER_ID).Distinct();
            // SKU and owner IDs are likewise filtered on their own. FirstOrDefault below picks the
            // row with the exact owner and SKU.
            List<sku> skus = crud.GetByQuery<sku>(r => skuIds.Contains(r.SKU_ID) && ownerIds.Contains(r.OWNER_ID), true, false);
            List<sku_udf> skuUdfs = crud.GetByQuery<sku_udf>(r => skuIds.Contains(r.SKU_ID) && ownerIds.Contains(r.OWNER_ID), true, false);
            List<shipping_order_detail> orderDetails = crud.GetByQuery<shipping_order_detail>(r => ids.Contains(r.SHIPPING_ORDER_ID) && ownerIds.Contains(r.OWNER_ID) && skuIds.Contains(r.SKU_ID), true, false);
            // Builds one Datas per pooled row. Theory_Weight uses CARTON_WEIGHT unless it is null
            // or 0, and then falls back to THEORY_WEIGHT or 0. For example, carton 0 with theory
            // 3.5 gives 3.5, and carton 4.2 gives 4.2.
            return list.Select(l => new Datas
            {
                Carton_No = l.CARTON_NO,
                Customer_Id = l.CUSTOMER_ID,
                Customer_Name = l.CUSTOMER_NAME,
                Theory_Weight = (l.CARTON_WEIGHT == null || l.CARTON_WEIGHT == 0) ? (l.THEORY_WEIGHT == null ? 0 : l.THEORY_WEIGHT.Value) : l.CARTON_WEIGHT.Value,
                Detail = packDetailSkuList.Where(r => r.SHIPPING_PACKING_ID == l.SHIPPING_PACKING_ID && r.CARTON_NO == l.CARTON_NO).Select(r =>
                {
                    // sku may be null when no SKU row matches. Barcode and Sku_Name2 are then null
                    // and Gross_Wgt is 0.
                    var sku = skus.FirstOrDefault(a => a.OWNER_ID == r.OWNER_ID && a.SKU_ID == r.SKU_ID);
                    // Order detail is matched on the carton's order, owner and SKU, so the unit
                    // price comes from that order's own detail row.
                    var orderDetail = orderDetails.FirstOrDefault(a => a.SHIPPING_ORDER_ID == l.SHIPPING_ORDER_ID && a.OWNER_ID == r.OWNER_ID && a.SKU_ID == r.SKU_ID);
                    // Total_Price is packing qty times unit price, with each missing value counted
                    // as 0. For example, 3 at 12.5 gives 37.5, and a row with no matching order
                    // detail gives 0.
                    return new SkuDetail
                    {
                        So_Id = orders.FirstOrDefault(a => a.SHIPPING_ORDER_ID == l.SHIPPING_ORDER_ID)?.SO_ID,
                        External_Order_Id = packDetailList.FirstOrDefault(a => a.SHIPPING_ORDER_ID == l.SHIPPING_ORDER_ID && a.CARTON_NO == l.CARTON_NO)?.EXTERNAL_ORDER_ID,
                        Barcode = sku?.SKU_ID,
                        Sku_Udf1 = skuUdfs.FirstOrDefault(a => a.OWNER_ID == r.OWNER_ID && a.SKU_ID == r.SKU_ID)?.SKU_UDF1,
                        Sku_Name2 = sku?.SKU_NAME2,
                        Packing_Qty = r.PACKING_QTY ?? 0,
                        Unit_Price = (orderDetail?.UNIT_PRICE ?? 0),
                        Total_Price = (r.PACKING_QTY ?? 0) * (orderDetail?.UNIT_PRICE ?? 0),
                        Gross_Wgt = sku?.GROSS_WGT ?? 0,
                        Remark = orderUdfs.FirstOrDefault(a => a.SHIPPING_ORDER_ID == l.SHIPPING_ORDER_ID)?.SO_REMARK
                    };
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// 校验是否存在列表下的所有用户
        /// </summary>
        /// <param name="userids"></param>
        /// <returns></returns>
        public bool JudgeUserIDS(List<string> userids, ref List<DTOQueryUserInfo> userinfoList)
        {
            // A null or empty list returns true and leaves userinfoList as the caller passed it.
            if (userids != null && userids.Count > 0)
            {
                //去重处理
                userids = userids.Distinct().ToList();

                // Limits the lookup to users with the logged-in user's TTID.
                var loginUser = UserContext.GetLoginUser();
                var param = new SearchParameters
                {
                    PageInfo = new PageInfo
                    {
                        CurrentPage = 1,
                        IsPaging = true,
                        PageSize = 200,
                        SortDirection = "",
                        SortField = "",
                        TotalCount = 10
                    }
                };
                // Raises the page size so that one page returns all the requested users.
                param.PageInfo.PageSize = 99999;
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "TTID",
                    Method = QueryMethod.Equal,
                    Value = loginUser.TTID
                });
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "UserID",
                    Method = QueryMethod.In,
                    Value = userids.ToArray()
                });

                // userinfoList is overwritten through ref even when the method then returns false,
                // so the caller receives the users that were found.
                userinfoList = SCMRoleManageClinet.GetInstance().GetUsers(param);
                // Compares against the de-duplicated count. For example, ["a","a","b"] becomes 2
                // IDs, and 2 returned users pass.
                if (userinfoList.Count != userids.Count)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Sets isCommit to false so that InsertUserPerformance stages its rows without committing
        /// them.
        /// </summary>
        public void ProhibitCommit()
        {
            isCommit = false;
        }
        /// <summary>
        /// Sets isCommit back to true, which restores committing at once in InsertUserPerformance.
        /// </summary>
        public void ResetCommit()
        {
            isCommit = true;
        }

        /// <summary>
        /// 记录用户绩效: one performance row per user, each with an even share of qty at the item's
        /// operation price (UserPerformanceService.Record); saved at once unless ProhibitCommit was
        /// called.
        /// </summary>
        public void InsertUserPerformance(List<DTOQueryUserInfo> users, string workOrderId, string externalOrderId, string ownerId, string skuId, string createMode, string workType, string operationDeviceType, decimal qty, IWmsWorkContext unity)
        {
            // The unity parameter shadows the class member, so the unit of work and the owner
            // cache come from the context the caller passes in.
            var unitOfWork = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            new SCM.WMS7.Service.Common.UserPerformance.UserPerformanceService(unitOfWork, unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>())
                .Record(users.Select(u => u.UserID).ToList(), workOrderId, externalOrderId, ownerId, skuId, createMode, workType, operationDeviceType, qty);
            // When commits are prohibited, the staged rows stay in this unit of work until it is
            // committed elsewhere.
            if (isCommit)
            {
                unitOfWork.Commit();
            }
        }
    }
}
