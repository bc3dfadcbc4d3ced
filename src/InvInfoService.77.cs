/*
 * Saves a batch of detail lines for one inventory transfer order and returns one SyncResult per
 * outcome. It first reads the header named by the first line's OTRANSFER_ID and rejects the whole
 * batch unless that header exists and is New. It then loads the SKUs and packs the lines refer to
 * in two queries, so that each line is checked against those in-memory lists. Each line is
 * validated, given defaults, mapped to an inv_otransfer_detail row, inserted or updated, and
 * committed on its own. A failure adds a failed result for that line and moves on to the next one.
 * When at least one line was committed, a post-save processor for Module.InventoryMoveOrder runs
 * over the committed line ids, and its results are appended.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CollectionEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.CommonModels.Model;
using Quantum.FrameWorkCore.Core;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.MQ;
using SCM.WMS7.MQ.MassTransit.Common;
using SCM.WMS7.MQ.MassTransit.InventTransfer;
using SCM.WMS7.MQ.RocketMQ.DTO;
using SCM.WMS7.Service.Bs;
using SCM.WMS7.Service.Bs.VAS;
using SCM.WMS7.Service.Cmd;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Constants;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Transaction.Management;
using SCM.WMS7.Service.Common.ValidUtil;
using SCM.WMS7.Service.Hub.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Log.DTO;
using SCM.WMS7.Service.Pl;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.SignalR.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Wm;
using SCM.WMS7.Service.Wm.VAS;
using SCM.WMS7.Service.WorkContextOptions;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Common.Extension;
using SCM.WMS7.Service.Mq.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库任务信息服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 保存库存借调单单据信息
        /// <summary>
        /// 保存库存借调单单据信息
        /// </summary>
        public List<SyncResult> SaveInvOtransferInfo(string operation, List<InvOtransferDetailEditDTO> invOtransferDetailList, IWmsWorkContext unity = null, import_setting importsetting = null,
        string allocation = "N", UnitOfWork<scmwmsContext> _unitofWork = null, bool isSetDefaultVal = true)
        {
            var userSessionID = UserContext.GetUserSessionID();
            var cacheProvider = CacheManager.GetCache();
            // The session warehouse supplies WH_ID for every SyncResult and every saved row; with
            // no warehouse in session, those fields are set to an empty string.
            DTO_WMS_WAREHOUSE_INFO wareHouseInfo = CommonHelper.GetWarehouseFromSession();
            // A caller-supplied container lets the repositories, the unit of work and the
            // default-rule processor below all come from the caller's scope; otherwise a container
            // is taken from UnityTool.
            if (unity == null)
                unity = UnityTool.GetUnityContainer();
            CrudRepository<inv_otransfer> repoInventoryTransfer = unity.Resolve<CrudRepository<inv_otransfer>>();
            CrudRepository<inv_otransfer_detail> repoInventoryTransferDetail = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            CrudRepository<inv_otransfer_opick_detail> repoInvOtransferOpickDetail = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            CrudRepository<inv_otransfer_status> repoInventoryTransferStatus = unity.Resolve<CrudRepository<inv_otransfer_status>>();

            CrudRepository<sku> repoSku = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<pack> repoPack = unity.Resolve<CrudRepository<pack>>();
            List<SyncResult> result = new List<SyncResult>();
            // Every commit and reset in the per-line loop goes through this instance, so a unit of
            // work passed in by the caller receives those per-line commits.
            if (_unitofWork == null)
            {
                _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            }
            // Used only to turn the Voided status code into its display name for the rejection
            // message.
            SysCodeSetting syscode = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, unity);

            var user = UserContext.GetLoginUser();
            // Next line number handed to new lines; it starts at 1 and is moved past the highest
            // existing LINE_ID once the header's details are read.
            int i = 1;
            // Header owner ids; when one stays empty, the matching per-line owner check in the
            // loop is skipped.
            string ownerid = "";
            string toownerid = "";
            string skuOwnerid = "";
            // Holds the header once it passes the status checks; the per-line SKU owner checks and
            // the post-save step read it.
            inv_otransfer inventory = null;
            List<sku> skuList = new List<sku>();
            List<pack> packList = new List<pack>();
            // The header checks and the SKU and pack loading use only the first line's
            // OTRANSFER_ID, while each saved line keeps whatever OTRANSFER_ID it carries. An empty
            // list skips all of this, runs no loop and returns an empty result.
            if (invOtransferDetailList.Count > 0)
            {
                var otransferid = invOtransferDetailList[0].OTRANSFER_ID;
                var ent = repoInventoryTransfer.GetByID(otransferid);
                if (ent != null)
                {
                    inventory = ent;
                    // Status checks run in this order: Closed, Voided, then any other status that
                    // is not New. Each adds a single failed result for the whole batch and returns
                    // before any line is written, so lines are added only under a New header.
                    if (ent.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Closed))
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = otransferid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}", otransferid, C.R("InvInfoService_000373"))
                        });

                        return result;
                    }

                    if (ent.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Voided))
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = otransferid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}", otransferid, string.Format(C.R("InvInfoService_000548"), syscode.GetDetailName(InvOtransferStatus.Voided.ToString())))
                        });

                        return result;
                    }
                    // Catches every remaining status other than New, after the Closed and Voided
                    // cases have their own messages.
                    if (!ent.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.New))
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = otransferid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}", otransferid, C.R("InvInfoService_000374"))
                        });

                        return result;
                    }
                }
                else
                {
                    // An unknown header id rejects the batch with one result, keyed only by the
                    // header id and with a blank line id.
                    result.Add(new SyncResult
                    {
                       WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                        DATA_ID = otransferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format("{0},{1}!", otransferid, C.R("VAS_000348"))
                    });

                    return result;
                }

                ownerid = ent.OWNER_ID;
                toownerid = ent.TO_OWNER_ID;

                var ownerIds = new List<string>() { ownerid, toownerid };
                // Both owners are fetched together so that the SKU-owner fallbacks below can read
                // either owner record.
                var owners = _repo.GetByIDs<owner>(n => n.OWNER_ID, ownerIds, false);

                var detail = repoInventoryTransferDetail.GetByQuery(q => q.OTRANSFER_ID == otransferid).ToList();
                if (detail != null && detail.Count > 0)
                {
                    i = Convert.ToInt32(detail.Max(m => m.LINE_ID)) + 1;
                }
                // The source SKU owner is resolved in three steps: the header's SKU_OWNER_ID if
                // set, otherwise the owner record's SKU_OWNER_ID, otherwise the owner id itself.
                // For example, a blank header value and an owner whose record carries SKU_OWNER_ID
                // "X" give "X". A missing owner record, or one whose value is null, falls back to
                // ownerid.
                skuOwnerid = !string.IsNullOrEmpty(ent.SKU_OWNER_ID)
                    ? ent.SKU_OWNER_ID
                    : owners.FirstOrDefault(n => n.OWNER_ID == ownerid)?.SKU_OWNER_ID ?? ownerid;
                // The target side uses the same three-step fallback, built from TO_SKU_OWNER_ID,
                // the target owner's record and toownerid.
                var toSkuOwnerid = !string.IsNullOrEmpty(ent.TO_SKU_OWNER_ID)
                    ? ent.TO_SKU_OWNER_ID
                    : owners.FirstOrDefault(n => n.OWNER_ID == toownerid)?.SKU_OWNER_ID ?? toownerid;

                // Source and target SKU ids are merged into one id list so that a single query can
                // fetch every SKU the batch names.
                List<string> skuids = invOtransferDetailList.Select(s => s.SKU_ID).Distinct().ToList();
                skuids = skuids.Union(invOtransferDetailList.Select(s => s.TO_SKU_ID).Distinct().ToList()).ToList();
                // The query accepts SKUs under either resolved SKU owner, so the list may hold the
                // same SKU_ID twice. The per-line lookups therefore also filter on OWNER_ID.
                skuList = repoSku.GetByQuery(q => (q.OWNER_ID == skuOwnerid || q.OWNER_ID == toSkuOwnerid) && skuids.Contains(q.SKU_ID), true).ToList();
                // Pack ids come from the default packs of the loaded SKUs plus any target pack ids
                // given on the lines. Both pack checks in the loop search only this list.
                List<string> packids = skuList.Select(s => s.PACK_ID).Distinct().ToList();
                packids = packids.Union(invOtransferDetailList.Select(s => s.TO_PACK_ID).Distinct().ToList()).ToList();
                packList = repoPack.GetByQuery(q => packids.Contains(q.PACK_ID), true).ToList();
            }

            // Collects the LINE_ID of each line that was committed; the post-save step runs only
            // when this list is not empty.
            var allOtransferProductQty = new List<decimal>();
            foreach (InvOtransferDetailEditDTO item in invOtransferDetailList)
            {
                // Each line has its own try block. An exception resets the unit of work, records a
                // failed result for that line and goes on to the next one, while lines committed
                // earlier stay saved.
                try
                {
                    // Outside edit mode, every line advances i, even one that keeps its own
                    // LINE_ID, and only lines with LINE_ID 0 take the counter. For example, with i
                    // = 6 and incoming LINE_IDs 0, 3, 0, the lines end up as 6, 3, 8. In edit
                    // mode, LINE_ID is kept as given and used to find the stored row.
                    if (!operation.ToLower().Equals("edit"))
                    {
                        item.LINE_ID = item.LINE_ID == 0 ? i : item.LINE_ID;
                        i++;
                    }

                    // A line's owner must equal the header owner; a blank value on either side
                    // skips the check, and a mismatch fails only this line.
                    if (!string.IsNullOrEmpty(ownerid) && !string.IsNullOrEmpty(item.OWNER_ID) && !item.OWNER_ID.Equals(ownerid))
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}," + C.R("BaseInfoService_000010") + ",{2},{3}," + C.R("InvInfoService_000549"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.OWNER_ID, ownerid)
                        });

                        continue;
                    }

                    // The same rule applies to the target owner, compared against the header's
                    // TO_OWNER_ID.
                    if (!string.IsNullOrEmpty(toownerid) && !string.IsNullOrEmpty(item.TO_OWNER_ID) && !item.TO_OWNER_ID.Equals(toownerid))
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}," + C.R("BaseInfoService_000010") + ",{2},{3}," + C.R("InvInfoService_000550"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.TO_OWNER_ID, toownerid)
                        });

                        continue;
                    }

                    // The line's SKU owner is compared with the header's SKU_OWNER_ID field
                    // itself, not with the fallback skuOwnerid resolved above. A blank line value
                    // is filled from that header field, so the SKU lookup below normally uses the
                    // header value.
                    if (!string.IsNullOrEmpty(item.SKU_OWNER_ID) && !item.SKU_OWNER_ID.Equals(inventory.SKU_OWNER_ID))
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}," + C.R("BaseInfoService_000010") + ",{2},{3}," + C.R("InvInfoService_000552"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_OWNER_ID, inventory.SKU_OWNER_ID)
                        });

                        continue;
                    }
                    else if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                        item.SKU_OWNER_ID = inventory.SKU_OWNER_ID;
                    }

                    // Mirrors the source rule for the target SKU owner: a mismatch with the header
                    // fails the line, and a blank value is copied from the header.
                    if (!string.IsNullOrEmpty(item.TO_SKU_OWNER_ID) && !item.TO_SKU_OWNER_ID.Equals(inventory.TO_SKU_OWNER_ID))
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}," + C.R("BaseInfoService_000010") + ",{2},{3}," + C.R("InvInfoService_000553"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.TO_SKU_OWNER_ID, inventory.TO_SKU_OWNER_ID)
                        });

                        continue;
                    }
                    else if (string.IsNullOrEmpty(item.TO_SKU_OWNER_ID))
                    {
                        item.TO_SKU_OWNER_ID = inventory.TO_SKU_OWNER_ID;
                    }


                    // A transfer quantity of zero or less rejects the line before any lookup is
                    // done.
                    if (CommonMethod.GetDecValue(item.OTRANSFER_QTY) <= 0)
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}," + C.R("InvInfoService_000378"), item.OTRANSFER_ID, item.LINE_ID.ToString())
                        });

                        continue;
                    }

                    // A negative pack factor is rejected, while zero passes; zero later means the
                    // target quantity is copied unchanged.
                    if (CommonMethod.GetDecValue(item.PACK_FACTOR) < 0)
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0},{1}," + C.R("InvInfoService_000554"), item.OTRANSFER_ID, item.LINE_ID.ToString())
                        });

                        continue;
                    }

                    if (!string.IsNullOrEmpty(item.SKU_ID))
                    {
                        // SKU lookup uses the line's SKU owner, or falls back to the resolved SKU
                        // owner when that is blank. The matched SKU supplies the name and, when none was
                        // given, the default pack.
                        var skuownerid = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? skuOwnerid : item.SKU_OWNER_ID;
                        var skuinfo = skuList.FirstOrDefault(f => f.OWNER_ID == skuownerid && f.SKU_ID == item.SKU_ID);
                        if (skuinfo != null)
                        {
                            item.SKU_NAME = skuinfo.SKU_NAME;
                            if (string.IsNullOrEmpty(item.PACK_ID))
                                item.PACK_ID = skuinfo.PACK_ID;
                        }
                        else
                        {
                            result.Add(new SyncResult
                            {
                               WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                                DATA_ID = item.OTRANSFER_ID,
                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format("{0},{1},{2}," + C.R("VAS_000260") + "," + C.R("InvInfoService_000359"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID)
                            });

                            continue;
                        }
                    }

                    if (!string.IsNullOrEmpty(item.TO_SKU_ID))
                    {
                        // The target SKU owner falls back to the line's TO_OWNER_ID only when
                        // TO_SKU_OWNER_ID is still blank, which can happen only if the header's
                        // TO_SKU_OWNER_ID was blank too.
                        var toskuownerid = string.IsNullOrEmpty(item.TO_SKU_OWNER_ID) ? item.TO_OWNER_ID : item.TO_SKU_OWNER_ID;
                        var skuinfo = skuList.FirstOrDefault(f => f.OWNER_ID == toskuownerid && f.SKU_ID == item.TO_SKU_ID);
                        if (skuinfo != null)
                        {
                            item.TO_SKU_NAME = skuinfo.SKU_NAME;
                            if (string.IsNullOrEmpty(item.TO_PACK_ID))
                                item.TO_PACK_ID = skuinfo.PACK_ID;
                        }
                        else
                        {
                            result.Add(new SyncResult
                            {
                                WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                                DATA_ID = item.OTRANSFER_ID,
                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format("{0},{1},{2}," + C.R("InvInfoService_000555") + "," + C.R("InvInfoService_000359"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID)
                            });

                            continue;
                        }
                    }

                    // Unit of measure resolution: with no UOM given, the pack's first detail row
                    // supplies UOM_ID, EA_UOM_ID and PACK_QTY. With a UOM given, the matching
                    // detail row supplies them. If no row matches, the given UOM stays and
                    // PACK_QTY is left unchanged.
                    if (!string.IsNullOrEmpty(item.PACK_ID))
                    {
                        // PACK_ID may have come from the matched SKU above, so a pack defaulted
                        // from the SKU is found in packList.
                        var packInfo = packList.FirstOrDefault(f => f.PACK_ID == item.PACK_ID);
                        if (packInfo != null)
                        {
                            var pd = packInfo.pack_detail.ToList();
                            if (pd != null)
                            {
                                if (string.IsNullOrEmpty(item.UOM_ID))
                                {
                                    var SinglePackDetail = pd.FirstOrDefault();
                                    if (SinglePackDetail != null)
                                    {
                                        item.UOM_ID = SinglePackDetail.UOM_ID;
                                        item.EA_UOM_ID = SinglePackDetail.UOM_ID;
                                        item.PACK_QTY = SinglePackDetail.PACK_QTY;
                                    }
                                }
                                else
                                {
                                    var SinglePackDetail = pd.FirstOrDefault(f => f.UOM_ID == item.UOM_ID);
                                    if (SinglePackDetail != null)
                                    {
                                        item.UOM_ID = SinglePackDetail.UOM_ID;
                                        item.EA_UOM_ID = SinglePackDetail.UOM_ID;
                                        item.PACK_QTY = SinglePackDetail.PACK_QTY;
                                    }
                                }
                            }
                        }
                        else
                        {
                            result.Add(new SyncResult
                            {
                               WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                                DATA_ID = item.OTRANSFER_ID,
                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format("{0},{1},{2}," + C.R("InvInfoService_000556") + "," + C.R("InvInfoService_000359"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID)
                            });

                            continue;
                        }
                    }


                    // The target pack is checked only for existence; its detail rows do not change
                    // any of the line's fields.
                    if (!string.IsNullOrEmpty(item.TO_PACK_ID))
                    {
                        var packInfo = packList.FirstOrDefault(f => f.PACK_ID == item.TO_PACK_ID);

                        if (packInfo == null)
                        {
                            result.Add(new SyncResult
                            {
                               WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                                DATA_ID = item.OTRANSFER_ID,
                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format("{0},{1},{2}," + C.R("InvInfoService_000557") + "," + C.R("InvInfoService_000359"), item.OTRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID)
                            });

                            continue;
                        }

                    }

                    // A missing status is set to New before validation, so the validator sees a
                    // status on every line.
                    if (item.OTRANSFER_STATUS_SC == 0)
                        item.OTRANSFER_STATUS_SC = InvOtransferStatus.New;

                    // Every failing field is joined into one comma-separated message, and the line
                    // is skipped without being written.
                    ValidatorResult validatorResult = item.ToValidate(isCheckDetailAll: true);
                    if (!validatorResult.IsValid)
                    {
                        result.Add(new SyncResult
                        {
                           WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Join(",", validatorResult.Validators.Select(s => string.Concat(C.R(s.Field), s.ErrorMessage)).ToArray())
                        });

                        continue;
                    }


                    // A target quantity of zero is derived from the source quantity. For example,
                    // OTRANSFER_QTY 3 with PACK_FACTOR 12 gives 36, rounded to 6 decimals, and
                    // PACK_FACTOR 0 gives 3. A target quantity already set to a non-zero value is
                    // kept.
                    if (CommonMethod.GetDecValue(item.TO_OTRANSFER_QTY) == 0)
                    {
                        if (CommonMethod.GetDecValue(item.PACK_FACTOR) > 0)
                            item.TO_OTRANSFER_QTY = Math.Round(CommonMethod.GetDecValue(item.OTRANSFER_QTY) * CommonMethod.GetDecValue(item.PACK_FACTOR), 6);
                        else
                            item.TO_OTRANSFER_QTY = CommonMethod.GetDecValue(item.OTRANSFER_QTY);
                    }


                    inv_otransfer_detail detailent = new inv_otransfer_detail();

                    // In edit mode the stored row is updated when one is found by header id and
                    // line id; otherwise the line is inserted as new. Outside edit mode, every
                    // line that passes the checks is inserted.
                    if (operation.ToLower() == "edit")
                    {
                        detailent = repoInventoryTransferDetail.GetByID(item.OTRANSFER_ID, item.LINE_ID);

                        if (detailent != null)
                        {
                            if (detailent.OTRANSFER_STATUS_SC == InvOtransferStatus.New)
                            {
                                // Runs only while the stored row is still New; rows in any other
                                // status are remapped without this call.
                                item.UpdateQty(0, "OTRANSFER_QTY", "TO_OTRANSFER_QTY", "PACK_QTY");
                            }


                            // Mapping onto the loaded entity updates it in place, so columns the
                            // mapping does not cover keep their stored values.
                            detailent = WmsAutoMapper.Mapper.Map<InvOtransferDetailEditDTO, inv_otransfer_detail>(item, detailent);
                            AutoFillModelData(detailent);

                            detailent.WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                            // ORIGINAL_QTY is reset to the current transfer quantity on every
                            // save, including edits.
                            detailent.ORIGINAL_QTY = detailent.OTRANSFER_QTY;
                            detailent.ConvertNULL();
                            repoInventoryTransferDetail.Update(detailent);
                        }

                        else
                        {
                            // Default rules for the line's owner are applied to the DTO before
                            // mapping, so the defaults reach the new row. They are applied only to
                            // inserted rows and only when isSetDefaultVal is true.
                            if (isSetDefaultVal)
                            {
                                var dataDefaultRuleProcessor = unity.Resolve<DataDefaultRuleInvOtransferDetailProcessor>();
                                dataDefaultRuleProcessor.Init(item.OWNER_ID);
                                dataDefaultRuleProcessor.SetInvOtransferDetailData(item);
                                dataDefaultRuleProcessor.SetDataDefault(item);
                            }

                            detailent = WmsAutoMapper.Mapper.Map<InvOtransferDetailEditDTO, inv_otransfer_detail>(item);
                            AutoFillModelData(detailent);

                            detailent.WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                            detailent.ORIGINAL_QTY = detailent.OTRANSFER_QTY;
                            detailent.ConvertNULL();
                            repoInventoryTransferDetail.Insert(detailent);
                        }
                    }
                    else
                    {
                        // The same default-rule step runs for non-edit inserts, again initialised
                        // with the line's own OWNER_ID.
                        if (isSetDefaultVal)
                        {
                            var dataDefaultRuleProcessor = unity.Resolve<DataDefaultRuleInvOtransferDetailProcessor>();
                            dataDefaultRuleProcessor.Init(item.OWNER_ID);
                            dataDefaultRuleProcessor.SetInvOtransferDetailData(item);
                            dataDefaultRuleProcessor.SetDataDefault(item);
                        }

                        detailent = WmsAutoMapper.Mapper.Map<InvOtransferDetailEditDTO, inv_otransfer_detail>(item);
                        AutoFillModelData(detailent);
                        detailent.WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                        detailent.ORIGINAL_QTY = detailent.OTRANSFER_QTY;
                        detailent.ConvertNULL();
                        repoInventoryTransferDetail.Insert(detailent);
                    }
                    // Committing per line makes each saved line independent, so a later failure
                    // does not undo it.
                    _unitofWork.Commit();
                    // The line id is recorded only after a successful commit, so the post-save
                    // step sees only persisted lines.
                    allOtransferProductQty.Add(detailent.LINE_ID);

                    result.Add(new SyncResult
                    {
                       WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                        DATA_ID = item.OTRANSFER_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception ex)
                {
                    // Reset drops the failed line's pending changes, which would otherwise be
                    // committed together with the next line.
                    _unitofWork.Reset();
                    result.Add(new SyncResult
                    {
                       WH_ID= wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty,
                        DATA_ID = item.OTRANSFER_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            // When no line was committed, because the input was empty or every line failed, the
            // post-save step is skipped. This also keeps the null header of an empty batch from
            // being read.
            if (allOtransferProductQty.IsEmpty())
            {
                return result;
            }
            // The post-save processor receives the header id, the committed line ids and the
            // allocation flag, which defaults to "N". Its results are added after the per-line
            // results.
            var psasd = new ProcessAfterSaveDetailInfo(inventory.OTRANSFER_ID, allOtransferProductQty, allocation);
            result.AddRange(ProcessAfterSaveDetailFactory.Create(unity, Module.InventoryMoveOrder, psasd).Process());

            return result;
        }
        #endregion
    }
}
