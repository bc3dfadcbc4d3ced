/*
 * Handles voice-picking callbacks, SKU detail lookups, LPN edits and SKU active-status checks
 * against the warehouse database. PickByVoice locks each container code and stamps missing
 * transaction ids on the containers, committing that first. It then sends each container's lines,
 * grouped by head status, to pick, complete or cancel handling inside one database transaction.
 * Wave ids gathered from picks are processed afterwards by a background task. GetSkuInfoBySkuids
 * first checks that none of the found SKUs is inactive, then builds DTOs with optional lot
 * template, pack and serial-rule details.
 */
using SCM.WMS7.DTO;
using Autofac;
using Autofac.Core.Lifetime;
using Autofac.Core.Resolving;
using Autofac.Extras.Quartz;
using BeetleX;
using Dapper;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum.AdpaterCore.DependencyService;
using Quantum.Framework;
using Quantum.Framework.WebApp.Support;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConvertEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExpressionUtility;
using Quantum.FrameWorkCore.ExpressionUtility.Matchers;
using Quantum.FrameWorkCore.ExpressionUtility.Mutators;
using Quantum.FrameWorkCore.IdGeneratorEx;
using Quantum.FrameWorkCore.Instancings;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.CloudSyncService.Models;
using SCM.Contract.RoleManage.DTO;
using SCM.WELROVELMobile.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Bin;
using SCM.WMS7.DTO.Commom;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Execute;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Manual;
using SCM.WMS7.DTO.Mapping.Edit;
using SCM.WMS7.DTO.Mapping.Query;
using SCM.WMS7.DTO.Mapping.View;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Schedule;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Statistics;
using SCM.WMS7.DTO.SyncWcs;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.WCS;
using SCM.WMS7.DTO.WCS.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Services;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Condition;
using SCM.WMS7.Service.ExternalSync;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.MesService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Quality;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.View;
using SCM.WMS7.Service.WCSService;
using SCM.WMS7.Service.WebApiService;
using SCM.WMS7.Service.WmsGather;
using SkiaSharp;
using SkyWalking.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Timers;
using Unity;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, Service.IService.IBaseInfoService, Service.IService.IInternalBaseInfoService
    {
        public object PickByVoice(List<PickByVoiceDTO> data)
        {
            // The FAIL return and the start of the background wave task both happen inside this
            // using block, so the lock manager is disposed only after one of them.
            using (var LockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickByVoice"))
            {
                #region 锁
                // Locks are scoped to the current warehouse; Init and Lock are called once per
                // input line, so a container code sent on several lines is passed to them several
                // times.
                LockManager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var item in data)
                {
                    LockManager.Init(item.Code);
                    LockManager.Lock();
                }
                #endregion

                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Groups lines by container code, e.g. lines {A Pick, A Pick, B Complete} give A
                // with 2 lines and B with 1. Codes with no shipping_container row are still
                // processed below.
                var containerCodeDicDatas = data.GroupBy(p => p.Code).ToDictionary(p => p.Key, p => p.ToList());
                var containerR = unity.Resolve<CrudRepository<shipping_container>>();
                var containerList = containerCodeDicDatas.Keys.ToList();
                var containerDatas = containerR.GetByQuery(c => containerList.Contains(c.SHIPPING_CONTAINER_ID));
                if (containerDatas != null && containerDatas.Any())
                {
                    foreach (var container in containerDatas)
                    {
                        // Containers lacking a TRANSACTION_ID get a 20-digit timestamp. This
                        // commit runs before the transaction below, so the stamp is kept even if
                        // processing later rolls back.
                        if (string.IsNullOrEmpty(container.TRANSACTION_ID))
                        {
                            container.TRANSACTION_ID = DateTime.Now.ToString("yyyyMMddHHmmssffffff");
                            containerR.Update(container);
                        }
                    }
                }
                uow.Commit();

                var containerCodeWaveList = new Dictionary<string, List<string>>();
                // One ReadCommitted transaction spans all containers, so a failure in any
                // container undoes the work already done for earlier ones.
                var transaction = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var container in containerCodeDicDatas)
                    {
                        // OrderByDescending before GroupBy makes the dictionary enumerate statuses
                        // in descending string order, so for lines with Pick and Complete, "Pick"
                        // is handled before "Complete".
                        var containerHeadStatusDatas = container.Value.OrderByDescending(i => i.HeadStatus).GroupBy(p => p.HeadStatus).ToDictionary(p => p.Key, p => p.ToList());
                        // Cancel may only be sent alone for a container; mixing it with another
                        // status throws, and the outer catch turns that into a FAIL result.
                        if (containerHeadStatusDatas.Count() > 1 && containerHeadStatusDatas.Keys.Contains("Cancel"))
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000001"));
                        }

                        var code = container.Key;
                        foreach (var headStatus in containerHeadStatusDatas)
                        {
                            var type = headStatus.Key;
                            var datas = headStatus.Value;
                            
                            // Ties business log entries for this container to the transaction id
                            // stamped above; a code with no container row is logged without one.
                            var containerModel = containerDatas.Find(c => c.SHIPPING_CONTAINER_ID == code);
                            if (containerModel != null)
                            {
                                LogEx.SetTransactionId(containerModel.TRANSACTION_ID);
                            }                            
                            LogEx.LogBusiness(string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000002"), code));
                            try
                            {
                                // Only Pick returns wave ids; they are accumulated per container
                                // code, and duplicates are removed later by Distinct.
                                var waveList = PickByVoiceHeaderStatus(type, code, datas);
                                if (waveList != null && waveList.Count > 0)
                                {
                                    if (!containerCodeWaveList.ContainsKey(code))
                                    {
                                        containerCodeWaveList.Add(code, waveList);
                                    }
                                    else 
                                    {
                                        containerCodeWaveList[code].AddRange(waveList);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogBusiness(string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000003"), code, ex.Message, Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(headStatus)));
                                // Logs the failing status group as JSON and rethrows, so the outer
                                // catch rolls back every container.
                                throw ex;
                            }
                            LogEx.LogBusiness(string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000004"), code));
                        }
                    }
                    // The unit of work saves its changes inside the open transaction; only the
                    // transaction commit makes them durable, and the rollback below discards both.
                    uow.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // The FAIL result lists the IDs of every input line, not only the lines of the
                    // container that failed.
                    return new { RESULT = "FAIL", MGS = ex.Message, IDS = string.Join(",", data?.Select(p => p.ID) ?? new List<string>()) ?? "" };
                }
                finally
                {
                    transaction.Dispose();
                }

                // Wave updates run after the commit on a separate ScopedTask with its own child
                // container. The captured task context and warehouse config are passed to it. The
                // caller gets SUCCESS without waiting, and any exception in the task is swallowed.
                if (containerCodeWaveList.Any())
                {
                    var task = new TaskContext();
                    SCM.RoleManage.DTO.WHConfigQueryDTO wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
                    new ScopedTask(() =>
                    {
                        task.SetTaskContext();
                        using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var newUnityContainer = (childContainer.WorkContext as IWmsWorkContext);
                            try
                            {
                                foreach (var container in containerCodeWaveList)
                                {
                                    foreach (var waveId in container.Value.Distinct().ToList())
                                    {
                                        // Each distinct wave id of the container is passed to
                                        // UpdateWaveStatus. It is then passed to
                                        // UpdateWaveStockupContainer with the container code, "N"
                                        // and false.
                                        newUnityContainer.Resolve<OutboundCommonMethod>().UpdateWaveStatus(null, waveId, null, newUnityContainer, true);
                                        newUnityContainer.Resolve<BaseInfoService>().UpdateWaveStockupContainer(waveId, "", container.Key, "N", false);
                                    }
                                }
                                return;
                            }
                            catch(Exception ex)
                            {
                                return;
                            }
                        }
                    }).Start();
                }
            }

            return new { RESULT = "SUCCESS", MGS = Quantum.FrameWorkCore.WebUI.C.R("VAS_000002") };
        }

        private List<string> PickByVoiceHeaderStatus(string type, string code, List<PickByVoiceDTO> datas)
        {
            // Pick returns DoPick's wave ids, while Complete and Cancel return null. Any other
            // status throws a BusinessException naming the container, which aborts the whole
            // PickByVoice call.
            if (type == "Pick")
            {
                return this.DoPick(datas, code);
            }
            else if (type == "Complete")
            {
                this.DoComplete(code);
            }
            else if (type == "Cancel")
            {
                this.DoCancel(datas, code);
            }
            else
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000005"), code));
            }

            return null;
        }

        /// <summary>
        /// 根据skuid获取sku信息
        /// </summary>
        /// <param name="skuids"></param>
        /// <returns></returns>
        public List<VSkuListQueryDTO> GetSkuInfoBySkuids(string ownerid, List<string> skuids, string isgetlottemplate, string isgetpacldetail, string packlevel, SCM.RoleManage.DTO.WHConfigQueryDTO wh, IWmsWorkContext unity = null)
        {
            // When no context is passed in, one is resolved from wh.
            if (unity == null) unity = UnityTool.GetUnityContainer(ref wh);
            var baseUW = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            var skulistR = unity.Resolve<CrudRepository<v_sku_list>>();
            var templatedetailR = unity.Resolve<CrudRepository<lot_template_detail>>();
            var packR = unity.Resolve<CrudRepository<pack>>();
            var packdetailR = unity.Resolve<CrudRepository<pack_detail>>();
            var uomR = unity.Resolve<CrudRepository<uom>>();
            var ownerR=unity.Resolve<CrudRepository<owner>>();

            // The active check receives the ids actually found in the view, not the requested
            // ones. It runs before the owner filter and throws if any of them is inactive for
            // ownerid.
            var skuDatas = skulistR.GetByQuery(s => skuids.Contains(s.SKU_ID));
            //覆核的时候要判断sku是不是停用了
            CheckSkuEnableStatu(skuDatas.Select(p => p.SKU_ID).ToList(), ownerid, wh);
            if (!string.IsNullOrEmpty(ownerid))
            {
                // With an owner given, rows of other owners are dropped after the check.
                skuDatas = skuDatas.Where(w => w.OWNER_ID == ownerid).ToList();
            }

            // Returns null rather than an empty list when no rows remain.
            if (skuDatas.Count > 0)
            {
                List<VSkuListQueryDTO> skulist = new List<VSkuListQueryDTO>();
                foreach (var item in skuDatas)
                {
                    VSkuListQueryDTO skudto = new VSkuListQueryDTO();
                    WmsAutoMapper.Mapper.Map(item, skudto);
                    //四舍五入
                    skudto = skudto.ToConvertValue<VSkuListQueryDTO>(true, 5);

                    if (!string.IsNullOrEmpty(isgetlottemplate) && isgetlottemplate == "Y")
                    {
                        // Lot template fields RECEIPT_ID, RECEIPT_LINE_ID and SKU_PACK are
                        // excluded, and the rest are ordered by LOT_ATTR_SEQNO.
                        var details = templatedetailR.GetByQuery(s => s.LOT_TEMPLATE_ID == skudto.LOT_TEMPLATE_ID).FindAll(s => s.LOT_ATTR_FIELD != "RECEIPT_ID" && s.LOT_ATTR_FIELD != "RECEIPT_LINE_ID" && s.LOT_ATTR_FIELD != "SKU_PACK").OrderBy(n => n.LOT_ATTR_SEQNO).ToList();
                        var Lotdetails = new List<LotTemplateDetailQueryDTO>();
                        WmsAutoMapper.Mapper.Map(details, Lotdetails);
                        skudto.LotTemplateDetailList = Lotdetails;
                    }
                    if (!string.IsNullOrEmpty(isgetpacldetail) && isgetpacldetail == "Y")
                    {
                        var pack = packR.GetByID(skudto.PACK_ID);
                        var packdetails = packdetailR.GetByQuery(s => s.PACK_ID == skudto.PACK_ID);
                        var packdetailDTOs = new List<PackDetailQueryDTO>();
                        WmsAutoMapper.Mapper.Map(packdetails, packdetailDTOs);

                        var uomIds = packdetailDTOs.Select(s => s.UOM_ID).Distinct().ToList();
                        var uoms = uomR.GetByQuery(s => uomIds.Contains(s.UOM_ID)).ToList();

                        foreach (var info in packdetailDTOs)
                        {
                            info.PACK_NAME = pack.PACK_NAME;
                            // A level "4" detail with zero quantity falls back to the SKU's
                            // PALLET_QTY. For example, PALLET_QTY 40 gives PACK_QTY 40 and a
                            // UOM_ID set to the PALLET_QTY resource text. UOM_NAME is then filled
                            // only if a uom row has that id.
                            if (info.PACK_LEVEL == "4" && info.PACK_QTY == 0 && item.PALLET_QTY > 0)
                            {
                                info.PACK_QTY = item.PALLET_QTY;
                                info.UOM_ID = Quantum.FrameWorkCore.WebUI.C.R("PALLET_QTY");
                            }
                            info.UOM_NAME = uoms?.Find(s => s.UOM_ID == info.UOM_ID)?.UOM_NAME;
                        }
                        skudto.PackDetailList = packdetailDTOs;
                    }
                    // A requested pack level adds the pack detail of that level to the DTO through
                    // SetPackInfo.
                    if (!string.IsNullOrEmpty(packlevel))
                    {
                        SetPackInfo(skudto, GetPackDetail(skudto.PACK_ID, packlevel), unity);
                    }

                    var owner = ownerR.GetByID(skudto.OWNER_ID);
                    // The SKU's own serial rule wins; the owner's rule is used only when the SKU
                    // has none.
                    var rule_id = string.IsNullOrEmpty(skudto.SERIAL_RULE_ID) ? owner.SERIAL_RULE_ID : skudto.SERIAL_RULE_ID;
                    skudto.skuSerialRule = new SkuSerialRule();
                    // Serial rule data is loaded only for serial-managed SKUs with a rule.
                    // Otherwise skuSerialRule stays an empty object, not null.
                    if (skudto.IS_SERIAL == "Y" && !string.IsNullOrEmpty(rule_id))
                    {
                        var serialRuleID = rule_id;
                        CrudRepositoryBase baseR = unity.Resolve<CrudRepositoryBase>();
                        var serialRule = baseR.GetByID<serial_rule>(serialRuleID);
                        var serialReceiptType = baseR.GetByQuery<serial_rule_receipt_type>(n => n.RULE_ID.Equals(serialRuleID));
                        var serialShippingType = baseR.GetByQuery<serial_rule_shipping_type>(n => n.RULE_ID.Equals(serialRuleID));
                        var serialRuleDto = new List<SerialRuleReceiptTypeQueryDTO>();
                        var serialShippingDto = new List<SerialRuleShippingTypeQueryDTO>();
                        var serialRuleD = new SerialRuleQueryDTO();

                        WmsAutoMapper.Mapper.Map<serial_rule, SerialRuleQueryDTO>(serialRule, serialRuleD);
                        WmsAutoMapper.Mapper.Map<List<serial_rule_receipt_type>, List<SerialRuleReceiptTypeQueryDTO>>(serialReceiptType, serialRuleDto);
                        WmsAutoMapper.Mapper.Map<List<serial_rule_shipping_type>, List<SerialRuleShippingTypeQueryDTO>>(serialShippingType, serialShippingDto);

                        skudto.skuSerialRule.serialRule = serialRuleD;
                        skudto.skuSerialRule.serialRuleReceiptType = serialRuleDto;
                        skudto.skuSerialRule.serialRuleShippingType = serialShippingDto;
                    }
                    skulist.Add(skudto);
                }
                return skulist;
            }

            return null;
        }



        /// <summary>
        /// 更新lpn属性
        /// </summary>
        /// <param name="lpndtos"></param>
        /// <returns></returns>
        public SCM.WMS7.DTO.Other.WebApiResult UpdateLpn(List<LpnEditDTO> lpndtos, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
            {
                var uow = childContainer.Resolve<UnitOfWork<scmwmsContext>>();
                var crud = childContainer.Resolve<CrudRepositoryBase>();
                // Automatic change detection is off for this context, so the explicit crud.Update
                // call on each row below is what the commit relies on.
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                try
                {
                    // All distinct ids are loaded in one query. DTOs whose LPN_ID matches no row
                    // are skipped without error. Several DTOs for one id are applied in order, so
                    // later values overwrite earlier ones.
                    var lpnids = lpndtos.Select(s => s.LPN_ID).Distinct();
                    var lpns = crud.GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID));
                    foreach (var item in lpndtos)
                    {
                        var lpn = lpns.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                        if (lpn != null)
                        {
                            // Copies the DTO's fields onto the loaded entity rather than creating
                            // a new one.
                            lpn = CommonMethod.MapData<LpnEditDTO, SCM.WMS7.Model.Models.lpn>(item, lpn, null);
                            crud.Update(lpn);
                        }
                    }
                    // Everything is saved in a single commit, so a failure leaves no LPN changed.
                    uow.Commit();
                }
                catch (Exception ex)
                {
                    // Errors are returned as EXEC_RESULT "N" with the message instead of being
                    // thrown to the caller.
                    return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
                }
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "Y" };
            }
        }

        /// <summary>
        /// 判断sku是不是停用了: throws for the first of the skus (of the owner, of any owner when it
        /// is empty) that is switched off, in the warehouse of wh.
        /// </summary>
        public void CheckSkuEnableStatu(List<string> skuIds, string ownerId, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Only inactive SKUs (IS_ACTIVE "N") among the ids are selected, and the query runs in
            // the database when FirstOrDefault is called.
            var query = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepositoryBase>().GetQueryableByQuery<sku>(s => skuIds.Contains(s.SKU_ID) && s.IS_ACTIVE == "N");
            if (!string.IsNullOrEmpty(ownerId))
            {
                query = query.Where(s => s.OWNER_ID == ownerId);
            }
            // Only the first inactive SKU found is reported, even when several are inactive.
            var disabled = query.FirstOrDefault();
            if (disabled != null)
            {
                // The message is built from resource texts with the owner id and SKU id of the
                // inactive row.
                throw new BusinessException(C.R("BaseInfoService_000010") + disabled.OWNER_ID + C.R("VAS_000027") + disabled.SKU_ID + C.R("CustomizationWebApiService_000167"));
            }
        }

        /// <summary>
        /// 判断sku是不是停用了, in the session's warehouse.
        /// </summary>
        public void CheckSkuStatesEnabel(List<string> skuIds, string ownerId)
        {
            // Passing null for wh leaves the choice of container to GetUnityContainer.
            CheckSkuEnableStatu(skuIds, ownerId, null);
        }
    }
}
