/*
 * Serves a warehouse system's handheld and back-office calls. It covers SKU lookup with optional
 * DTO extensions, receipts by waybill, checks on SKU extend rows, pick-task progress figures,
 * sowing checks by pallet and wave, user task lists with SQL totals, locked container merging,
 * attachment saving and receipt arrival. Many methods read through the shared `repo` and resolve
 * helpers from `unity` on each call. In the pick-navigation path,
 * SearchPickAndDistributionPickInfos sorts pending pick lines by location order and picks one by
 * the skip settings. It then calls GetTaskSkuSummaryInfo for that order's and SKU's progress.
 * PickData is instance state, set only through SetPickData.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.QUARETOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORService : AppServiceBase
    {

        /// <summary>
        /// 拣货数据
        /// </summary>
        private List<shipping_pick_detail> PickData { get; set; }

        /// <summary>
        /// Looks up one SKU view row by owner and SKU, maps it to a query DTO, and lets named
        /// extensions add data to it when an extension string is given.
        /// </summary>
        public VSkuListQueryDTO GetSku(string ownerId, string skuId, string extension)
        {
            var skuModel = repo.Get<v_sku_list>(s => s.SKU_ID == skuId && s.OWNER_ID == ownerId);
            var skuQey = WmsAutoMapper.Mapper.Map<v_sku_list, VSkuListQueryDTO>(skuModel, new VSkuListQueryDTO());
            // Extensions run only when mapping produced a DTO, so a missing SKU skips them and the
            // result is returned as is.
            if (skuQey != null)
            {
                if (!string.IsNullOrEmpty(extension))
                {
                    var loader = new DTOExtensionDefaultFactory();
                    var extensions = loader.CreateInstance<VSkuListQueryDTO>(extension);
                    // All is used as a loop: the lambda always returns true, so All never stops
                    // early and every created extension runs Extend once on a one-item list
                    // holding this DTO.
                    extensions.All(a => { a.Extend(repo, new List<VSkuListQueryDTO>() { skuQey }); return true; });
                }
            }
            return skuQey;
        }

        /// <summary>
        /// Throws a BusinessException with the given message when data is null and does nothing
        /// otherwise.
        /// </summary>
        private void CheckDataExist(object data, string errMsg)
        {
            if (data == null)
            {
                throw new BusinessException(errMsg);
            }
        }

        public List<v_receipt_list> GetReceiptByWaybillNo(string waybillNo)
        {
            // Gathers distinct receipt IDs from appointment details whose equipment ID equals the
            // waybill number.
            var receiptIds = repo.GetQueryableByQuery<receipt_appointment_detail>(a => a.APPOINTMENT_EQUIPMENT_ID == waybillNo)
                .Select(s => s.RECEIPT_ID)
                .Distinct()
                .ToList();
            // No matching appointment gives null, not an empty list, so callers must check for
            // null.
            if (receiptIds.IsEmpty())
            {
                return null;
            }
            return repo.GetByQuery<v_receipt_list>(r => receiptIds.Contains(r.RECEIPT_ID), true, false);
        }

        /// <summary>
        /// Validates a batch of extend rows for one SKU before saving. Part codes (EXTEND_UDF11)
        /// must be unique within the batch and must not clash with stored rows of the same owner
        /// and SKU.
        /// </summary>
        public void CheckSaveSkuExtend(List<SkuExtendEditDTO> datas)
        {
            if (datas.IsEmpty())
            {
                return;
            }
            var codfes = datas.Select(s => s.EXTEND_UDF11).Distinct().ToList();
            // Duplicate check by count: codes A, B, A give 2 distinct against 3 rows, so it
            // throws. Two null codes also count as one value and throw.
            if (codfes.Count != datas.Count)
            {
                throw new BusinessException("存在重复的配件编码");
            }
            // Owner and SKU are taken from the first row only; the rest of the batch is assumed to
            // share them.
            var skuId = datas.First().SKU_ID;
            var ownerId = datas.First().OWNER_ID;
            var dataStr = "货主:" + ownerId + ",货品:" + skuId;
            var skuExtends = repo.GetQueryableByQuery<sku_extend>(a => a.SKU_ID == skuId && a.OWNER_ID == ownerId);
            // GUIDs of rows already stored. Excluding them below lets an edited row keep its own
            // code without clashing with itself.
            var guIds = datas.Select(s => s.GUID).RemoveNull().ToList();
            // Stored rows not in this batch whose code is also used in the batch; their codes go
            // into the error message.
            var exists = skuExtends.Where(w => !guIds.Contains(w.GUID) && codfes.Contains(w.EXTEND_UDF11)).Select(s => s.EXTEND_UDF11).ToList();
            if (!exists.IsEmpty())
            {
                throw new BusinessException(dataStr + ",配件编码:" + string.Join(",", exists) + "已存在");
            }
        }

        /// <summary>
        /// Builds per location, customer and SKU totals for a task, skipping cancelled lines.
        /// Grouping first includes status so the database does the sums.
        /// </summary>
        public List<object> GetTaskDetailPickInfo(string taskId)
        {
            var info = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != CommonStatus.Cancelled);
            var query = info.GroupBy(n => new { n.PICK_LOC, n.CUSTOMER_ID, n.SKU_ID, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.PICK_LOC,
                    n.Key.CUSTOMER_ID,
                    n.Key.SKU_ID,
                    n.Key.PICK_STATUS,
                    SKU_NAME = n.Min(m => m.SKU_NAME),
                    CUSTOMER_NAME = n.Min(m => m.CUSTOMER_NAME),
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                }).ToList();
            // Regrouped in memory without status. PickQty adds all statuses and PickedQty only
            // Picked: New 5 plus Picked 3 gives PickQty 8 and PickedQty 3.
            var taskSkuSummaryInfo = query
                .GroupBy(n => new { n.PICK_LOC, n.CUSTOMER_ID, n.SKU_ID })
                .Select(n => new
                {
                    n.Key.PICK_LOC,
                    n.Key.CUSTOMER_ID,
                    n.Key.SKU_ID,
                    SKU_NAME = n.First().SKU_NAME,
                    CUSTOMER_NAME = n.First().CUSTOMER_NAME,
                    PickQty = n.Sum(m => m.PICKED_QTY),
                    PickedQty = n.Where(m => m.PICK_STATUS == (decimal)OrderStatus.Picked).Sum(m => m.PICKED_QTY),
                });

            return taskSkuSummaryInfo.Cast<object>().ToList();
        }

        public List<string> GetTaskOrderIds(string taskId, bool? isOrderCancel)
        {
            // Distinct order IDs of the task's detail lines, sorted ascending.
            var orderIds = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId).Select(n => n.SHIPPING_ORDER_ID).Distinct().OrderBy(n => n).ToList();

            // With a flag, the list is replaced by those orders whose IS_CANCEL is Y (true) or N
            // (false). The new query has no OrderBy, so that list's order is what the query
            // returns.
            if (isOrderCancel != null)
            {
                var isCancel = isOrderCancel.Value ? "Y" : "N";
                orderIds = repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.IS_CANCEL == isCancel).Select(n => n.SHIPPING_ORDER_ID).ToList();
            }

            return orderIds;
        }

        public List<string> GetTaskSkuIds(string taskId)
        {
            // Distinct, sorted SKU IDs over all the task's detail lines, whatever their status.
            return repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId).Select(n => n.SKU_ID).Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Keeps only the dictionary's keys; the decimal values are dropped. Null input gives an
        /// empty list, so PickData is never null after this call.
        /// </summary>
        private void SetPickData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            if (processData != null)
            {
                this.PickData = processData.Keys.ToList();
            }
            else
            {
                this.PickData = new List<shipping_pick_detail>();
            }
        }

        /// <summary>
        /// Row type for pending pick lines grouped by order, location and SKU, built by
        /// SearchPickAndDistributionPickInfos.
        /// </summary>
        public class PickInfo : IsDataCompleted
        {
            public string SHIPPING_ORDER_ID { get; set; }
            public string PICK_LOC { get; set; }
            public string SKU_ID { get; set; }
            public string SKU_NAME { get; set; }
            public decimal? PICKED_QTY { get; set; }
            public bool IsCompleted { get; set; }
        }

        /// <summary>
        /// Returns the pick line at the position chosen by the skip settings among the task's New
        /// lines, plus progress figures for its order and SKU, or null.
        /// </summary>
        public object SearchPickAndDistributionPickInfos(string taskId, GoSkipSetting skipSetting)
        {
            var info = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS == (decimal?)OrderStatus.New, true);
            var query = info.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.PICK_LOC, n.SKU_ID })
                .Select(n => new PickInfo
                {
                    SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                    PICK_LOC = n.Key.PICK_LOC,
                    SKU_ID = n.Key.SKU_ID,
                    SKU_NAME = n.Min(m => m.SKU_NAME),
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                }).ToList();

            // No pending line means the task has nothing left to pick, so null is returned before
            // any location lookup.
            if (query.IsEmpty())
            {
                return null;
            }
            // Runs on the unsorted list with a factory for new PickInfo rows, before the location
            // sort below.
            query.FillCompletedItem((GoSkipSetting<string>)skipSetting, () => new PickInfo());
            var unity = this.unity;
            var cacheLoc = unity.Resolve<CacheLocationData>();
            var locIds = query.Select(x => x.PICK_LOC).Distinct().ToList();
            // IDs are registered with the location cache before GetLocations is asked for them.
            cacheLoc.RegisterIds(locIds);
            // Maps each location to its numeric logical order. PK_LOGICAL_LOC "12" gives 12, while
            // empty or non-numeric values such as "A3" give int.MaxValue, so those locations sort
            // after all numbered ones.
            var locOrder = cacheLoc.GetLocations(locIds).ToDictionary(n => n.LOC, n =>
             {
                 var num = 0;
                 if (!string.IsNullOrEmpty(n.PK_LOGICAL_LOC) && int.TryParse(n.PK_LOGICAL_LOC, out num))
                 {
                     return num;
                 }
                 return int.MaxValue;
             });
            // Sort keys in turn: logical location order, location code, SKU, then order ID. Equal
            // logical numbers fall back to the text of the location code.
            query = query.Sort<PickInfo, string>("PICK_LOC", locOrder).ThenBy(n => n.PICK_LOC)
                .ThenBy(n => n.SKU_ID)
                .ThenBy(n => n.SHIPPING_ORDER_ID).ToList();

            var curIndex = new GoSkipProcessor<PickInfo>().CalcSkipIndex(query, skipSetting);
            // An index outside the list, including a negative one, yields null instead of a row.
            if (curIndex >= 0 && curIndex < query.Count)
            {
                var info0 = query[curIndex];
                return new
                {
                    Info = info0,
                    SkuSummaryInfo = GetTaskSkuSummaryInfo(taskId, info0.SHIPPING_ORDER_ID, info0.SKU_ID),
                };
            }

            return null;
        }

        /// <summary>
        /// Builds progress figures for one order within one SKU of a task, and for the whole task,
        /// over non-cancelled lines.
        /// </summary>
        private object GetTaskSkuSummaryInfo(string taskId, string shippingOrderId, string skuId)
        {
            var query1 = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != CommonStatus.Cancelled && n.SKU_ID == skuId, true);

            // Status sums come from the database; the second grouping, by order only, happens in
            // memory so each order holds one entry per status.
            var order1PickInfo = query1
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.SHIPPING_ORDER_ID,
                    n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                }).ToList()
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new
                {
                    SHIPPING_ORDER_ID = n.Key,
                    PICK = n.ToList()
                }).ToList();

            // Same status sums as above but across all SKUs of the task, for the task-wide
            // figures.
            var query2 = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != CommonStatus.Cancelled, true);
            var order2PickInfo0 = query2
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.SHIPPING_ORDER_ID,
                    n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                }).ToList();

            var order2PickInfo = order2PickInfo0
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new
                {
                    SHIPPING_ORDER_ID = n.Key,
                    PICK = n.ToList()
                }).ToList();
            // An order counts as completed for this SKU when none of its status groups is New.
            var order1PickInfo1 = order1PickInfo.Where(n => !n.PICK.Any(m => m.PICK_STATUS == (decimal)OrderStatus.New)).ToList();

            // First throws if the order has no non-cancelled line for this SKU. From
            // SearchPickAndDistributionPickInfos the order comes from a New line of the same task
            // and SKU, so it is present.
            var curPickInfo1 = order1PickInfo.First(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            var cnt = order1PickInfo.Count;
            var completedCnt = order1PickInfo1.Select(n => n.SHIPPING_ORDER_ID).Count();
            var pickedQty = order1PickInfo.Sum(n => n.PICK.Sum(m => m.PICKED_QTY));
            var completedQty = order1PickInfo1.Sum(n => n.PICK.Sum(m => m.PICKED_QTY));
            var curQty = curPickInfo1.PICK.Sum(m => m.PICKED_QTY);
            // There is at most one Picked group per order, since grouping was by order and status.
            // New 2 plus Picked 3 gives CurQty 5 and CurPickedQty 3; with no Picked group the
            // value is 0.
            var curPickedQty = curPickInfo1.PICK.FirstOrDefault(n => n.PICK_STATUS == (decimal?)OrderStatus.Picked)?.PICKED_QTY ?? 0;
            return new
            {
                TaskCustomerCount = cnt,
                TaskCustomerCompletedCount = completedCnt,
                TaskQty = pickedQty,
                CompletedQty = completedQty,
                CurQty = curQty,
                CurPickedQty = curPickedQty,
                TaskOrderCount = order2PickInfo.Count,
                TaskOrderCompletedCount = order2PickInfo.Where(n => !n.PICK.Any(m => m.PICK_STATUS == (decimal)OrderStatus.New)).Select(n => n.SHIPPING_ORDER_ID).Count(),
                TaskTotalQty = order2PickInfo0.Sum(m => m.PICKED_QTY),
                TaskPickedQty = order2PickInfo0.Where(n => n.PICK_STATUS == (decimal)OrderStatus.Picked).Sum(m => m.PICKED_QTY),
            };
        }



        /// <summary>
        /// Gives quantities for one SKU at one location, plus SKU and quantity progress across the
        /// whole task, from one grouped query.
        /// </summary>
        private object GetTaskSkuLocSummaryInfo(string taskId, string skuId, string loc)
        {
            var query = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != CommonStatus.Cancelled, true);

            var locPickInfo0 = query
                .GroupBy(n => new { n.SKU_ID, n.PICK_LOC, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.SKU_ID,
                    n.Key.PICK_LOC,
                    n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                }).ToList();

            // Filtering happens in memory on the grouped rows, so the location figures and the
            // task figures share one database query.
            var locPickInfo = locPickInfo0
                .Where(n => n.SKU_ID == skuId && n.PICK_LOC == loc)
                .ToList();

            var skuPickInfo = locPickInfo0
                .GroupBy(n => n.SKU_ID)
                .Select(n => new
                {
                    SKU_ID = n.Key,
                    PICK = n.ToList()
                }).ToList();

            return new
            {
                TaskLocQty = locPickInfo.Sum(n => n.PICKED_QTY),
                TaskLocPickedQty = locPickInfo.Where(n => n.PICK_STATUS == (decimal)OrderStatus.Picked).Sum(n => n.PICKED_QTY),
                TaskSkuCount = skuPickInfo.Count,
                TaskSkuCompletedCount = skuPickInfo.Count(n => !n.PICK.Any(m => m.PICK_STATUS == (decimal)OrderStatus.New)),
                TaskQty = locPickInfo0.Sum(m => m.PICKED_QTY),
                TaskPickedQty = locPickInfo0.Where(n => n.PICK_STATUS == (decimal)OrderStatus.Picked).Sum(m => m.PICKED_QTY),
            };
        }

        /// <summary>
        /// 生成异常处理单编辑对象[异常处理完成]
        /// </summary>
        /// <param name="order"></param>
        /// <param name="processDesc"></param>
        /// <param name="processBy"></param>
        /// <returns></returns>
        public AbnormalWorkOrderEditDTO GenerateAbnormalWorkOrderEditDTO(abnormal_work_order order, string processDesc, string processBy)
        {
            // Copies the order into an edit DTO and stamps it as handled, with the case closed at
            // the current local time. The DTO is only built here, not saved.
            var edit = WmsAutoMapper.Mapper.Map<abnormal_work_order, AbnormalWorkOrderEditDTO>(order);
            edit.PROCESS_BY = Utility.GetLoginUser().UserID;
            edit.ACTUAL_PROCESS_DATE = DateTime.Now;
            edit.PROCESS_STATUS_SC = AbnormalProcessStatus.HasProcessed;
            edit.ABNORMAL_STATUS_SC = AbnormalStatus.CloseCase;
            edit.PROCESS_DESC = processDesc;
            edit.PROCESS_BY = processBy;
            return edit;
        }


        /// <summary>
        /// 保存附件
        /// </summary>
        /// <param name="relateKey"></param>
        /// <param name="relateId"></param>
        /// <param name="filePathStr"></param>
        public void SaveFile(string relateKey, string relateId, string filePathStr)
        {
            // The login user is read before the empty check, so it is fetched even when there are
            // no files.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            if (!string.IsNullOrEmpty(filePathStr))
            {
                // filePathStr is a comma-separated list and each entry becomes its own attachment
                // with a fresh GUID. The display name is relateKey plus the file's extension: "R1"
                // and "a/b.jpg" give "R1.jpg".
                foreach (var file in filePathStr.Split(',').ToList())
                {
                    var att = new AttachmentEditDTO()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        RELATED_KEY = relateKey,
                        RELATED_ID = relateId,
                        RELATED_TYPE = "720",
                        DISPLAY_NAME = relateKey + Path.GetExtension(file),
                        FILE_PATH = file,
                        TT_ID = user.TTID,
                        CREATED_BY = user.UserID,
                        CREATED_DATE = DateTime.Now,
                        DOMAIN_NAME = "PUBLIC",
                        RELATED_FROM_TO = "10",
                    };
                    // Each attachment is saved by a separate client call; this method does not
                    // undo earlier saves when a later one throws.
                    SCMConfigrationClinet.GetInstance().SaveAttachment(att);
                }
            }
        }

        #region EHSY定制接口

        /// <summary>
        ///获取收集过滤查询条件
        /// </summary>
        /// <returns></returns>
        public InvCountFilterQueryDTO GetInvCountFilterQuery()
        {
            // The filter is read from system setting SYS-QUARETOR-10002 in the cache, for no
            // particular owner; an empty setting gives an empty filter.
            return (InvCountFilterQueryDTO)CacheSysSetting.GetSettingValueDto<InvCountFilterQueryDTO>(unity, "SYS-QUARETOR-10002", null);
        }

        /// <summary>
        ///校验是否能作业
        /// </summary>
        /// <param name="waitToLpnId"></param>
        public void CheckToLpnIdCanSowing(string waitToLpnId, List<string> toLpnIds, bool isOrderRelatedWaveMustAllPicked)
        {
            // lpnIds is the same list object as toLpnIds, so the Add below also puts waitToLpnId
            // into the caller's list. A null toLpnIds throws there.
            var lpnIds = toLpnIds;
            var pickStatus = new[] { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped };
            lpnIds.Add(waitToLpnId);
            // Orders with lines on these pallets that are picked but not fully sown: picked
            // quantity above zero and sown quantity below it.
            var orderIds = repo.GetQueryableByQuery<shipping_pick_detail>(n =>
               lpnIds.Contains(n.TO_LPN_ID)
               && pickStatus.Contains(n.ORDER_STATUS_SC)
               && n.PICKED_QTY > 0
               && n.SOWING_QTY < n.PICKED_QTY
            )
            .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Nothing left to sow on these pallets, so there is nothing to check.
            if (orderIds.Count == 0)
            {
                return;
            }

            var waveIds = repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => n.WAVE_ID).Distinct().ToList();
            // Every such order must belong to a wave; one with an empty wave ID stops the
            // operation.
            if (waveIds.Any(n => string.IsNullOrEmpty(n)))
            {
                throw new BusinessException(string.Format(@"{0}[{1}]存在波次单为空的订单".R(), "TO_LPN_ID".R(), lpnIds.Plain()));
            }
            // All pallets involved, including the waiting one, must lead to a single wave.
            if (waveIds.Count > 1)
            {
                throw new BusinessException(string.Format(@"{0}[{1}]和当前至托盘不是相同波次单[{2}]".R(), "TO_LPN_ID".R(), waitToLpnId, waveIds.Plain()));
            }

            if (!isOrderRelatedWaveMustAllPicked)
            {
                return;
            }

            // If any open line on these pallets is of the DJ converge type (PICK_UDF1 equals its
            // description), the wave-completion check below is skipped.
            var djTypeName = LocConvergeType.DJ.GetDescription();
            if (repo.GetQueryableByQuery<shipping_pick_detail>(n =>
               lpnIds.Contains(n.TO_LPN_ID)
               && pickStatus.Contains(n.ORDER_STATUS_SC)
               && n.PICKED_QTY > 0
               && n.SOWING_QTY < n.PICKED_QTY
               && n.PICK_UDF1 == djTypeName
            ).Any())
            {
                return;
            }
            var waveId = waveIds.First();

            // The wave blocks sowing while any of its non-DJ tasks is in a status other than
            // Picked or Cancelled.
            var djType = LocConvergeType.DJ.Code();
            var pickCompletedStatus = new[] { WaveTaskStatus.Picked, WaveTaskStatus.Cancelled };
            if (repo.GetQueryableByQuery<wave_pick_task>(n =>
               n.WAVE_ID == waveId
               && n.PICK_TASK_TYPE != djType
               && !pickCompletedStatus.Contains(n.TASK_STATUS)
            ).Any())
            {
                throw new BusinessException(string.Format(@"{0}[{1}]有小件任务未拣货完成不允许播种".R(), "WAVE_ID".R(), waveId));
            }
        }

        /// <summary>
        /// True only when a task with this ID exists and its status is Picked.
        /// </summary>
        private bool IsTaskPickCompleted(string taskId)
        {
            return repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == taskId && n.TASK_STATUS == WaveTaskStatus.Picked).Any();
        }

        /// <summary>
        /// Returns a fixed hint text; the task ID does not change it.
        /// </summary>
        public string GetSignleSkuWaveStartPickHelpInfo(string taskId)
        {
            return "该任务拣货结束后可直接送至复核区";
        }



        #endregion

        /// <summary>
        /// 获取波次未完成的任务数据
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="userId"></param>
        /// <param name="operationMode"></param>
        /// <returns></returns>
        public List<object> GetUserTasks(string waveId, string userId, string operationMode)
        {
            IWavePickTaskService wavePickTaskService = unity.Resolve<IWavePickTaskService>();
            // The base query comes from the operation mode, and WAVE_ID is added as a condition
            // only when a wave is given.
            QueryModel queryModel = wavePickTaskService.GetOperationModeCondition(operationMode, true);
            if (!string.IsNullOrEmpty(waveId))
            {
                queryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Value = waveId });
            }
            var result = wavePickTaskService.GetUserTasks(userId, queryModel);
            if (result.Count>0)
            {
                var taskIds = result.Select(n => n.TASK_ID).ToArray();
                // One total row per task over non-cancelled details: distinct customers, orders
                // and SKUs, total quantity, and the quantity in Picked status.
                var taskTotalInfos = repo.SqlQuery<dynamic>("SELECT TASK_ID AS TaskId,"
                    + "COUNT(DISTINCT CUSTOMER_ID) AS CustomerCount,"
                    + "COUNT(DISTINCT SHIPPING_ORDER_ID) AS OrderCount,"
                    + "COUNT(DISTINCT SKU_ID) AS SkuCount,"
                    + "SUM(PICKED_QTY) AS TaskQty,"
                    + $"SUM(CASE WHEN PICK_STATUS='{OrderStatus.Picked}' THEN PICKED_QTY ELSE 0 END) AS PickedQty "
                    + "FROM WAVE_PICK_TASK_DETAIL "
                    + $"WHERE TASK_ID IN ('{CommonMethod.GetSqlIn(taskIds)}') AND PICK_STATUS != {CommonStatus.Cancelled} "
                    + "GROUP BY TASK_ID");

                // Code tables used to turn task status and type codes into display names.
                var sysStatus = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, unity);
                var sysType = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_TYPE, unity);

                // Each task's totals are found with First on the query result, which throws for a
                // task that has no non-cancelled detail line.
                return result.Select(n => new
                {
                    TaskId = n.TASK_ID,
                    WaveId = n.WAVE_ID,
                    PickArea = n.PICK_AREA,
                    TaskStatus = n.TASK_STATUS,
                    TaskStatusName = sysStatus.GetDetailName(n.TASK_STATUS),
                    PickTaskType = n.PICK_TASK_TYPE,
                    PickTaskTypeName = sysType.GetDetailName(n.PICK_TASK_TYPE),
                    CustomerCount = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).CustomerCount,
                    OrderCount = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).OrderCount,
                    SkuCount = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).SkuCount,
                    TaskQty = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).TaskQty,
                    PickedQty = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).PickedQty
                }).Cast<object>().ToList();
            }
            else
            {
                return new List<object>();
            }
        }

        /// <summary>
        /// 用于容器合箱
        /// </summary>
        /// <param name="fromContainerId"></param>
        /// <param name="toContainerId"></param>
        public void MergeContainer(string fromContainerId,string toContainerId) 
        {
            // The lock is keyed on the target container and set to the current warehouse, so
            // merges into the same target run one at a time. Disposal at the end of the using
            // block releases it.
            try
            {
                using (QuantumLockManagerProxy locker = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerMerge", toContainerId))
                {
                    locker.SetWhId(CommonMethod.GetWhGid(unity));
                    locker.Lock();

                    ShippingContainerMergeProcess shippingContainerMergeProcess = unity.Resolve<ShippingContainerMergeProcess>();
                    shippingContainerMergeProcess.Init(fromContainerId, toContainerId);
                    shippingContainerMergeProcess.MergeContainer();
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException(toContainerId + "合流失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 显示当前集装箱中，可以合箱到目标集装箱的集装箱
        /// </summary>
        /// <param name="fromContainerId"></param>
        /// <returns></returns>
        public List<string> GetSuggestContainerIds(string fromContainerId) 
        {
            // The merge process is set up with no target, so the suggestions depend only on the
            // source container.
            ShippingContainerMergeProcess shippingContainerMergeProcess = unity.Resolve<ShippingContainerMergeProcess>();
            shippingContainerMergeProcess.Init(fromContainerId, null);

            return shippingContainerMergeProcess.GetSuggestContainerIds();
        }

        /// <summary>
        /// 到货通知单自动上架
        /// </summary>
        /// <param name="waybillNos"></param>
        /// <param name="receiptIds"></param>
        private void ReceiptArrival(List<string> waybillNos, List<string> receiptIds)
        {
            ArrivalService arrivalService = unity.Resolve<ArrivalService>();
            EquipmentArrivalProcess equipmentArrivalProcess = unity.Resolve<EquipmentArrivalProcess>();
            // Runs arrival for each receipt, then equipment arrival for every given waybill
            // against that receipt.
            foreach (string receiptId in receiptIds)
            {
                try
                {
                    arrivalService.Init(receiptId);
                    arrivalService.SetMoreTimesArrival();
                    arrivalService.Execute();
                }
                catch (BusinessException err)
                {
                    // Only the IN000008 business error stops the loop. Other business errors from
                    // arrival are swallowed, and equipment arrival still runs for that receipt;
                    // exceptions of other types propagate.
                    if (err.MesssageCode == "IN000008")
                    {
                        throw;
                    }
                }
                foreach (string waybillNo in waybillNos)
                {
                    equipmentArrivalProcess.Excute(receiptId, waybillNo);
                }
            }
        }
    }
}
