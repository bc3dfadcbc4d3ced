/*
 * Validates and prepares stock-up picking into a shipping container, and reports shortages once
 * picking details have been generated. CheckShippingContainer and CheckStockupDetail reject bad
 * input with BusinessException. GenerateStockupPickInfo spreads each task's requested quantity
 * over the stock-up rows of the same SKU, one DTO per share. StockupSortByPackLevel reorders rows
 * by pack level from pack_detail. ProcessInvShort reads the shared generatePickDetailBySkuResult
 * field, saves failure messages on matching rows, and throws.
 */
using Autofac;
using Dapper;
using Newtonsoft.Json;
using Quantum.Applications.Caching;
using Quantum.Applications.Services;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Message;
using Quantum.FrameWorkCore.WebUI.Result;
using Quantum.Framework.WebApp;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.CYVOVO;
using SCM.WMS7.DTO.Api.JalvaviaFdc;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Queue.Message;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using UserQueue;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
    /// <summary>
    /// Does nothing unless generatePickDetailBySkuResult holds at least one entry with IS_OK "N".
    /// Each failure's ERROR_MSG goes into SSD_UDF3 of the row whose SHIPPING_ORDER_ID equals
    /// DATA_ID and whose LINE_ID equals ExcessQty; failures with no such row are skipped.
    /// </summary>
    private void ProcessInvShort(List<shipping_stockup_detail> currentStockupDetails)
    {
      if (this.generatePickDetailBySkuResult == null || !Enumerable.Any<SyncResult>((IEnumerable<SyncResult>) this.generatePickDetailBySkuResult, (Func<SyncResult, bool>) (n => n.IS_OK == "N")))
        return;
      foreach (SyncResult errorItem in Enumerable.Where<SyncResult>((IEnumerable<SyncResult>) this.generatePickDetailBySkuResult, (Func<SyncResult, bool>) (n => n.IS_OK == "N")))
      {
        shipping_stockup_detail stockupDetail = Enumerable.FirstOrDefault<shipping_stockup_detail>((IEnumerable<shipping_stockup_detail>) currentStockupDetails, (Func<shipping_stockup_detail, bool>) (n => n.SHIPPING_ORDER_ID == errorItem.DATA_ID && n.LINE_ID == errorItem.ExcessQty));
        if (stockupDetail != null)
          stockupDetail.SSD_UDF3 = errorItem.ERROR_MSG;
      }
      // The commit runs before the throw, so the SSD_UDF3 messages set above are saved even though
      // the call then fails.
      this._unitOfWorkWrap.ResetCommit();
      this._unitOfWorkWrap.Commit();
      // Each failure becomes "DATA_ID,ExcessQty,OTHER_INFO:ERROR_MSG", joined with ";", so two
      // failures give "A,1,x:m1;B,2,y:m2".
      throw new BusinessException(string.Join(";", Enumerable.Select<SyncResult, string>(Enumerable.Where<SyncResult>((IEnumerable<SyncResult>) this.generatePickDetailBySkuResult, (Func<SyncResult, bool>) (n => n.IS_OK == "N")), (Func<SyncResult, string>) (n => string.Format("{0},{1},{2}:{3}", (object) n.DATA_ID, (object) n.ExcessQty, (object) n.OTHER_INFO, (object) n.ERROR_MSG)))));
    }

    /// <summary>
    /// Throws unless the container exists, has STATUS New or PartPick, and has PICK_MODE "40".
    /// Because STATUS is read with .Value, a null STATUS throws InvalidOperationException rather
    /// than BusinessException. toLpnId only appears in the messages.
    /// </summary>
    private void CheckShippingContainer(shipping_container shippingContainer, string toLpnId)
    {
      if (shippingContainer == null)
        throw new BusinessException(C.R("SHIPPING_CONTAINER") + toLpnId + ",数据不存在或已删除");
      List<int> pickableStatuses = new List<int>()
      {
        ShippingContainerStatus.New,
        ShippingContainerStatus.PartPick
      };
      if (!pickableStatuses.Contains(shippingContainer.STATUS.Value))
        throw new BusinessException(C.R("SHIPPING_CONTAINER") + toLpnId + ",拣货已完成");
      if (shippingContainer.PICK_MODE != "40")
        throw new BusinessException(C.R("SHIPPING_CONTAINER") + toLpnId + ",拣货模式非料箱拣货");
    }

    /// <summary>
    /// Throws on an empty list or on any row whose RELEASE_STATUS is not "20". Then, for each SKU,
    /// the task quantity must not exceed the sum of STOCKUP_QTY minus PICKED_QTY. Example: rows
    /// 10-4 and 5-0 give 11 pickable, so a task total of 12 throws. Task SKUs with no stock-up rows
    /// are not checked.
    /// </summary>
    private void CheckStockupDetail(List<shipping_stockup_detail> stockups, List<StockupTaskDetailDTO> taskInfos)
    {
      if (!Enumerable.Any<shipping_stockup_detail>((IEnumerable<shipping_stockup_detail>) stockups))
        throw new BusinessException("无备货拣货任务数据");
      if (Enumerable.Any<shipping_stockup_detail>((IEnumerable<shipping_stockup_detail>) stockups, (Func<shipping_stockup_detail, bool>) (n => n.RELEASE_STATUS != "20")))
        throw new BusinessException("存在未发放状态数据");
      string skuId = string.Empty;
      foreach (IGrouping<string, shipping_stockup_detail> skuGroup in Enumerable.GroupBy<shipping_stockup_detail, string>((IEnumerable<shipping_stockup_detail>) stockups, (Func<shipping_stockup_detail, string>) (n => n.SKU_ID)))
      {
        skuId = skuGroup.Key;
        Decimal taskQty = Enumerable.Sum<StockupTaskDetailDTO>(Enumerable.Where<StockupTaskDetailDTO>((IEnumerable<StockupTaskDetailDTO>) taskInfos, (Func<StockupTaskDetailDTO, bool>) (n => n.skuId == skuId)), (Func<StockupTaskDetailDTO, Decimal>) (n => n.pickedQty));
        // Sum over nullable values skips nulls. If every row of the SKU yields null, the
        // comparison below is false and nothing is thrown.
        Decimal? pickableQty = Enumerable.Sum<shipping_stockup_detail>((IEnumerable<shipping_stockup_detail>) skuGroup, (Func<shipping_stockup_detail, Decimal?>) (n => n.STOCKUP_QTY - n.PICKED_QTY));
        if (taskQty > pickableQty)
          throw new BusinessException("SKU:" + skuId + ",备货拣货任务数量大于可拣货数据量");
      }
    }

    /// <summary>
    /// Allocates greedily in row order. Each row takes from the SKU's tasks until its open quantity
    /// is covered, and each share becomes one mapped DTO with that PICKED_QTY. Task pickedQty
    /// values in taskInfos are reduced in place, so the caller sees what is left. Example: rows A=5
    /// and B=3 with tasks t1=4 and t2=6 give A/4 (t1), A/1 (t2) and B/3 (t2), leaving t2 at 2.
    /// </summary>
    private List<ShippingWaveStockupDTO> GenerateStockupPickInfo(
      List<shipping_stockup_detail> stockups,
      List<StockupTaskDetailDTO> taskInfos)
    {
      List<ShippingWaveStockupDTO> waveStockupDtoList = new List<ShippingWaveStockupDTO>();
      string skuId = string.Empty;
      Decimal num = new Decimal();
      LotAttributeDTO lotInfo = (LotAttributeDTO) null;
      foreach (IGrouping<string, shipping_stockup_detail> skuGroup in Enumerable.GroupBy<shipping_stockup_detail, string>((IEnumerable<shipping_stockup_detail>) stockups, (Func<shipping_stockup_detail, string>) (n => n.SKU_ID)))
      {
        skuId = skuGroup.Key;
        List<StockupTaskDetailDTO> list = Enumerable.ToList<StockupTaskDetailDTO>(Enumerable.Where<StockupTaskDetailDTO>((IEnumerable<StockupTaskDetailDTO>) taskInfos, (Func<StockupTaskDetailDTO, bool>) (n => n.skuId == skuId)));
        foreach (shipping_stockup_detail stockup in skuGroup)
        {
          // A null STOCKUP_QTY or PICKED_QTY makes the open quantity 0.
          Decimal num1 = (stockup.STOCKUP_QTY - stockup.PICKED_QTY).GetValueOrDefault();
          // The filter is taken again for each row, so tasks used up by earlier rows are skipped.
          foreach (StockupTaskDetailDTO t in Enumerable.ToList<StockupTaskDetailDTO>(Enumerable.Where<StockupTaskDetailDTO>((IEnumerable<StockupTaskDetailDTO>) list, (Func<StockupTaskDetailDTO, bool>) (n => n.pickedQty > Decimal.Zero))))
          {
            num = t.pickedQty;
            // The share is the smaller of the row's open quantity and the task's remaining
            // quantity.
            Decimal num3 = num1 < num ? num1 : num;
            ShippingWaveStockupDTO waveStockup = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(stockup);
            waveStockup.PICKED_QTY = num3;
            lotInfo = t.lotDto;
            // Lot data from the task replaces mapped values only when the filter flag is on and a
            // lotDto exists. Empty strings and DateTime.MinValue dates keep the values copied from
            // the row.
            if (this.isFilterInventoryBySkuLotattribute && lotInfo != null)
            {
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR01))
                waveStockup.LOT_ATTR01 = lotInfo.LOT_ATTR01;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR02))
                waveStockup.LOT_ATTR02 = lotInfo.LOT_ATTR02;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR03))
                waveStockup.LOT_ATTR03 = lotInfo.LOT_ATTR03;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR04))
                waveStockup.LOT_ATTR04 = lotInfo.LOT_ATTR04;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR05))
                waveStockup.LOT_ATTR05 = lotInfo.LOT_ATTR05;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR06))
                waveStockup.LOT_ATTR06 = lotInfo.LOT_ATTR06;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR07))
                waveStockup.LOT_ATTR07 = lotInfo.LOT_ATTR07;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR08))
                waveStockup.LOT_ATTR08 = lotInfo.LOT_ATTR08;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR09))
                waveStockup.LOT_ATTR09 = lotInfo.LOT_ATTR09;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR10))
                waveStockup.LOT_ATTR10 = lotInfo.LOT_ATTR10;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR11))
                waveStockup.LOT_ATTR11 = lotInfo.LOT_ATTR11;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR12))
                waveStockup.LOT_ATTR12 = lotInfo.LOT_ATTR12;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR13))
                waveStockup.LOT_ATTR13 = lotInfo.LOT_ATTR13;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR14))
                waveStockup.LOT_ATTR14 = lotInfo.LOT_ATTR14;
              if (!string.IsNullOrEmpty(lotInfo.LOT_ATTR15))
                waveStockup.LOT_ATTR15 = lotInfo.LOT_ATTR15;
              if (!string.IsNullOrEmpty(lotInfo.EXTERNAL_LOT))
                waveStockup.EXTERNAL_LOT = lotInfo.EXTERNAL_LOT;
              if (!string.IsNullOrEmpty(lotInfo.SKU_PROPERTY))
                waveStockup.SKU_PROPERTY = lotInfo.SKU_PROPERTY;
              if (lotInfo.PRODUCE_DATE.HasValue && lotInfo.PRODUCE_DATE.Value != DateTime.MinValue)
                waveStockup.PRODUCE_DATE = lotInfo.PRODUCE_DATE;
              if (lotInfo.EXPIRE_DATE.HasValue && lotInfo.EXPIRE_DATE.Value != DateTime.MinValue)
                waveStockup.EXPIRE_DATE = lotInfo.EXPIRE_DATE;
            }
            waveStockupDtoList.Add(waveStockup);
            t.pickedQty = t.pickedQty - num3;
            num1 -= num3;
            // Once the row is fully covered, the next row starts with the same tasks.
            if (num1 == Decimal.Zero)
              break;
          }
        }
      }
      return waveStockupDtoList;
    }

    /// <summary>
    /// 按包装层级排序，先按箱，再按包，再按个
    /// </summary>
    /// <param name="stockups"></param>
    private List<shipping_stockup_detail> StockupSortByPackLevel(
      List<shipping_stockup_detail> stockups)
    {
      // Only pack_detail entries for the PACK_IDs present in the input are loaded.
      List<string> packIds = Enumerable.ToList<string>(Enumerable.Distinct<string>(Enumerable.Select<shipping_stockup_detail, string>((IEnumerable<shipping_stockup_detail>) stockups, (Func<shipping_stockup_detail, string>) (n => n.PACK_ID))));
      List<pack_detail> packDetails = this._repo.GetByQuery<pack_detail>((Expression<Func<pack_detail, bool>>) (n => packIds.Contains(n.PACK_ID)), true, true);
      // The inner join matches on both PACK_ID and UOM_ID. A row with no matching pack_detail is
      // dropped, and a row matching several is repeated once per match. The highest PACK_LEVEL
      // comes first.
      return Enumerable.ToList(Enumerable.Select(Enumerable.OrderByDescending(Enumerable.Join((IEnumerable<shipping_stockup_detail>) stockups, (IEnumerable<pack_detail>) packDetails, s => new
      {
        packId = s.PACK_ID,
        uomId = s.UOM_ID
      }, p => new
      {
        packId = p.PACK_ID,
        uomId = p.UOM_ID
      }, (s, p) => new
      {
        s = s,
        p = p
      }), a => a.p.PACK_LEVEL), a => a.s));
    }
  }
}
