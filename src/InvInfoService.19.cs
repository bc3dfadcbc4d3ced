/*
 * Handles three operations on inventory serial numbers. The first deletes one serial after
 * checking its status and where it came from. The second syncs shipped serial numbers into
 * inventory with one transaction per shipping order: it removes the serials the processor loads
 * for each SKU and re-inserts them from the shipped data with normal status. When a source
 * warehouse is given, that work runs in the warehouse's child container and the order is flagged
 * as synced. The third validates a set of serials before a batch move and returns the key-lot
 * template attributes, filled with the serials' current values and localized dropdown codes.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore.Storage;

using Quantum.EventBus.Definition.TpcPart2;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.InvSerialTrans;
using SCM.WMS7.Service.Common.Processor.LotTracking;
using SCM.WMS7.Service.Common.Processor.OutBound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

using static SCM.WMS7.Service.Common.EFEx.WMSRepository;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 序列仓删除

        /// <summary>
        /// 序列仓删除
        /// </summary>
        /// <param name="id">序列号GUID</param>
        public List<SyncResult> DeleteInvSerial(string id)
        {
            UnityTool.GetUnityContainer();
            // Both checks below add to this list, so a serial that fails both gets two error
            // entries and is not deleted.
            List<SyncResult>? syncResult = new List<SyncResult>();
            var errorMsg = string.Empty;
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var inv_serial = _inv_serialRepository.Get(r => r.SERIAL_GUID == id, false);
            // Only serials with status 10 or 20 may be deleted; any other status adds an error
            // entry.
            if (inv_serial.SERIAL_STATUS != 10 && inv_serial.SERIAL_STATUS != 20)
            {
                errorMsg = C.R("InboundInfoService_000062") + inv_serial.SERIAL_NO + C.R("InvInfoService_000685");
                syncResult.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = errorMsg });
            }
            // Only serials whose SERIAL_FROM is "Manual" or "Import" may be deleted; any other
            // source adds an error entry.
            if (inv_serial.SERIAL_FROM != "Manual" && inv_serial.SERIAL_FROM != "Import")
            {
                errorMsg = C.R("InboundInfoService_000062") + inv_serial.SERIAL_NO + C.R("InvInfoService_000686");
                syncResult.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = errorMsg });
            }

            // Deletion runs only when no error was collected; success is one "Y" entry carrying
            // the serial number, or an empty string if that is null.
            if (!syncResult.Any())
            {
                //验证通过，进行删除操作
                _inv_serialRepository.Delete(inv_serial);
                syncResult.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = inv_serial.SERIAL_NO ?? "" });

                //保存日志
                ScopedTask.Run(taskUnity =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("库存序列号删除"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(CommonMethod.MapData<inv_serial, DTO.Edit.InvSerialEditDTO>(inv_serial, new DTO.Edit.InvSerialEditDTO()), false), user, userssid);
                });
                // The delete is only persisted by this commit; the error path never reaches it, so
                // nothing is written there.
                _punitOfWork.Commit();
            }

            return syncResult;
        }



        #endregion 序列仓删除

        #region 仓库同步开始
        /// <summary>
        /// 同步序列号
        /// </summary>
        /// <param name="sdhSerail"></param>
        /// <param name="logID"></param>
        /// <param name="Fromwh"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<string> SaveInvSerialList(List<DTO.Query.ShippingSerialDetailHistoryQueryDTO> sdhSerail, string logID, RoleManage.DTO.WHConfigQueryDTO Fromwh = null, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Tags the log lines that follow with the caller's log id.
            Quantum.FrameWorkCore.Log.LogEx.SetTransactionId(logID);
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();

            //获取默认工作微容器
            IWmsWorkContext unity = pubunity;
            // When Fromwh is given, repositories come from a child container for that warehouse
            // instead of pubunity; isCreateChild records that this method created it, so only then
            // is it disposed.
            IWorkContextScope windsorContainer = null;
            bool isCreateChild = false;
            if (Fromwh != null)
            {
                isCreateChild = true;
                //获取当前来源仓库容器
                windsorContainer = UnityTool.GetCreateChildContainer(ref Fromwh);

                //获取工作微容器实例
                unity = windsorContainer.WorkContext as IWmsWorkContext;              
            }
            LogEx.LogInfo($"当前同步仓库{Fromwh?.WH_ID}-{Fromwh?.WH_GID}");



            //获取EFCrud
            var efcrudrepo = unity.Resolve<CrudRepositoryBase>();
            var efunit = unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<string> sjcgids = new List<string>();
            LogEx.LogInfo(string.Format("当前仓所接收到的数据一共{0}条", sdhSerail.Count));
            // An empty input returns null rather than an empty list, so callers must handle null.
            if (sdhSerail.Count == 0)
            {
                LogEx.LogInfo(string.Format("当前仓{0}所接收到的数据一共{1}条,执行结束", sdhSerail.Count, sdhSerail.Count));
                return null;
            }
            //群成keyvalue出货单
            Dictionary<string, List<DTO.Query.ShippingSerialDetailHistoryQueryDTO>> shippingOrderId =
                (from n in sdhSerail
                 group n by n.SHIPPING_ORDER_ID into g
                 select g).ToDictionary(n => n.Key, n => n.ToList());

            var invSerialService = unity.Resolve<Common.Processor.Serial.InvSerialService>();
            string ownerid = string.Empty;
            // The input is non-empty here, so the owner id is taken from the first record and used
            // for every order and SKU below.
            if (sdhSerail.Any())
            {
                ownerid = sdhSerail.First().OWNER_ID;
            }

            // Each shipping order gets its own ReadCommitted transaction. A failure rolls back
            // only that order and rethrows. For example, with orders A, B and C, a failure in B
            // leaves A committed, rolls back B and never attempts C, and the list is not returned.
            foreach (var item in shippingOrderId)
            {

                //开启事物
                var tran = efunit.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    //先群组同一个单据**************
                    var dicSKUList = (from n in item.Value
                                      group n by n.SKU_ID into g
                                      select g).ToDictionary(n => n.Key, n => n.ToList());
                    // Within an order, serials are grouped by SKU so the processor is loaded once
                    // per owner and SKU, using that SKU's serial numbers.
                    foreach (var dic in dicSKUList)//一个单据一个sku的序列号
                    {

                        var serialNos = dic.Value.Select(se => se.SERIAL_NO).ToList();
                        invSerialService.SetSerialsProcessData(serialNos, ownerid, dic.Key, null);

                        // Whatever the processor loaded for these numbers is removed before the
                        // shipped rows are inserted, so a sync replaces matching serials rather
                        // than adding duplicates.
                        var removeSerials = invSerialService.InvSerials;
                        LogEx.LogInfo("待删除序列号：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(removeSerials, false));
                        //先删后增后
                        if (!removeSerials.IsEmpty())
                        {
                            efunit.DataContext.inv_serial.RemoveRange(removeSerials);
                        }
                        LogEx.LogInfo($"当前同步{Fromwh?.WH_ID}-{Fromwh?.WH_GID}仓库删除的序列号：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(removeSerials, false));


                        //构建需要创建的序列号
                        var createSerials = new List<inv_serial>();
                        //填值
                        WmsAutoMapper.Mapper.Map(dic.Value, createSerials);
                        // Every new row gets normal status, a QR code equal to its serial number,
                        // and fields filled by AutoFillModelData.
                        createSerials.ForEach(n =>
                        {
                            n.SERIAL_STATUS = Convert.ToInt32(EnumOrder.InvSerialStatus.Normal);
                            n.SERIAL_QR_CODE = n.SERIAL_NO; //同步是指序列号值一样
                            AutoFillModelData(n, true);
                        });
                        //执行新增
                        efcrudrepo.BatchInsert(createSerials.ToArray());
                        LogEx.LogInfo($"当前同步{Fromwh?.WH_ID}-{Fromwh?.WH_GID}仓库创建的序列号：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(createSerials, false));
                    }

                    //如果指定了来源仓库指定此出库单已经同步
                    if (Fromwh != null)
                    {
                        // The shipping order is read and updated through pubunity's repository and
                        // unit of work, not the warehouse container, and is committed separately
                        // before the warehouse changes and outside tran.
                        var repository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepositoryBase>(pubunity);
                        var efunitpublic = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>(pubunity);
                        var shippingOrder = repository.GetByID<SCM.WMS7.Model.Models.shipping_order>(item.Key);
                        shippingOrder.IS_EDI_SYNC = "Y";
                        repository.Update(shippingOrder);
                        efunitpublic.Commit(true);
                    }
                    //统一提交
                    efunit.Commit(true);
                    //提交事物
                    tran.Commit();
                    //成功了就提交
                    sjcgids.Add(item.Key);
                    //记录同步日志信息
                    if (Fromwh != null)
                    {
                        LogEx.LogInfo($"来源仓库{wh.WH_ID}-{wh.WH_GID}的{string.Format(C.R("InvInfoService_000688"), item.Key)}");
                    }
                    else
                    {
                        LogEx.LogInfo(string.Format(C.R("InvInfoService_000688"), item.Key));
                    }
                }
                catch (Exception xc)
                {
                    // A failed rollback is only logged at debug level, so the original exception
                    // still reaches the rethrow.
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }

                    LogEx.LogInfo($"{string.Format(C.R("InvInfoService_000689"), item.Key, Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer($"{xc.Message}堆栈信息：{xc.InnerException}", false))}" +
                                $"当前同步仓库{Fromwh?.WH_ID}-{Fromwh?.WH_GID}");
                    // The child container is disposed here because leaving by exception skips the
                    // disposal after the loop.
                    if (windsorContainer != null && isCreateChild)
                    {
                        windsorContainer.Dispose();
                    }
                    throw;
                }
                finally
                {
                    tran.Dispose();
                }
            }
            // Only a child container this method created is disposed, once every order is done.
            if (windsorContainer != null && isCreateChild)
            {
                windsorContainer.Dispose();
            }
            // Holds the ids of orders whose transaction committed, in processing order.
            return sjcgids;
        }
        #endregion

        #region 序列号转移前检查
        /// <summary>
        /// 序列号批量操作前检查
        /// </summary>
        /// <param name="serialId"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<DTO.Query.LotTemplateDetailQueryDTO> InvSerialMovePreCheck(List<string> serialId)
        {
            // Loads the selected serials by GUID, waiting synchronously for the async query.
            var serialList = _repo.GetByIDsAsync<inv_serial>(c => c.SERIAL_GUID, serialId).Result;
            // The checks run in order and the first failure throws a BusinessException. All
            // serials must have normal status, one owner, one key lot and a non-empty key lot.
            if (serialList.Any(c => c.SERIAL_STATUS != EnumOrder.InvSerialStatus.Normal))
            {
                throw new BusinessException(C.R("请选择正常状态的序列号转移"));
            }
            if (serialList.GroupBy(c => c.OWNER_ID).Count() > 1)
            {
                throw new BusinessException(C.R("请选择相同货主序列号进行转移"));
            }
            // Because this grouping runs before the empty check, a mix of empty and filled key
            // lots fails here and not on the empty-lot message.
            if (serialList.GroupBy(c => c.KEY_LOT).Count() > 1)
            {
                throw new BusinessException(C.R("请选择相同关键批次号序列号进行转移"));
            }
            if (serialList.Any(c => string.IsNullOrEmpty(c.KEY_LOT)))
            {
                throw new BusinessException(C.R("关键批次号不能为空"));
            }
            var ownerId = serialList.First().OWNER_ID;
            var owner = _repo.GetByID<owner>(ownerId);
            // Owners with an empty SERIAL_CONTROL, or the values "30" or "40", are rejected.
            if (string.IsNullOrEmpty(owner.SERIAL_CONTROL) || owner.SERIAL_CONTROL == "30" || owner.SERIAL_CONTROL == "40")
            {
                throw new BusinessException(string.Format(C.R("InvSerialMovePreCheck_01"), owner.OWNER_NAME));
            }
            // The serials' SKUs are loaded for the owner, and all of them must share a single
            // LOT_TEMPLATE_ID.
            var skuIds = serialList.Select(c => c.SKU_ID).Distinct().ToList();
            var skuList = _repo.GetByQuery<sku>(c => c.OWNER_ID == ownerId && skuIds.Contains(c.SKU_ID));
            var templateIds = skuList.Select(c => c.LOT_TEMPLATE_ID).Distinct().ToList();
            if (templateIds.Count > 1)
            {
                throw new BusinessException(C.R("请选择相同批次模板序列号进行转移"));
            }
            // Only active template details marked as mandatory key attributes become result rows;
            // if there are none, an error naming the template is thrown.
            var templateDetailList = _repo.GetByQuery<lot_template_detail>(c => c.LOT_TEMPLATE_ID == templateIds.First() && c.IS_ACTIVE == "Y" && c.LOT_ATTR_MANDATORY_KEY == "Y");
            if (templateDetailList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("InvSerialMovePreCheck_02"), templateIds.First()));
            }
            // The first serial's key-lot record supplies every value, which holds for all serials
            // because they were checked to share one KEY_LOT.
            var serialKeyLot = _repo.GetByID<lot_key_attribute>(serialList.First().KEY_LOT);
            var result = WmsAutoMapper.Mapper.Map<List<DTO.Query.LotTemplateDetailQueryDTO>>(templateDetailList);

            // Loads up to 9999 active attribute codes sorted by SEQ_NO, once, and reuses them as
            // the dropdown source for every row.
            SearchParameters parameters = new SearchParameters();
            parameters.PageInfo.PageSize = 9999;
            parameters.PageInfo.SortField = "SEQ_NO ASC";
            parameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" });
            var lotAttrCodes = _repo.GetByPage<lot_attribute_code>(parameters).ToList();
            var codeResult = WmsAutoMapper.Mapper.Map<List<DTO.Query.LotAttributeCodeQueryDTO>>(lotAttrCodes);
            var lang = Quantum.FrameWorkCore.UserSession.UserContext.GetUserLanguages();
            foreach (var item in result)
            {
                // Reads the key-lot record's property whose name is stored in LOT_ATTR_FIELD.
                string value = CommonMethod.GetValue<lot_key_attribute>(serialKeyLot, item.LOT_ATTR_FIELD);
                // Production and expiry values are parsed and reduced to yyyy-MM-dd, dropping any
                // time part; empty values stay empty.
                if (item.LOT_ATTR_FIELD == "PRODUCE_DATE" || item.LOT_ATTR_FIELD == "EXPIRE_DATE")
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = DateTime.Parse(value).ToString("yyyy-MM-dd");
                    }
                }
                // For types "40" and "50", LOT_ATTR_VALUE holds a code group id. That group's
                // codes become DicDropDownData keyed by CODE_ID, and a value equal to a code id is
                // swapped for its display name. A repeated CODE_ID in one group makes dic.Add
                // throw.
                if (item.LOT_ATTR_TYPE.IsIn("40", "50") && !string.IsNullOrEmpty(item.LOT_ATTR_VALUE))
                {
                    var codes = codeResult.FindAll(q => q.GROUP_ID == item.LOT_ATTR_VALUE).OrderBy(o => o.SEQ_NO).ToList();
                    var dic = new Dictionary<string, string>();
                    foreach (var itemCode in codes)
                    {
                        var codeName = GetAttrCodeDesrc(lang, itemCode);
                        dic.Add(itemCode.CODE_ID, codeName);
                        if (value == itemCode.CODE_ID)
                        {
                            value = codeName;
                        }
                    }
                    item.DicDropDownData = dic;
                }
                // Overwrites the template value, which may have been the group id, with the
                // serial's value or its display name.
                item.LOT_ATTR_VALUE = value;
            }
            return result;
        }

        /// <summary>
        /// For "en-US" (case-insensitive), returns CODE_NAME2 when it is set and CODE_NAME
        /// otherwise; a null or any other language always returns CODE_NAME.
        /// </summary>
        private string GetAttrCodeDesrc(string lang, DTO.Query.LotAttributeCodeQueryDTO itemCode)
        {
            var result = string.Empty;
            if (lang != null && lang.ToUpper() == "EN-US")
            {
                result = string.IsNullOrEmpty(itemCode.CODE_NAME2) ? itemCode.CODE_NAME : itemCode.CODE_NAME2;
            }
            else
            {
                result = itemCode.CODE_NAME;
            }
            return result;
        }
        #endregion
    }
}
