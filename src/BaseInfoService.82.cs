/*
 * Synchronises master data rows into a warehouse database item by item, and reads a BOM by
 * finished SKU. Each Sync method sets the logical login user, opens a child container from the
 * warehouse config, and resolves its repositories and a unit of work from that container. For each
 * item it either inserts a new row, when a lookup by key finds none, or updates the found row
 * through the SYNC field settings, and it commits before moving on. Delete variants take string[]
 * items of ids, and the vendor and carrier deletes first refuse ids that other tables still
 * reference. Every item yields a SyncResult with the warehouse id, the item id, a Y/N flag and any
 * exception message, so one failing item is reported and the loop carries on.
 */
using Peltatia.WMS.Service;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.Abstractions;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExpressionEx;
using Quantum.FrameWorkCore.Utilities.Cache;
using Quantum.FrameWorkCore.WebApp.Common;
using Quantum.FrameWorkCore.WebApp.JQGrid;
using Quantum.FrameWorkCore.WebApp.SearchControl;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Xml2Sql;
using Quantum.FrameWorkCore.Utilities;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Group;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Extend;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Enums;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
				/// <summary>
				/// Deletes vendors sent as string[] items. Only the first element of an item is
				/// used as the vendor id, while DATA_ID reports all elements joined by commas:
				/// {"V01","X"} deletes V01 and reports "V01,X". A vendor still referenced by an
				/// owner_rp_setting row or a receipt_trade_partner row is not deleted and gets an N
				/// result instead.
				/// </summary>
				private List<SyncResult> SyncDeleteVendor(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the caller's login user and session id first, before the child scope exists.
            // Every method in this class that takes loginUser does the same.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            // WhConfigDto is passed by ref, so the call can replace it, and the WH_GID written
            // into every result is read after this call. The container is disposed when the using
            // block ends.
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<owner_rp_setting> OwnerRpSetting = rootScope.Resolve<CrudRepository<owner_rp_setting>>();
                CrudRepository<receipt_trade_partner> ReceiptTradePartner = rootScope.Resolve<CrudRepository<receipt_trade_partner>>();
                // The unit of work comes from the same child scope as the repositories, and its
                // Commit(true) is the step that writes each item's changes.
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                // A null or empty list skips all work and returns an empty result list.
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        // Each item is expected to be a string[] of ids, and the as-cast gives
                        // null for any other type.
                        string[] delItem = item as string[];
                        try
                        {
                            #region 删除数据
                            // Only the first id is checked and deleted, and FirstOrDefault gives
                            // null for an empty array.
                            string vendorid = delItem.FirstOrDefault();
                            // Both reference queries run before either check, so a vendor used in
                            // both tables is reported only with the owner_rp_setting message,
                            // because that check comes first.
                            List<owner_rp_setting> OwnerRpSettingList = OwnerRpSetting.GetByQuery(q => q.VENDOR_ID == vendorid, true);
                            List<receipt_trade_partner> ReceiptTradePartnerList = ReceiptTradePartner.GetByQuery(q => q.VENDOR_ID == vendorid, true);
                            if (OwnerRpSettingList != null && OwnerRpSettingList.Count > 0)
                            {
                                string errorMsg = C.R("BaseInfoService_000084");
                                srList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = string.Join(",", delItem),
                                    IS_OK = "N",
                                    ERROR_MSG = errorMsg
                                });
                                // continue skips the delete and the commit for this item, so a
                                // rejected vendor produces exactly one N row and no write.
                                continue;
                            }
                            if (ReceiptTradePartnerList != null && ReceiptTradePartnerList.Count > 0)
                            {
                                string errorMsg = C.R("BaseInfoService_000001");
                                srList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = string.Join(",", delItem),
                                    IS_OK = "N",
                                    ERROR_MSG = errorMsg
                                });
                                continue;
                            }
                            // The vendor row is removed by a SQL delete on table VENDOR keyed by
                            // VENDOR_ID rather than through a repository. Commit(true) right after
                            // it makes each vendor its own commit before the next item is handled.
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "VENDOR", "VENDOR_ID", delItem.FirstOrDefault());
                            uow.Commit(true);
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", delItem),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the item, whether from the lookups, the delete or
                            // the commit, becomes an N row carrying the exception message, and the
                            // loop moves to the next item.
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", delItem),
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                }
                            
            }
            // The list holds one entry per input item, in input order.
            return srList;
        }

        /// <summary>
        /// Upserts carriers from items mapped to CarrierEditDTO. A CARRIER_ID that is not found is
        /// inserted, and an existing one is updated in place. Each carrier is committed and
        /// reported on its own.
        /// </summary>
        private List<SyncResult> SyncCarrier(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<carrier> carrierRepository = rootScope.Resolve<CrudRepository<carrier>>();
                CrudRepository<carrier_waybill> carrier_waybillRepository = rootScope.Resolve<CrudRepository<carrier_waybill>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        // The item is mapped before the try, so both result paths can read
                        // dto.CARRIER_ID. An exception thrown by this mapping is not caught here.
                        CarrierEditDTO dto = CommonMethod.MapData<Object, CarrierEditDTO>(item, new CarrierEditDTO());
                        try
                        {
                            #region  数据同步
                            // The lookup by primary key alone decides between insert and update.
                            var exists = carrierRepository.GetByID(dto.CARRIER_ID);
                            if (exists == null)
                            {
                                // The new row is built by AutoMapper and then filled by
                                // AutoFillModelData. WH_ID is assigned after that call, so the
                                // warehouse from WhConfigDto is the value that stays on the row,
                                // and ConvertNULL runs last on the finished row.
                                carrier model = WmsAutoMapper.Mapper.Map<CarrierEditDTO, carrier>(dto);
                                AutoFillModelData(model);
                                model.WH_ID = WhConfigDto.WH_GID;
                                CommonMethod.ConvertNULL(model);
                                carrierRepository.Insert(model);

                            }
                            else
                            {
                                string domainName = exists.DOMAIN_NAME;//承运商同步中，DOMAIN_NAME设置为“管理域”，但前端不显示，同步时保持库中值不变
                                // The field-setting mapping for table carrier in SYNC mode writes
                                // onto the row loaded by GetByID. No separate Update call is made,
                                // and the Commit below writes the changed tracked row.
                                new CommonMethod().MapDataByWhFieldSetting(dto, exists, "carrier", "SYNC");
                                exists.WH_ID = WhConfigDto.WH_GID;
                                // Restored only after both the mapping and the WH_ID assignment,
                                // so anything the mapping put into DOMAIN_NAME is replaced by the
                                // stored value.
                                exists.DOMAIN_NAME = domainName;
                                AutoFillModelData(exists);
                                CommonMethod.ConvertNULL(exists);
                            }
                            #endregion
                            // The commit sits inside the try, so a failed commit is reported as N
                            // for this carrier only.
                            uow.Commit(true);
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.CARRIER_ID,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception ex)
                        {
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.CARRIER_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                        
                    }
                    // The carrier cache is cleared once after the whole batch, even when every
                    // item failed. It sits inside the count check, so a null or empty list skips
                    // it.
                    CacheMethod.ClearCache<carrier>(false, WhConfigDto);
                }
            }

            return srList;
        }

        /// <summary>
        /// Deletes carriers given as string[] items, using only the first element as CARRIER_ID. A
        /// carrier still referenced by receipt_trade_partner or shipping_trade_partner rows is
        /// rejected with an N row, and the receipt check comes first.
        /// </summary>
        private List<SyncResult> SyncDeleteCarrier(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<receipt_trade_partner> ReceiptTradePartner = rootScope.Resolve<CrudRepository<receipt_trade_partner>>();
                CrudRepository<shipping_trade_partner> ShippingTradePartner = rootScope.Resolve<CrudRepository<shipping_trade_partner>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        string[] delItem = item as string[];
                        try
                        {
                            #region 删除数据
                            string carrierid = delItem.FirstOrDefault();
                            List<receipt_trade_partner> ReceiptTradePartnerList = ReceiptTradePartner.GetByQuery(q => q.CARRIER_ID == carrierid, true);
                            List<shipping_trade_partner> ShippingTradePartnerList = ShippingTradePartner.GetByQuery(q => q.CARRIER_ID == carrierid, true);
                            // As in the vendor delete, each rejection adds its row and continues,
                            // so neither table is touched for a carrier that is still in use.
                            if (ReceiptTradePartnerList != null && ReceiptTradePartnerList.Count > 0)
                            {
                                string errorMsg = C.R("BaseInfoService_000001");
                                srList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = string.Join(",", delItem),
                                    IS_OK = "N",
                                    ERROR_MSG = errorMsg
                                });
                                continue;
                            }
                            if (ShippingTradePartnerList != null && ShippingTradePartnerList.Count > 0)
                            {
                                string errorMsg = C.R("BaseInfoService_000074");
                                srList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = string.Join(",", delItem),
                                    IS_OK = "N",
                                    ERROR_MSG = errorMsg
                                });
                                continue;
                            }
                            // CARRIER_WAYBILL rows for the carrier are deleted before the CARRIER
                            // row, and both deletes go into the same Commit(true). Nothing here
                            // clears the carrier cache.
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "CARRIER_WAYBILL", "CARRIER_ID", delItem.FirstOrDefault());
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "CARRIER", "CARRIER_ID", delItem.FirstOrDefault());
                            uow.Commit(true);
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", delItem),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", delItem),
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                }
            }
            return srList;
        }
        
        /// <summary>
        /// Upserts lot templates together with their detail rows. A template's header and all of
        /// its details share one Commit, so a failing detail makes the whole template an N row.
        /// </summary>
        private List<SyncResult> SyncLotTemplate(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<lot_template> lotTemplateRepository = rootScope.Resolve<CrudRepository<lot_template>>();
                CrudRepository<lot_template_detail> lotTemplateRepositoryDetail = rootScope.Resolve<CrudRepository<lot_template_detail>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        // Mapped outside the try, so dto.LOT_TEMPLATE_ID is available to both
                        // result rows.
                        LotTemplateEditDTO dto = CommonMethod.MapData<Object, LotTemplateEditDTO>(item, new LotTemplateEditDTO());
                        try
                        {
                            #region 数据同步
                            // The header is handled like a carrier: insert with WH_ID set after
                            // AutoFillModelData, or update of the tracked row through the
                            // lot_template SYNC field settings.
                            var exists = lotTemplateRepository.GetByID(dto.LOT_TEMPLATE_ID);
                            if (exists == null)
                            {
                                lot_template model = WmsAutoMapper.Mapper.Map<LotTemplateEditDTO, lot_template>(dto);
                                AutoFillModelData(model);
                                model.WH_ID = WhConfigDto.WH_GID;
                                CommonMethod.ConvertNULL(model);
                                lotTemplateRepository.Insert(model);
                            }
                            else
                            {
                                new CommonMethod().MapDataByWhFieldSetting(dto, exists, "lot_template", "SYNC");
                                exists.WH_ID = WhConfigDto.WH_GID;
                                AutoFillModelData(exists);
                                CommonMethod.ConvertNULL(exists);
                            }
                            //明细表数据同步
                            if (dto.LotTemplateDetailList != null && dto.LotTemplateDetailList.Count > 0)
                            {
                                foreach (LotTemplateDetailEditDTO detailItem in dto.LotTemplateDetailList)
                                {
                                    LotTemplateDetailEditDTO detialdto = CommonMethod.MapData<LotTemplateDetailEditDTO, LotTemplateDetailEditDTO>(detailItem, new LotTemplateDetailEditDTO());
                                    // Details are keyed by LOT_TEMPLATE_ID plus LOT_ATTR_FIELD,
                                    // both read from the detail itself rather than from the header
                                    // dto. Each detail is therefore matched under the template id
                                    // it carries.
                                    var exists2 = lotTemplateRepositoryDetail.GetByID(detialdto.LOT_TEMPLATE_ID, detialdto.LOT_ATTR_FIELD);
                                    if (exists2 == null)
                                    {
                                        lot_template_detail modelDetail = WmsAutoMapper.Mapper.Map<LotTemplateDetailEditDTO, lot_template_detail>(detialdto);
                                        AutoFillModelData(modelDetail);
                                        modelDetail.WH_ID = WhConfigDto.WH_GID;
                                        CommonMethod.ConvertNULL(modelDetail);
                                        lotTemplateRepositoryDetail.Insert(modelDetail);
                                    }
                                    else
                                    {
                                        // GetValueOrDefault treats a null sequence number like 0,
                                        // so both keep the stored number. Incoming null with
                                        // stored 3 leaves 3, while a nonzero number is passed to
                                        // the mapping below.
                                        if (detialdto.LOT_ATTR_SEQNO.GetValueOrDefault() == 0)
                                        {
                                            detialdto.LOT_ATTR_SEQNO = exists2.LOT_ATTR_SEQNO; //如果传过来的序号为0，则保留原来的序号，不能将其更新为0
                                        }
                                        new CommonMethod().MapDataByWhFieldSetting(detialdto, exists2, "lot_template_detail", "SYNC");
                                        exists2.WH_ID = WhConfigDto.WH_GID;
                                        AutoFillModelData(exists2);
                                        CommonMethod.ConvertNULL(exists2);
                                    }
                                }
                            }

                            // Reached only after the header and every detail were processed
                            // without an exception.
                            uow.Commit(true);
                                srList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = dto.LOT_TEMPLATE_ID,
                                    IS_OK = "Y",
                                    ERROR_MSG = ""
                                });
                            #endregion
                           
                        }
                        catch (Exception ex)
                        {
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.LOT_TEMPLATE_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                        
                    }
                    // The template and detail caches are each cleared once after the batch, and
                    // only for non-empty input.
                    CacheMethod.ClearCache<lot_template>(false, WhConfigDto);
                    CacheMethod.ClearCache<lot_template_detail>(false, WhConfigDto);
                }
            }
            return srList;
        }

        /// <summary>
        /// Deletes lot templates whose id equals any element of each string[] item, so one item can
        /// remove several templates. Details are deleted first, then headers, both in one Commit.
        /// No reference check is made, and no cache is cleared.
        /// </summary>
        private List<SyncResult> SyncDeleteLotTemplate(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<lot_template> lotTemplateRepository = rootScope.Resolve<CrudRepository<lot_template>>();
                CrudRepository<lot_template_detail> lotTemplateRepositoryDetail = rootScope.Resolve<CrudRepository<lot_template_detail>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        string[] delItem = item as string[];
                        try
                        {
                            #region 删除数据
                            // Contains over the array matches every element: {"T1","T2"} removes
                            // the details and headers of both T1 and T2 and reports DATA_ID
                            // "T1,T2".
                            lotTemplateRepositoryDetail.Delete(d => delItem.Contains(d.LOT_TEMPLATE_ID));
                            lotTemplateRepository.Delete(d=> delItem.Contains(d.LOT_TEMPLATE_ID));
                            uow.Commit(true);
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", delItem),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                            #endregion

                        }
                        catch (Exception ex)
                        {
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", delItem),
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// Deletes the units of measure whose ids are the elements of each string[] item, one result row per
        /// item, as SyncDeleteLotTemplate does for lot templates. No reference check is made.
        /// </summary>
        private List<SyncResult> SyncDeleteUom(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                // The non-generic CrudRepositoryBase is resolved, and the entity type is given per
                // call as Delete<uom>.
                var repository = rootScope.Resolve<CrudRepositoryBase>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                // The ?? turns a null list into an empty loop, so the result is an empty list, the
                // same outcome as the count checks in the older methods.
                foreach (object item in objList ?? new List<object>())
                {
                    string[] delItem = item as string[];
                    try
                    {
                        // Every UOM_ID in the item is a delete target, and the item's deletes are
                        // committed together right after.
                        repository.Delete<uom>(d => delItem.Contains(d.UOM_ID));
                        uow.Commit(true);
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// Deletes the BOMs (with their components) whose ids are the elements of each string[] item, one result row per
        /// item, as SyncDeleteLotTemplate does for lot templates. No reference check is made.
        /// </summary>
        /// <summary>
        /// 按成品SKU取BOM: the owner's BOM of the SKU (an active one first) with its lines; Bom is null and
        /// Details empty when the SKU has none
        /// </summary>
        public SCM.WMS7.DTO.BomInfo GetBomInfoByBomSku(string ownerId, string skuId)
        {
            // Resolved from the class's unity container rather than a per-call child scope built
            // from a WhConfigDto.
            var repository = unity.Resolve<CrudRepositoryBase>();
            // OrderByDescending on a bool key puts true before false, so a BOM with IS_ACTIVE "Y"
            // wins: B1 (N) and B2 (Y) give B2. When no BOM is active, the first one GetByQuery
            // returned is taken, because this ordering keeps equal keys in their original order.
            var bom = repository.GetByQuery<bom>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId, true)
                .OrderByDescending(n => n.IS_ACTIVE == "Y").FirstOrDefault();
            // The detail query runs only when a BOM was found, and it matches lines on that BOM's
            // BOM_ID.
            return new SCM.WMS7.DTO.BomInfo
            {
                Bom = bom,
                Details = bom == null ? new List<bom_detail>() : repository.GetByQuery<bom_detail>(n => n.BOM_ID == bom.BOM_ID, true)
            };
        }

        /// <summary>
        /// 同步箱型(CartonEditDTO): 不存在则新增, 存在则按同步字段设置更新
        /// </summary>
        private List<SyncResult> SyncCartonGroup(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<carton> cartonRepository = rootScope.Resolve<CrudRepository<carton>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                // A null list gives an empty loop and an empty result, as in the other ?? style
                // methods.
                foreach (object item in objList ?? new List<object>())
                {
                    // Mapped before the try, so dto.CARTON_ID can be reported on both result
                    // paths.
                    CartonEditDTO dto = CommonMethod.MapData<Object, CartonEditDTO>(item, new CartonEditDTO());
                    try
                    {
                        var exists = cartonRepository.GetByID(dto.CARTON_ID);
                        if (exists == null)
                        {
                            // The new row is built with CommonMethod.MapData rather than
                            // AutoMapper, and no WH_ID is assigned here.
                            carton model = CommonMethod.MapData<CartonEditDTO, carton>(dto, new carton());
                            AutoFillModelData(model);
                            CommonMethod.ConvertNULL(model);
                            cartonRepository.Insert(model);
                        }
                        else
                        {
                            // An existing carton is updated on its tracked row through the carton
                            // SYNC field settings, and the Commit below writes it.
                            new CommonMethod().MapDataByWhFieldSetting(dto, exists, "carton", "SYNC");
                            AutoFillModelData(exists);
                            CommonMethod.ConvertNULL(exists);
                        }
                        // One commit per carton, so earlier cartons stay committed when a later
                        // one fails. This method clears no cache.
                        uow.Commit(true);
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = dto.CARTON_ID, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = dto.CARTON_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// 删除箱型: each item is the string[] of CARTON_IDs to delete (as SyncDeleteBom)
        /// </summary>
        private List<SyncResult> SyncDeleteCartonGroup(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var repository = rootScope.Resolve<CrudRepositoryBase>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (object item in objList ?? new List<object>())
                {
                    string[] delItem = item as string[];
                    try
                    {
                        // Every CARTON_ID in the item is deleted in one call and then committed.
                        // No reference check or cache clear follows.
                        repository.Delete<carton>(d => delItem.Contains(d.CARTON_ID));
                        uow.Commit(true);
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// 同步BOM表头(BomEditDTO): 不存在则新增, 存在则按同步字段设置更新
        /// </summary>
        private List<SyncResult> SyncBom(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<bom> bomRepository = rootScope.Resolve<CrudRepository<bom>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (object item in objList ?? new List<object>())
                {
                    // Mapped before the try, so dto.BOM_ID is available to both result rows.
                    BomEditDTO dto = CommonMethod.MapData<Object, BomEditDTO>(item, new BomEditDTO());
                    try
                    {
                        // An empty SKU owner is derived from the owner, as BomService.SaveBom does.
                        if (string.IsNullOrEmpty(dto.SKU_OWNER_ID))
                        {
                            dto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(dto.OWNER_ID, rootScope.GetWorkContext<IWmsWorkContext>());
                        }
                        // The SKU owner is filled before this lookup, so both the insert and the
                        // update paths see the derived value.
                        var exists = bomRepository.GetByID(dto.BOM_ID);
                        if (exists == null)
                        {
                            // As with cartons, the header is built with CommonMethod.MapData and
                            // no WH_ID is assigned.
                            bom model = CommonMethod.MapData<BomEditDTO, bom>(dto, new bom());
                            AutoFillModelData(model);
                            CommonMethod.ConvertNULL(model);
                            bomRepository.Insert(model);
                        }
                        else
                        {
                            // Only the header is synced here, and bom_detail rows are left as they
                            // are.
                            new CommonMethod().MapDataByWhFieldSetting(dto, exists, "bom", "SYNC");
                            AutoFillModelData(exists);
                            CommonMethod.ConvertNULL(exists);
                        }
                        // Each BOM header gets its own commit and result row.
                        uow.Commit(true);
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = dto.BOM_ID, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = dto.BOM_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// 同步BOM及其明细(BomInfo): 表头和明细不存在则新增, 存在则更新
        /// </summary>
        private List<SyncResult> SyncBomInfo(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<bom> bomRepository = rootScope.Resolve<CrudRepository<bom>>();
                CrudRepository<bom_detail> bomDetailRepository = rootScope.Resolve<CrudRepository<bom_detail>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (object item in objList ?? new List<object>())
                {
                    // Items that are not a BomInfo are replaced by a new BomInfo instead of being
                    // read.
                    SCM.WMS7.DTO.BomInfo info = item as SCM.WMS7.DTO.BomInfo ?? new SCM.WMS7.DTO.BomInfo();
                    // bomId is read before the try, with ?. guarding a null Bom, so both result
                    // rows can report it.
                    var bomId = info.Bom?.BOM_ID;
                    try
                    {
                        var exists = bomRepository.GetByID(bomId);
                        if (exists == null)
                        {
                            // The incoming bom entity itself is filled, converted and inserted,
                            // with no mapping into a new object.
                            AutoFillModelData(info.Bom);
                            CommonMethod.ConvertNULL(info.Bom);
                            bomRepository.Insert(info.Bom);
                        }
                        else
                        {
                            // For an existing header, the incoming entity's fields are copied onto
                            // the tracked row through the bom SYNC field settings.
                            new CommonMethod().MapDataByWhFieldSetting(info.Bom, exists, "bom", "SYNC");
                            AutoFillModelData(exists);
                            CommonMethod.ConvertNULL(exists);
                        }
                        // A null Details list is treated as empty, so the header alone is synced.
                        foreach (var detail in info.Details ?? new List<bom_detail>())
                        {
                            // Each line's BOM_ID is overwritten with the header's id, so lines
                            // attach to the header whatever id they carry. A header B1 with a line
                            // holding B9 saves that line under B1.
                            detail.BOM_ID = bomId;
                            // Lines are keyed by BOM_ID plus COMPONENT_SKU_ID, and lines missing
                            // from the input are not removed.
                            var existsDetail = bomDetailRepository.GetByID(detail.BOM_ID, detail.COMPONENT_SKU_ID);
                            if (existsDetail == null)
                            {
                                AutoFillModelData(detail);
                                CommonMethod.ConvertNULL(detail);
                                bomDetailRepository.Insert(detail);
                            }
                            else
                            {
                                new CommonMethod().MapDataByWhFieldSetting(detail, existsDetail, "bom_detail", "SYNC");
                                AutoFillModelData(existsDetail);
                                CommonMethod.ConvertNULL(existsDetail);
                            }
                        }
                        // The header and all its lines are committed together, and a failure at
                        // any point reports the whole BOM as N.
                        uow.Commit(true);
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = bomId, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = bomId, IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// Deletes BOMs for every id in each string[] item, one Commit per item. No reference check
        /// is made.
        /// </summary>
        private List<SyncResult> SyncDeleteBom(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var repository = rootScope.Resolve<CrudRepositoryBase>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (object item in objList ?? new List<object>())
                {
                    string[] delItem = item as string[];
                    try
                    {
                        // Lines are deleted before headers, and both go into the same Commit.
                        repository.Delete<bom_detail>(d => delItem.Contains(d.BOM_ID));
                        repository.Delete<bom>(d => delItem.Contains(d.BOM_ID));
                        uow.Commit(true);
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        srList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return srList;
        }

        /// <summary>
        /// Upserts lot attribute codes keyed by the pair GROUP_ID and CODE_ID, following the same
        /// insert-or-update pattern as SyncCarrier.
        /// </summary>
        private List<SyncResult> SyncLotAttrCode(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<lot_attribute_code> lacRepository = rootScope.Resolve<CrudRepository<lot_attribute_code>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        LotAttributeCodeEditDTO dto = CommonMethod.MapData<Object, LotAttributeCodeEditDTO>(item, new LotAttributeCodeEditDTO());
                        try
                        {
                            #region 数据同步
                            // The composite key is passed in the order GROUP_ID, CODE_ID, and both
                            // parts must match for the row to be updated rather than inserted.
                            var exists = lacRepository.GetByID(dto.GROUP_ID, dto.CODE_ID);
                            if (exists == null)
                            {
                                lot_attribute_code model = WmsAutoMapper.Mapper.Map<LotAttributeCodeEditDTO, lot_attribute_code>(dto);
                                AutoFillModelData(model);
                                // WH_ID is assigned after AutoFillModelData on both the insert and
                                // the update path.
                                model.WH_ID = WhConfigDto.WH_GID;
                                CommonMethod.ConvertNULL(model);
                                lacRepository.Insert(model);
                            }
                            else
                            {
                                new CommonMethod().MapDataByWhFieldSetting(dto, exists, "lot_attribute_code", "SYNC");
                                exists.WH_ID = WhConfigDto.WH_GID;
                                AutoFillModelData(exists);
                                CommonMethod.ConvertNULL(exists);
                            }
                            #endregion
                            uow.Commit(true);
                            // DATA_ID joins the two key parts with a pipe: GROUP_ID "COLOR" and
                            // CODE_ID "RED" report "COLOR|RED".
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.GROUP_ID + "|" + dto.CODE_ID,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception ex)
                        {
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.GROUP_ID + "|" + dto.CODE_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                        
                    }
                    // The lot_attribute_code cache is cleared once after the batch, and only for
                    // non-empty input.
                    CacheMethod.ClearCache<lot_attribute_code>(false, WhConfigDto);
                }
            }
            return srList;
        }

        /// <summary>
        /// Upserts units of measure by UOM_ID in the same way as SyncCarrier, without the
        /// DOMAIN_NAME handling. WH_ID comes from WhConfigDto on both paths.
        /// </summary>
        private List<SyncResult> SyncUom(List<Object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> srList = new List<SyncResult>();
            using (var rootScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<uom> uomRepository = rootScope.Resolve<CrudRepository<uom>>();
                UnitOfWork<scmwmsContext> uow = rootScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (object item in objList)
                    {
                        // Mapped before the try, so dto.UOM_ID is available to both result rows.
                        UomEditDTO dto = CommonMethod.MapData<Object, UomEditDTO>(item, new UomEditDTO());
                        try
                        {
                            #region 数据同步
                            var exists = uomRepository.GetByID(dto.UOM_ID);
                            if (exists == null)
                            {
                                uom model = WmsAutoMapper.Mapper.Map<UomEditDTO, uom>(dto);
                                AutoFillModelData(model);
                                model.WH_ID = WhConfigDto.WH_GID;
                                CommonMethod.ConvertNULL(model);
                                uomRepository.Insert(model);
                            }
                            else
                            {
                                // An existing unit is updated on its tracked row through the uom
                                // SYNC field settings.
                                new CommonMethod().MapDataByWhFieldSetting(dto, exists, "uom", "SYNC");
                                exists.WH_ID = WhConfigDto.WH_GID;
                                AutoFillModelData(exists);
                                CommonMethod.ConvertNULL(exists);
                            }
                            #endregion
                            // One commit per unit, so each result row reflects that unit alone.
                            uow.Commit(true);
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.UOM_ID,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception ex)
                        {
                            srList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = dto.UOM_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                        
                    }
                    // The uom cache is cleared once after the batch, and only for non-empty input.
                    CacheMethod.ClearCache<uom>(false, WhConfigDto);
                }
            }
            return srList;
        }
    }
}
