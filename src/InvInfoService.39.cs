/*
 * Stock-count helpers for the inventory service. They spread hold quantities onto inventory rows,
 * test whether a count rule releases its hold on transfer confirmation, derive a count's status
 * from its detail lines, and import counted lines. On import, SaveImportInvCountInfoNew checks
 * each row against the count's existing lines, the owner SKU cache and the pack service, and fills
 * its case quantity through FullInvCountDetail. It then hands the valid rows to
 * SaveInvCountDetails, which runs ExecInvCount for each row inside one database transaction and
 * commits or rolls back the whole batch. The import returns only the rows that failed, each paired
 * with its message.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Template;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.DependencyResolution;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Globalization;
using Quantum.FrameWorkCore.HttpUtilityExtensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Serialization;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.VAS;
using SCM.WMS7.DTO.QueryParam;
using SCM.WMS7.DTO.QueryParam.VAS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Data;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data;

namespace SCM.WMS7.Service
{
  public partial class InvInfoService : BaseService, IOutboundInfoService
  {
      #region 盘点计算可用量

      /// <summary>
      /// 计算库存可用量
      /// </summary>
      /// <param name="holdList"></param>
      /// <param name="invs"></param>
      private void CalcAvailableQtyByInvHold(List<inv_hold> holdList,List<vinventory_std> invs)
      {
          // Nothing to spread when there are no holds or no inventory rows, so the inventory rows
          // are left unchanged.
          if (holdList == null || !holdList.Any()) { return; }
          if (invs == null || !invs.Any()) { return; }

          // Holds and inventory rows are matched on this same set of fields, so a hold only
          // reaches rows with the same owner, SKU, location, lot, LPN and case.
          List<string> groupByFields = new List<string>() { "OWNER_ID", "SKU_ID", "LOC", "LOT", "LPN_ID", "CASE_ID" };

          // Total hold per key, with a null HOLD_QTY counted as 0; several holds on the same key
          // add up into one amount.
          Dictionary<string, decimal> holdGroup = holdList.GroupBy(p => CommonMethod.GenerateUniqueKey(p, groupByFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList().Sum(s => s.HOLD_QTY??0));

          Dictionary<string, List<vinventory_std>> invGroup = invs.GroupBy(p => CommonMethod.GenerateUniqueKey(p, groupByFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());

          // Each key's hold total is poured into its inventory rows in list order. Every row is
          // raised toward INV_QTY until the total is used up. Hold keys with no matching inventory
          // row are skipped.
          foreach (var holdItem in holdGroup)
          {
              if(invGroup.ContainsKey(holdItem.Key))
              {
                  decimal qty = holdItem.Value;
                  foreach (var invItem in invGroup[holdItem.Key])
                  {
                      // The room in a row is INV_QTY minus AVAILABLE_QTY. For example, a hold of
                      // 10 on rows (INV 8, AVAILABLE 2) and (INV 5, AVAILABLE null) gives the
                      // first row 6, making it 8 with 4 left. The second row then gets 4, making
                      // it 4, and the loop stops.
                      decimal val = Math.Min(qty, invItem.INV_QTY - (invItem.AVAILABLE_QTY ?? 0));
                      // A full or over-full row, or a zero or negative remaining total, makes val
                      // zero or less, so the row is left as it is.
                      if (val >0)
                      {
                          // If AVAILABLE_QTY is null, it is counted as 0 here, as when the room
                          // was worked out.
                          invItem.AVAILABLE_QTY = (invItem.AVAILABLE_QTY ?? 0) + val;
                          qty = qty - val;
                          if (qty <= 0) break;
                      }
                  }
              }

          }

      }
      /// <summary>
      /// 运输自动解锁
      /// </summary>
      /// <param name="countRule"></param>
      /// <returns></returns>
      private bool IsUnHoldWhenTransferConfirm(inv_count_rule countRule)
      {
          // Returns true only when the rule exists, has IS_INV_HOLD set to "Y", and stores as
          // UNHOLD_TIME the ordinal of WhenTransferConfirm written as a string.
          if (countRule == null) return false;

          if (countRule.IS_INV_HOLD != "Y") return false;

          if (countRule.UNHOLD_TIME != UnholdTime.WhenTransferConfirm.Ordinal().ToString())
              return false;

          return true;
      }

      /// <summary>
      /// 获取盘点单状态
      /// </summary>
      /// <param name="countId"></param>
      /// <param name="detailType"></param>
      /// <returns></returns>
      private int GetInvCountStatus(string countId, string detailType)
      {
          // Loads every detail line of the given count and detail type, passing the repository's
          // extra flag as true.
          var countDetail = _inv_count_detailRepository.GetByQuery(q => q.INVCOUNT_ID == countId &&
                                                                             q.INVCOUNT_DETAIL_TYPE == detailType, true);

          // Compares the number of confirmed lines with the total. An empty detail list gives 0 ==
          // 0 and so is reported as Confirmed.
          if (countDetail.FindAll(q => q.INVCOUNT_STATUS_SC == InvCountStatus.Confirmed).Count == countDetail.Count)
          {
              return InvCountStatus.Confirmed;

          }else
          {
              return InvCountStatus.PartConfirmed;
          }
      }

      #endregion

      #region 保存盘点明细
      public List<SyncResult> SaveInvCountDetails(string invCountId, string type, List<InvCountDetailQueryDTO> detailDtos)
      {
          List<SyncResult> rslt = new List<SyncResult>();
          // An empty input opens no transaction and returns an empty result list.
          if(detailDtos == null || detailDtos.Count == 0) { return rslt; }

          IWmsWorkContext workContext = pubunity;

          UnitOfWork<scmwmsContext> unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
          UnitOfWorkWrap<scmwmsContext> commonFacade = workContext.Resolve<UnitOfWorkWrap<scmwmsContext>>();

          // Automatic change detection is switched off while the rows are processed. The explicit
          // DetectChanges before commit is what makes the tracked edits visible to the save.
          unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

          // One transaction covers the whole batch, so the rows are saved together or not at all.
          var trans = unitOfWork.DataContext.Database.BeginTransaction();

          //由于盘点执行过程中，在保存盘点日志进行重复盘点验证的时候，会出现盘点成功后，重复盘点，后面盘点将前面的数据给遗漏的情况
          //当出现重复盘点的时候，不需要进行事务的回滚
          var passBusiessErrorCodes = new List<string>() { "INVCOUNT000001" };

          // The next free line number comes from the lines already stored for this count and type.
          var nextLineId = GetNextLineId(workContext.Resolve<CrudRepository<inv_count_detail>>(), n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_DETAIL_TYPE == type);

          var maxLineId = detailDtos.Max(m => m.LINE_ID);

          // Raised past the largest LINE_ID in the input so new lines cannot collide with incoming
          // ones. For example, a stored next value of 5 and an input maximum of 7 give 8, and rows
          // with LINE_ID 0 then get 8, 9, and so on.
          if (nextLineId <= maxLineId)
          {
              nextLineId = maxLineId + 1;
          }

          foreach (var item in detailDtos)
          {
              try
              {
                  // Each row is counted separately. A thrown exception is caught per row, so the
                  // remaining rows are still attempted.
                  var sr = ExecInvCount(invCountId,
                                        type,
                                        item.LOC,
                                        item.COUNT_QTY,
                                        new InvCountScanPara
                                        {
                                            skuid = item.SKU_ID,
                                            caseid = item.CASE_ID,
                                            lpnId = item.LPN_ID,
                                            externallot = item.EXTERNAL_LOT,
                                            producedate = item.PRODUCE_DATE,
                                            expiredate = item.EXPIRE_DATE,
                                            ownerid = item.OWNER_ID,
                                            lotattr01 = item.LOT_ATTR01,
                                            lotattr02 = item.LOT_ATTR02,
                                            lotattr03 = item.LOT_ATTR03,
                                            lotattr04 = item.LOT_ATTR04,
                                            lotattr05 = item.LOT_ATTR05,
                                            lotattr06 = item.LOT_ATTR06,
                                            lotattr07 = item.LOT_ATTR07,
                                            lotattr08 = item.LOT_ATTR08,
                                            lotattr09 = item.LOT_ATTR09,
                                            lotattr10 = item.LOT_ATTR10,
                                            lotattr11 = item.LOT_ATTR11,
                                            lotattr12 = item.LOT_ATTR12,
                                            lotattr13 = item.LOT_ATTR13,
                                            lotattr14 = item.LOT_ATTR14,
                                            lotattr15 = item.LOT_ATTR15,
                                            lotattr16 = item.LOT_ATTR16,
                                            lotattr17 = item.LOT_ATTR17,
                                            lotattr18 = item.LOT_ATTR18,
                                            lotattr19 = item.LOT_ATTR19,
                                            lotattr20 = item.LOT_ATTR20,
                                            lotattr21 = item.LOT_ATTR21,
                                            lotattr22 = item.LOT_ATTR22,
                                            lotattr23 = item.LOT_ATTR23,
                                            lotattr24 = item.LOT_ATTR24,
                                            lotattr25 = item.LOT_ATTR25,
                                            lotattr26 = item.LOT_ATTR26,
                                            lotattr27 = item.LOT_ATTR27,
                                            lotattr28 = item.LOT_ATTR28,
                                            lotattr29 = item.LOT_ATTR29,
                                            lotattr30 = item.LOT_ATTR30,
                                            factorycode = item.FACTORY_CODE,
                                            storagelocation = item.STORAGE_LOCATION,
                                            skuproperty = item.SKU_PROPERTY,
                                            receiptid = item.RECEIPT_ID,
                                            keylot = item.KEY_LOT,
                                        },
                                        item.DIFF_QTY,
                                        item.LINE_ID <= 0 ? nextLineId++ : item.LINE_ID,
                                        null,
                                        null,                
                                        default(bool),
                                        null//盘点保存图片，在导入的时候是不需要保存的
                                        );
                  // An empty result from the count means success, so one OK result is recorded for
                  // the row. Otherwise each returned result is tied to the row that produced it.
                  if (sr.Count == 0)
                  {
                      rslt.Add(new SyncResult { DATA = item, IS_OK = "Y" });
                  }
                  else
                  {
                      foreach (var rs in sr)
                      {
                          rs.DATA = item;
                      }
                      rslt.AddRange(sr);
                  }                  
              }
              catch (Exception ex)
              {
                  // Exception results carry no ERROR_MSG_CODE, so they are never in the
                  // pass-through list and always cause the rollback below.
                  rslt.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA = item });
              }
          }

          // Any failure other than the pass-through code rolls back the whole batch. Every result,
          // including rows that succeeded, is then marked "N" because none of them was kept.
          if (rslt.Any(n => n.IS_OK == "N" && !passBusiessErrorCodes.Contains(n.ERROR_MSG_CODE)))
          {
              try
              {
                trans.Rollback();
              }
              finally
              {
                trans?.Dispose();
              }
              foreach (var item in rslt)
              {
                  item.IS_OK = "N";
              }
              return rslt;
          }

          try
          {
              unitOfWork.DataContext.ChangeTracker.DetectChanges();

              // Pending work in the wrapper is first pushed into the unit of work, then the unit
              // of work saves, and only then is the database transaction committed.
              commonFacade.OnlyCommitToUnitOfWork();
              unitOfWork.Commit(true);

              trans.Commit();
          }
          catch (Exception ex)
          {
              // A failed commit replaces all earlier results with one failure per input row
              // carrying the commit error. A failure of the rollback itself is only logged.
              rslt.Clear();
              foreach (var item in detailDtos)
              {
                  rslt.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA = item });
              }

              try
              {
                  trans.Rollback();
              }
              catch (Exception ex1)
              {
                  LogEx.LogDebug(ex1.Message);
              }
          }
        finally
        {
          trans?.Dispose();
        }

        return rslt;
      }
      #endregion

      public void SetIsUpdateCountDetailLotByImportLot(bool isUpdate)
      {
          // Stores the flag in the shared service field for later count operations to read.
          isUpdateCountDetailLotByImportLot = isUpdate;
      }

      #region 批量导入盘点结果的新方法
      public List<object> SaveImportInvCountInfoNew(string id, string operation, List<object> invCountDetailList)
      {
        List<object> rsList = new List<object>();
        if (string.IsNullOrEmpty(id))
        {
            // An empty id is rejected with a business error before anything else is done.
            throw new BusinessException(C.R("INVCOUNT_ID") + C.R("VAS_000357"));
        }
        if (invCountDetailList == null || invCountDetailList.Count == 0) { return rsList; }

        var ownerInfo = pubunity.Resolve<CacheOwnerInfo>();
        var skuPackService = pubunity.Resolve<ISkuPackService>();
        var detailDal = pubunity.Resolve<CrudRepository<inv_count_detail>>();
        // id is read as "countId,detailType": the part before the first comma is the count id and
        // the part after it is the detail type.
        var strid = id.Split(',')[0];

        var detailType = id.Split(',')[1];

        List<InvCountDetailQueryDTO> countDetailList = new List<InvCountDetailQueryDTO>();

            // Every element is expected to be an InvCountDetailQueryDTO, since the rows are cast
            // to that type here and below.
            List<decimal> lineIds = invCountDetailList.Select(n => (n as InvCountDetailQueryDTO).LINE_ID).ToList();

            // Loads the stored lines whose line numbers appear in the import, so each row can be
            // compared with the line it targets.
            var exitDetail =
                    detailDal.GetByQuery(
                        q => q.INVCOUNT_ID == strid && q.INVCOUNT_DETAIL_TYPE == detailType && lineIds.Contains(q.LINE_ID), true);

            var firstData = invCountDetailList.First() as InvCountDetailQueryDTO;

            // The owner whose SKU cache is filled is taken from the first row, with SKU_OWNER_ID
            // preferred over OWNER_ID.
            string detailOwnerId = string.IsNullOrEmpty(firstData.SKU_OWNER_ID)
                        ? firstData.OWNER_ID : firstData.SKU_OWNER_ID;

            List<string> skuIds = exitDetail.Select(q => q.SKU_ID).Distinct().ToList();
            
            // SKUs of the stored lines are added to the owner cache, and their packs are
            // registered ahead of the per-row lookups.
            ownerInfo.AddSkus(detailOwnerId, skuIds.ToArray());
            var skuList = ownerInfo.GetSkus(detailOwnerId);

            var packIds = skuList.Select(q => q.PACK_ID).Distinct().ToList();
            skuPackService.Register2(packIds);

            foreach (var d in invCountDetailList)
            {
                // Works on a converted copy of the row. The untouched original d is the object
                // reported back in any error entry.
                InvCountDetailQueryDTO detailDto = (d as InvCountDetailQueryDTO).ToConvertValue<InvCountDetailQueryDTO>();

        //明细的盘点单ID不为空,且前台传入的盘点单ID与导入文件的盘点单ID不一致时,进行提示
                if (!string.IsNullOrEmpty(detailDto.INVCOUNT_ID) && detailDto.INVCOUNT_ID != strid)
                {
                    // Each error entry is a two-item list: the original row and its message.
                    rsList.Add(new List<object> { d, String.Format(C.R("InvInfoService_000517"), strid) });
                    continue;
                }

                string errorMsg = null;
                string detailSkuOwnerId = string.IsNullOrEmpty(detailDto.SKU_OWNER_ID) ? detailDto.OWNER_ID : detailDto.SKU_OWNER_ID;

                // SKU and owner are both required. When the row targets an existing line, it may
                // not change that line's SKU, and a blank pack is taken from that line.
                if (!string.IsNullOrEmpty(detailDto.SKU_ID) && !string.IsNullOrEmpty(detailDto.OWNER_ID))
                {
                    var oldDetail = exitDetail.FirstOrDefault(f => f.LINE_ID == detailDto.LINE_ID);

                    if (oldDetail != null)
                    {
                        if (detailDto.SKU_ID != oldDetail.SKU_ID)
                        {
                            errorMsg = C.R("InvInfoService_000518");
                        }
                        if(string.IsNullOrEmpty(detailDto.PACK_ID))
                        {
                            detailDto.PACK_ID = oldDetail.PACK_ID;
                        }
                    }
                }
                else
                {
                    errorMsg = C.R("InvInfoService_000519");
                }

                // The SKU is looked up under the row's own SKU owner, or under its owner when no
                // SKU owner is given.
                var skuInfo = ownerInfo.GetSku(detailSkuOwnerId, detailDto.SKU_ID);

                // Later checks overwrite errorMsg, so only the last failing check is reported. For
                // example, a changed SKU together with an unknown pack reports the pack message.
                if (skuInfo == null)
                {
                    errorMsg = C.R("VAS_000260");
                }
                if (string.IsNullOrEmpty(detailDto.PACK_ID))
                {
                    detailDto.PACK_ID = skuInfo?.PACK_ID;
                }
                else
                {
                    // An explicitly given pack must exist in the pack service. A blank pack falls
                    // back to the SKU's pack, or stays null when the SKU was not found.
                    skuPackService.Init(detailDto.PACK_ID);

                    if (!skuPackService.HasPack)
                    {
                        errorMsg = string.Format(C.R("InvInfoService_000520"), detailDto.PACK_ID);
                    }
                }
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    rsList.Add(new List<object> { d, errorMsg });
                    continue;
                }

                // Only rows that passed every earlier check get their case quantity filled and go
                // through the count-data check.
                FullInvCountDetail(pubunity, detailDto, skuPackService);
                //校验盘点数据
                errorMsg = checkInvCountDetail(detailDto);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    rsList.Add(new List<object> { d, errorMsg });
                }
                else
                {
                    countDetailList.Add(detailDto);
                }
            }
            // Saves the valid rows as one batch and keeps only the failed results. Because any
            // real failure marks the whole batch "N", one bad save reports every saved row.
            var syncResult = SaveInvCountDetails(strid, detailType, countDetailList).Where(w => w.IS_OK == "N").ToList();

            if (syncResult.Count > 0)
            {
                rsList.AddRange(syncResult.Select(n => new List<object> { n.DATA, n.ERROR_MSG }));
            }

        // An empty list means every row was accepted and saved.
        return rsList;
      }



      #endregion


      /// <summary>Fills the imported count line from its pack: CASE_LEVEL_QTY is the case pack quantity (0 without a case level), as the count itself fills it.</summary>
      private void FullInvCountDetail(IWmsWorkContext unity, InvCountDetailQueryDTO detailDto, ISkuPackService skuPackService)
      {
          // Points the shared pack service at this row's pack, so CasePack belongs to this pack
          // and not to the one set up last.
          skuPackService.Init(detailDto.PACK_ID);
          // Becomes 0 when the pack has no case level, or when the case pack's PACK_QTY is null.
          detailDto.CASE_LEVEL_QTY = skuPackService.CasePack?.PACK_QTY ?? 0;
      }
  }
}
