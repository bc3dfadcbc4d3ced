/*
 * Serves warehouse RF and web API calls: it records loading equipment for each shipping order of a
 * waybill, generates LPN ids, and runs paged lookups of LPN details and location convergence. It
 * also claims packing checks, purges stale replenishment rows, updates loading details with
 * automatic completion, cancels pick-task distribution in batches, pushes RF messages and reads
 * inventory count data. Most methods resolve repositories and services from this.unity on each
 * call and hand the work to them; OperationLog commits through the shared _unitofWork.
 * CheckShippingPacking and DeleteSkuReplenishment instead resolve their own unit of work from a
 * warehouse config or a context passed in. Failures are reported differently per method: some
 * throw BusinessException, some return result objects with flags or codes, and some only log and
 * carry on.
 */
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO.DTO;
using SCM.Cloud.DTO.DTO.P16BitCode;
using SCM.Configration.DTO.DTO.TemplateManagement;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.ImportDTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PrintOutput.Command;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Implement;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.TransferPutAway;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 保存装车详情
        /// </summary>
        /// <param name="waybillNo">运单号</param>
        /// <param name="driverName">司机姓名</param>
        /// <param name="equipmentNo">运输工具编码</param>
        public void SaveShippingEquipmentDetail(string equipmentNo, string driverName, string waybillNo)
        {
            var equipmentDetailService = this.unity.Resolve<IShippingService>();
            var crud = this.unity.Resolve<CrudRepositoryBase>();
            var order = new ShippingEquipmentDetailEditDTO();

            // One waybill can map to several shipping orders, and each of them gets its own
            // equipment detail save below.
            var childShippingOrderList = crud.GetByQuery<shipping_order>(s => s.WAYBILL_NO == waybillNo);//装车任务
            if (childShippingOrderList == null || !childShippingOrderList.Any())
            {
                // When no shipping order carries the waybill number, nothing is saved and the
                // caller gets a business error.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("WebApiService_000395"), waybillNo));//"该运单号：'{0}'没有找到配载任务！"                
            }
            List<string> orderIds = childShippingOrderList.Select(p => p.SHIPPING_ORDER_ID).ToList();
            // Existing details for all matched orders are loaded in one query and then matched to
            // each order in memory.
            var detailSaved = crud.GetByQuery<shipping_equipment_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID));
            foreach (var item in orderIds)
            {
                order = new ShippingEquipmentDetailEditDTO();
                var shippingEquipmentDetail = detailSaved?.OrderBy(o => o.LINE_ID)?.FirstOrDefault(s => s.SHIPPING_ORDER_ID == item);
                if (shippingEquipmentDetail != null)
                {
                    WmsAutoMapper.Mapper.Map(shippingEquipmentDetail, order);
                }
                order.EQUIPMENT_NO = equipmentNo;
                order.DRIVER_NAME = driverName;
                order.SHIPPING_ORDER_ID = item;
                equipmentDetailService.SaveShippingEquipmentDetail(order);
            }
        }

        /// <summary>
        /// 操作日志
        /// </summary>
        private void OperationLog(List<string> Ids, string operationStatus, string operationName, string operationLog, string operationPar, string operationType = "SHIPPING_ORDER", bool isCommit = true)
        {
            try
            {
                // Writes the entries through the shipping operation service for the current
                // warehouse. The shared unit of work is committed only when isCommit is true, so
                // callers can fold the log into their own later commit.
                IShippingOperationService service = this.unity.Resolve<IShippingOperationService>();
                service.AddOperationInfoNew(Ids, operationStatus, operationName, operationLog, operationPar, operationType, CommonMethod.GetWhGid(unity));
                service.InsertOperation();
                if (isCommit)
                {
                    _unitofWork.Commit(true);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including one from the commit, is logged at debug level and
                // swallowed, so the caller's operation goes on.
                LogEx.LogDebug(ex.Message);
            }
        }
        #region RF
        /// <summary>
        /// 生成LPNID
        /// </summary>
        /// <returns></returns>
        public string GenerateLpnId()
        {
            NextNumGenService serviceLoction = this.unity.Resolve<NextNumGenService>();
            // Asks the "LPN_ID" sequence of the current warehouse for exactly one number; any
            // other count is treated as a failure.
            List<string> nums = serviceLoction.GenNextNumStr("LPN_ID", 1, null, CommonMethod.GetWh(unity));
            if (nums.Count != 1)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WebApiService_000045"));//生成装配号失败！
            }
            return nums[0];
        }
        /// <summary>
        /// 查询Lpndetail
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<LpnDetailQueryDTO> GetLPNDetail(SearchParameters searchParameters)
        {
            // A null argument is replaced by a default SearchParameters, so the query still runs
            // instead of failing.
            if (searchParameters == null)
            {
                searchParameters = new SearchParameters();
            }
            var lpnDetailList = this.unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<lpn_detail>>().GetByPage(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<lpn_detail>, List<LpnDetailQueryDTO>>(lpnDetailList);
        }
        /// <summary>
        /// 货位汇聚查询
        /// </summary>
        /// <returns></returns>
        public List<LocationConvergeQueryDTO> GetLocationConvergeList(
            SearchParameters search, RuleSetOrderFilterDTO orderFilter)
        {
            // Unlike GetLPNDetail, a null search returns an empty list without querying.
            if (search == null)
            {
                return new List<LocationConvergeQueryDTO>();
            }

            var result = this.unity.Resolve<CrudRepository<location_converge>>().GetByPage(search).ToList();

            // Rule-set filtering runs only when rows exist and a filter is given. Its return value
            // is not used, so the mapped output is whatever the result list holds after the call.
            if (result.Count > 0 && orderFilter != null)
            {
                this.unity.Resolve<ILocationConvergeService>().RuleSetFilter(result, orderFilter);
            }

            return WmsAutoMapper.Mapper.Map<List<location_converge>, List<LocationConvergeQueryDTO>>(result);
        }
        #endregion
        public WebApiResult CheckShippingPacking(string mianNo, RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // The container comes from the warehouse config passed in, not from this.unity, so the
            // repository and unit of work below work against that warehouse; wh is passed by ref
            // and may be replaced.
            IWmsWorkContext unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var irepos = unity.Resolve<CrudRepository<shipping_packing_detail>>();
            DTO_LOGIN_USER_INFO login = UserContext.GetLoginUser();
            DateTime date = DateTime.Now;
            if (string.IsNullOrEmpty(mianNo))
            {
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("WebApiService_000400"),//面单号为空
                };
            }
            // Only the first packing record for the waybill is read or changed.
            var shipping_packing = irepos.GetByQuery(x => x.WAYBILL_NO == mianNo);
            if (shipping_packing == null || !shipping_packing.Any())
            {
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("WebApiService_000401"),//没有找到相关的配货单
                };
            }
            // Claiming rules: with no packer, the current user becomes the packer and the pack
            // date is set. A different packer makes the call return "N" with that packer's id
            // appended. If the same user checks again, only the pack date is refreshed.
            if (string.IsNullOrEmpty(shipping_packing[0].PACKER))
            {
                shipping_packing[0].PACKER = login.UserID;
                shipping_packing[0].PACK_DATE = date;
                irepos.Update(shipping_packing[0]);
                unitOfWork.Commit(true);
            }
            else if (shipping_packing[0].PACKER != login.UserID)
            {
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("WebApiService_000402") + "：" + shipping_packing[0].PACKER
                };
            }
            else
            {
                shipping_packing[0].PACK_DATE = date;
                irepos.Update(shipping_packing[0]);
                unitOfWork.Commit(true);
            }
            // On success DATA_JSON carries the waybill, user and time in yyyy-MM-dd HH:mm:ss,
            // while ERROR_MSG holds a readable confirmation with a differently formatted time.
            var item = new
            {
                wayBillNo = mianNo,
                checkUser = login.UserID,
                checkTime = date.ToString("yyyy-MM-dd HH:mm:ss")
            };
            return new WebApiResult()
            {
                EXEC_RESULT = "Y",
                DATA_JSON = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(item),
                ERROR_MSG = string.Format(C.R("WebApiService_000403"), mianNo, login.UserID, date.ToString("yyyy / MM / dd HH: mm:ss"))
            };
        }
        /// <summary>
        /// 删除补货表
        /// </summary>
        /// <param name="_unity"></param>
        public void DeleteSkuReplenishment(IWmsWorkContext _unity, int days)
        {
            UnitOfWork<scmwmsContext> _unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<sku_replenishment> repo = _unity.Resolve<CrudRepository<sku_replenishment>>();
            CrudRepository<vinv_sku> repoSku = _unity.Resolve<CrudRepository<vinv_sku>>();
            CrudRepository<inv_trans> repoTrans = _unity.Resolve<CrudRepository<inv_trans>>();
            List<string> ownerSkuList = new List<string>();
            // Rows are read 2000 at a time, sorted by CREATED_DATE. Only the first request asks
            // for the total count, which GetTotalPage needs; for example, 4500 rows give 3 pages.
            var search = new SearchParameters()
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                {
                    CurrentPage = 1,
                    PageSize = 2000,
                    SortField = "CREATED_DATE",
                    IsGetTotalCount = true
                }
            };
            // Each owner/SKU pair becomes the key "OWNER_ID,SKU_ID". GroupBy makes keys distinct
            // within a page, and the Contains check below skips pairs already seen on earlier
            // pages.
            repo.GetByPage(search, "", true).GroupBy(x => x.OWNER_ID + "," + x.SKU_ID).ForEach(data =>
            {
                ownerSkuList.Add(data.Key);
            });
            var totalpage = search.PageInfo.GetTotalPage();
            if (totalpage > 1)
            {
                for (int i = 2; i <= totalpage; i++)
                {
                    search.PageInfo.CurrentPage = i;
                    search.PageInfo.IsGetTotalCount = false;
                    repo.GetByPage(search).GroupBy(x => x.OWNER_ID + "," + x.SKU_ID).ForEach(data =>
                    {
                        if (!ownerSkuList.Contains(data.Key))
                        {
                            ownerSkuList.Add(data.Key);
                        }
                    });
                }
            }
            if (ownerSkuList.Any())
            {
                try
                {
                    foreach (var item in ownerSkuList)
                    {
                        // The key is split back into owner and SKU ids, and the pair is used as
                        // the key for the inventory view lookup.
                        var id = item.Split(',');//拿到id
                        var Owner_Sku = repoSku.GetByID(id);
                        if (Owner_Sku != null)//判断库存量
                        {
                            // Only pairs whose inventory quantity is exactly zero are candidates;
                            // pairs missing from the view are kept.
                            if (Owner_Sku.INV_QTY == 0)//没有库存 
                            {
                                // The age comes from the newest inventory transaction for the
                                // pair; a pair with no transaction is kept.
                                inv_trans inv_Trans = repoTrans.GetByQuery(x => x.OWNER_ID == Owner_Sku.OWNER_ID && x.SKU_ID == Owner_Sku.SKU_ID).OrderByDescending(x => x.TRANS_DATE).FirstOrDefault();
                                if (inv_Trans != null)
                                {
                                    var nowDate = DateTime.Today;
                                    // Whole days between today and the date of the last
                                    // transaction. With days = 30, a transaction 31 days ago gives
                                    // 31 > 30 and the rows are deleted, while one exactly 30 days
                                    // ago is kept. A null TRANS_DATE becomes DateTime.MinValue,
                                    // which gives a very large count.
                                    var intDay = nowDate.Subtract(inv_Trans.TRANS_DATE.GetValueOrDefault().Date).Days;
                                    if (intDay > days)
                                    {//删除
                                        repo.Delete(x => x.OWNER_ID == Owner_Sku.OWNER_ID && x.SKU_ID == Owner_Sku.SKU_ID);
                                        LogEx.LogInfo(string.Format(C.R("WebApiService_000404"), Owner_Sku.OWNER_ID, Owner_Sku.SKU_ID));
                                    }
                                }
                            }
                        }
                    }
                    // All deletions are committed once after the loop. An exception skips this
                    // commit and is logged, not rethrown.
                    _unitOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiService_000405"), ex.Message));
                    LogEx.LogError(ex);
                }
            }
            else
            {
                LogEx.LogInfo(C.R("WebApiService_000406"));
            }
        }

        /// <summary>
        /// 更新装卸车明细作业状态
        /// </summary>
        public void UpdateLoadDetailAndAutoCompleted(List<LoadOrderDetailQueryDTO> operationDetails)
        {
            var service = this.unity.Resolve<LoadOrderService>();
            // The detail update and the automatic completion share one database transaction, so
            // both persist or both roll back.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    service.UpdateLoadDetail(operationDetails);
                    //自动完成装误
                    if (service.IsAllLoaded)
                    {
                        service.LoadCompleted();
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 一次取消多个任务
        /// </summary>
        /// <param name="taskIds"></param>
        public List<SyncResult> CancelDistribute(List<string> taskIds)
        {
            var result = new List<SyncResult>();
            #region 校验
            if (taskIds == null || taskIds.Count == 0)
            {
                return result;
            }
            #endregion
            var crud = this.unity.Resolve<CrudRepositoryBase>();
            var taskService = this.unity.Resolve<IWavePickTaskService>();
            // Only ids that match an existing task are processed; unknown ids get no entry in the
            // result.
            var tasks = crud.GetByQuery<wave_pick_task>(w => taskIds.Contains(w.TASK_ID));
            foreach (var task in tasks)
            {
                // Each task is cancelled on its own. A failure is recorded as "N" with the
                // exception message and does not stop the remaining tasks.
                try
                {
                    taskService.CancelDistribute(task.TASK_ID); result.Add(new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = task.TASK_ID
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA_ID = task.TASK_ID
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// rf消息推送
        /// </summary>
        /// <param name="PersonMsgs"></param>
        public void PushRFMessage(List<SCM.Message.DTO.MsgDTO.DTOInsertPersonMsg> PersonMsgs)
        {
            if (PersonMsgs == null || !PersonMsgs.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WebApiService_000427"));//消息内容不能为空！
            }
            string userId = UserContext.GetLoginUser().UserID;
            string gId = Guid.NewGuid().ToString("N");
            foreach (var item in PersonMsgs)
            {
                // Missing fields get defaults: a new GUID, system flag "Y", unread, not pushed,
                // the current time, a resource text as sender, and the current user as recipient.
                // Values the caller supplied are left as they are.
                if (string.IsNullOrEmpty(item.GUID))
                {
                    item.GUID = Guid.NewGuid().ToString("N");
                }

                if (string.IsNullOrEmpty(item.IS_SYS))
                {
                    item.IS_SYS = "Y";
                }
                if (string.IsNullOrEmpty(item.IS_READ))
                {
                    item.IS_READ = "N";
                }
                if (string.IsNullOrEmpty(item.IS_PUSHED))
                {
                    item.IS_PUSHED = "N";
                }
                if (!item.CREATED_DATE.HasValue)
                {
                    item.CREATED_DATE = DateTime.Now;
                }
                if (string.IsNullOrEmpty(item.M_FROM))
                {
                    item.M_FROM = C.R("WebApiService_000029");
                }
                if (string.IsNullOrEmpty(item.M_TO))
                {
                    item.M_TO = userId;
                }
                // Messages are sent one by one; a send failure is only logged at debug level, so
                // the method returns normally even if every send fails.
                try
                {
                    SCMMessageClinet.GetInstance().InsertPersonMsgRF(item);
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }

            }
        }

        public ApiResult<InvCountRes> CheckInventory(SearchParameters request, bool isUpdateInventory = false)
        {
            // The result starts as success (code 0, flag true); an exception switches it to code
            // 99 with flag false.
            var result = new ApiResult<InvCountRes>() { resultCode = 0, flag = true };
            try
            {
                var data = this.unity.Resolve<InventoryService>().CheckInventory(request, isUpdateInventory);
                result.data = data;
            }
            catch (Exception ex)
            {
                // The fixed prefix and the exception message are joined first and passed to C.R as
                // one string.
                result.msg = C.R("RF盘点异常：" + ex.Message);
                result.resultCode = 99;
                result.flag = false;
            }
            return result;
        }

        public ApiResult<InvCountDetailQueryDTO> InvCountNextLoc(string invCountId, string loc)
        {
            // Here flag is set to true only after the service call succeeds; on failure the error
            // is logged and code 99 is returned.
            var result = new ApiResult<InvCountDetailQueryDTO>() { resultCode = 0 };
            try
            {
                var resultObj = this.unity.Resolve<InventoryService>().InvCountNextLoc(invCountId, loc);
                result.data = resultObj;
                result.flag = true;
                result.resultCode = 0;
            }
            catch (Exception ex)
            {
                LogEx.LogError("RF盘点货位异常", ex);
                result.msg = ex.Message;
                result.resultCode = 99;
                result.flag = false;
            }
            return result;
        }


        /// <summary>
        /// 获取盘点详情
        /// </summary>
        /// <param name="invcountId"></param>
        /// <param name="lineId"></param>
        /// <param name="isUpdateInventory"></param>
        /// <returns></returns>
        public InvCountDetailQueryDTO GetInvCountDetail(string invcountId, decimal lineId, bool isUpdateInventory = false)
        {
            // Looks up the single count line by count id and line number; null is returned when
            // none exists.
            var result = this.unity.Resolve<CrudRepositoryBase>().Get<inv_count_detail>(n => n.INVCOUNT_ID == invcountId
               && n.LINE_ID == lineId);
            if (null == result)
            {
                return null;
            }
            var queryResult = result.Map<inv_count_detail, InvCountDetailQueryDTO>();
            // Only when isUpdateInventory is set are the stored quantities replaced by live ones.
            if (isUpdateInventory)
            {
                this.SetCurrentTimeInvQty(this.unity.Resolve<DynamicInvRepository>(), queryResult);

            }
            return queryResult;
        }
        private void SetCurrentTimeInvQty(DynamicInvRepository invRepo, InvCountDetailQueryDTO d)
        {
            var Fileds = new List<string>() { "INV_QTY", "AVAILABLE_QTY", "SKU_NAME" };
            // SKU_NAME is requested along with the quantities, but only INV_QTY and AVAILABLE_QTY
            // are copied back onto the DTO.
            var qty = invRepo.SearchSummaryQty(d, Fileds.ToArray());
            d.INV_QTY = qty.INV_QTY;
            d.AVAILABLE_QTY = qty.AVAILABLE_QTY;
        }
    }
}
