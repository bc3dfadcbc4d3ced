/*
 * Confirms an RF wave consolidated pick. The requested quantity is checked against the open wave
 * pick task details named in the service options. It is then spent first on whole case or LPN
 * tasks and then on piece tasks, inside one database transaction. The remainder lives in the
 * shared field _orignalPickQty, which ProcessCaseOrLpnPick and then ProcessPiecePick decrement in
 * that order. Both helpers return tracked entities found by GUID in _wavePickTaskDetailList, so
 * that list must be loaded first. Separately, GroupWavePickTaskDetailByLotTemplate merges view
 * rows that match on fixed fields and RF-visible lot attributes into one DTO per group.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using Autofac;
  using Newtonsoft.Json;
  using Quantum.Framework;
  using Quantum.FrameWorkCore;
  using Quantum.FrameWorkCore.BaseClass.Service;
  using Quantum.FrameWorkCore.EFEx;
  using Quantum.FrameWorkCore.ExceptionEx;
  using Quantum.FrameWorkCore.Log;
  using Quantum.FrameWorkCore.WebUI;
  using SCM.WMS7.DTO;
  using static SCM.WMS7.DTO.AutoMapper;
  using SCM.WMS7.DTO.Enum;
  using SCM.WMS7.DTO.Query;
  using SCM.WMS7.Model.Models;
  using SCM.WMS7.Service.Common;
  using SCM.WMS7.Service.IService;
  using WmsAutoMapper = SCM.WMS7.Service.WmsAutoMapper;

  public partial class MIVETROService : BaseService, IMLILYService
  {
    /// <summary>
    /// Builds a key for each row from its fixed fields plus the RF-visible lot attributes of its
    /// template. Rows with equal keys fold into one DTO copied from the first row, with PICKED_QTY
    /// summed and the distinct GUIDs and task IDs gathered. Results are ordered by logical
    /// location, then pick location.
    /// </summary>
    private List<WavePickTaskDetailQueryDTO> GroupWavePickTaskDetailByLotTemplate(List<v_wave_pick_task_detail_list> wavePickDetailList)
    {
      List<string> lotTemplateIdList = wavePickDetailList.Select(p => p.LOT_TEMPLATE_ID).Distinct().ToList();
      // Templates are fetched once for all rows; a row whose template has no RF-visible detail is
      // keyed on the six fixed fields only.
      List<lot_template_detail> lotTemplateList = _repo.GetByQuery<lot_template_detail>(p => lotTemplateIdList.Contains(p.LOT_TEMPLATE_ID) && p.LOT_ATTR_RF_VISIBLE == "Y", true, false);
      var query = from p in wavePickDetailList
                  select new
                  {
                    Key = CommonMethod.GenerateUniqueKey(p, GetLotTemplateFileds(p.LOT_TEMPLATE_ID, lotTemplateList).ToArray()),
                    Obj = p
                  };

      //按明细内容相同的分组，相同的可拣货货位也相同
      return query.GroupBy(n => n.Key).Select(n =>
              {
                var firstObj = n.First().Obj;
                WavePickTaskDetailQueryDTO wavePickTaskDetail = new WavePickTaskDetailQueryDTO();
                WmsAutoMapper.Mapper.Map<v_wave_pick_task_detail_list, WavePickTaskDetailQueryDTO>(firstObj, wavePickTaskDetail);
                wavePickTaskDetail.PICKED_QTY = n.Sum(m => m.Obj.PICKED_QTY);
                wavePickTaskDetail.GUIDList = n.Select(m => m.Obj.GUID).Distinct().ToList();
                wavePickTaskDetail.WAVE_PICK_TASK_IDList = n.Select(m => m.Obj.TASK_ID).Distinct().ToList();
                return wavePickTaskDetail;
              }
          ).OrderBy(p => p.PK_LOGICAL_LOC).ThenBy(t => t.PICK_LOC).ToList();
    }

    /// <summary>
    /// Returns the field names used for grouping keys: the six fixed fields first, followed by the
    /// LOT_ATTR_FIELD values of the given template's entries in lotTemplateList.
    /// </summary>
    private List<string> GetLotTemplateFileds(string lotTemplateId, List<lot_template_detail> lotTemplateList)
    {
      List<string> fields = new List<string>();
      fields.Add("OWNER_ID");
      fields.Add("SKU_ID");
      fields.Add("PACK_ID");
      fields.Add("PACK_QTY");
      fields.Add("PICK_LOC");
      fields.Add("LPN_ID");

      List<lot_template_detail> lotTemplateDetailList = lotTemplateList.Where(p => p.LOT_TEMPLATE_ID == lotTemplateId).ToList();

      if (lotTemplateDetailList == null || !lotTemplateDetailList.Any())
      {
        return fields;
      }

      foreach (var item in lotTemplateDetailList)
      {
        fields.AddRange(lotTemplateDetailList.Select(p => p.LOT_ATTR_FIELD).Distinct().ToList());
      }

      return fields;
    }

    /// <summary>
    /// RF波次总拣
    /// </summary>
    public void WaveTogetherPick()
    {
      // The view rows drive task selection by type, while the entity rows are the tracked copies
      // that the helpers return and update; both use the same GUID and status filter so they
      // describe the same tasks.
      List<v_wave_pick_task_detail_list> vWavePickTaskDetailList = _repo.GetByQuery<v_wave_pick_task_detail_list>(p => _serviceOptions.WAVE_PICK_DETAIL_GUIDS.Contains(p.GUID) && p.PICK_STATUS != (decimal)OrderStatus.Picked, true, false);
      _wavePickTaskDetailList = _repo.GetByQuery<wave_pick_task_detail>(p => _serviceOptions.WAVE_PICK_DETAIL_GUIDS.Contains(p.GUID) && p.PICK_STATUS != (decimal)OrderStatus.Picked, true, false);
      _wave = _repo.Get<wave>(p => p.WAVE_ID == _serviceOptions.WAVE_ID, false);

      InitWave(_serviceOptions.WAVE_ID);

      //判断任务完整性
      CheckWave();

      // The scanned value is resolved to a SKU ID under the wave's owner, keeping the first match;
      // this needs _wave loaded above.
      _serviceOptions.SKU_ID = CommonMethod.GetSkuIDBySkuBarcode(_wave.OWNER_ID, _serviceOptions.SKU_ID, _unity).First();

      CheckTaskExist(vWavePickTaskDetailList);

      //校验拣货数量
      CheckPickQty(_serviceOptions.PICKED_QTY, _wavePickTaskDetailList.Sum(p => p.PICKED_QTY).Value);

      // Seeds the shared remainder; for example, a request of 25 with a 24-unit case task leaves 1
      // for ProcessPiecePick.
      _orignalPickQty = _serviceOptions.PICKED_QTY;

      List<wave_pick_task_detail> wavePickTaskDetailDone = new List<wave_pick_task_detail>();
      using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())//开始事务
      {
        try
        {
          //按箱+L

          List<v_wave_pick_task_detail_list> caseOrLpnPickList = vWavePickTaskDetailList.Where(p => p.PICK_TASK_TYPE == WavePickTaskMode.Lpn.Ordinal().ToString() || p.PICK_TASK_TYPE == WavePickTaskMode.Case.Ordinal().ToString()).ToList();
          // Whole case or LPN tasks are matched first so that piece tasks do not absorb quantity
          // that whole tasks could cover.
          List<wave_pick_task_detail> caseOrLpnPickDone = ProcessCaseOrLpnPick(caseOrLpnPickList);
          wavePickTaskDetailDone.AddRange(caseOrLpnPickDone);

          //按P
          List<v_wave_pick_task_detail_list> pieceList = vWavePickTaskDetailList.Where(p => p.PICK_TASK_TYPE == WavePickTaskMode.Piece.Ordinal().ToString()).ToList();
          List<wave_pick_task_detail> piecePickDone = ProcessPiecePick(pieceList);
          wavePickTaskDetailDone.AddRange(piecePickDone);

          // Reached when every task was skipped, for example with a requested quantity of zero,
          // since no case fits and ProcessPiecePick returns empty.
          if (!wavePickTaskDetailDone.Any())
          {
            throw new BusinessException(C.R($"拣货失败,任务ID[{string.Join(",", vWavePickTaskDetailList.Select(p => p.TASK_ID).Distinct().ToList())}],[{_serviceOptions.PICKED_QTY}]"));
          }

          //波次总拣
          WaveTogetherPick(wavePickTaskDetailDone);

          //保存
          _unitofWork.Commit(true);
          // The unit of work is committed before the database transaction, so its changes are
          // written inside it.
          transaction.Commit();//提交事务
        }
        catch (Exception ex)
        {
          //异常日志
          LogEx.LogInfo($"RF波次总拣，任务ID[{string.Join(",", vWavePickTaskDetailList.Select(p => p.TASK_ID).Distinct().ToList())}],[{_serviceOptions.PICKED_QTY}]异常，{JsonConvert.SerializeObject(ex)}");
          // Reset discards pending unit-of-work changes before the rollback; a failure here is
          // only logged, so the original exception is the one rethrown.
          try
          {
            _unitofWork.Reset();
            transaction.Rollback();
          }
          catch (Exception ex1)
          {
            LogEx.LogDebug(ex1.Message);
          }

          throw ex;
        }
      }
    }

    /// <summary>
    /// Spends the remainder on piece tasks in ascending quantity order. A task whose quantity
    /// equals the remainder is taken alone. Otherwise smaller tasks are taken whole until one
    /// exceeds the remainder, and that task is split so the original keeps exactly the remainder.
    /// Example: a remainder of 7 with tasks of 3, 5 and 10 takes the 3, then cuts the 5 task down
    /// to 4.
    /// </summary>
    private List<wave_pick_task_detail> ProcessPiecePick(List<v_wave_pick_task_detail_list> vWavePickTaskDetailList)
    {
      // Case or LPN picking used up the whole request, so nothing is left for pieces.
      if (_orignalPickQty <= 0)
      {
        return new List<wave_pick_task_detail>();
      }

      // A positive remainder with no piece tasks cannot be satisfied.
      if (vWavePickTaskDetailList == null||!vWavePickTaskDetailList.Any())
      {
        throw new BusinessException(C.R($"拣货异常,有零拣数量,没有零拣任务,剩余零拣数量[{_serviceOptions.PICKED_QTY}]"));
      }

      List<wave_pick_task_detail> wavePickTaskDetailDone = new List<wave_pick_task_detail>();

      var vWavePickTaskDetailListOrderByPickedQty = vWavePickTaskDetailList.OrderBy(p => p.PICKED_QTY)
        .ToList();

      wave_pick_task_detail wavePickTaskDetail = null;

      var equalPieceWavePickTaskDetail = vWavePickTaskDetailListOrderByPickedQty.FirstOrDefault(p => p.PICKED_QTY == _orignalPickQty);
      if (equalPieceWavePickTaskDetail != null)
      {
        wavePickTaskDetail =
            _wavePickTaskDetailList.First(
                p => p.GUID == equalPieceWavePickTaskDetail.GUID);

        wavePickTaskDetailDone.Add(wavePickTaskDetail);
        _orignalPickQty -= equalPieceWavePickTaskDetail.PICKED_QTY.Value;
        return wavePickTaskDetailDone;
      }
      else
      {
        foreach (var piecePickItem in vWavePickTaskDetailListOrderByPickedQty)
        {
          if (_orignalPickQty >= piecePickItem.PICKED_QTY.Value)
          {
            wavePickTaskDetail =
            _wavePickTaskDetailList.First(
                p => p.GUID == piecePickItem.GUID);

            wavePickTaskDetailDone.Add(wavePickTaskDetail);
            _orignalPickQty -= piecePickItem.PICKED_QTY.Value;
          }
          else
          {
            var rawWavePickTaskDetail = _wavePickTaskDetailList.First(
                p => p.GUID == piecePickItem.GUID);

            // The split-off part gets its own shipping pick detail from the outbound service, plus
            // a new task row copied from the original that carries reduceNum and the new PICK_ID.
            var reduceNum = CommonMethod.GetDecReduce(piecePickItem.PICKED_QTY.Value, _orignalPickQty);
            shipping_pick_detail sPickDetail = _outboundService.SaveSplitAllocateDetail(_unity, piecePickItem.PICK_ID, reduceNum);
            wave_pick_task_detail savePickTask = new wave_pick_task_detail();

            savePickTask.Extend<wave_pick_task_detail, wave_pick_task_detail>(rawWavePickTaskDetail);

            savePickTask.PICKED_QTY = reduceNum;
            savePickTask.PICK_ID = sPickDetail.PICK_ID;
            //插入新wave_pick_task_detail
            savePickTask.GUID = CommonMethod.GenerateGUID();
            //修改原wave_pick_task_detail
            rawWavePickTaskDetail.PICKED_QTY = _orignalPickQty;

            _repo.Insert<wave_pick_task_detail>(savePickTask);
            _repo.Update<wave_pick_task_detail>(rawWavePickTaskDetail);
            // Flushed at once inside the open transaction, so a later failure in the caller still
            // rolls this split back.
            _unitofWork.Commit(true);

            wavePickTaskDetailDone.Add(rawWavePickTaskDetail);
            _orignalPickQty = 0M;
          }

          if (_orignalPickQty <= 0)
          {
            break;
          }
        }

        // All piece tasks together were smaller than the remainder.
        if (_orignalPickQty > 0)
        {
          throw new BusinessException(C.R($"拣货异常,零拣任务数量不足,剩余零拣数量[{_orignalPickQty}]"));
        }
      }

      return wavePickTaskDetailDone;
    }

    /// <summary>
    /// 处理箱或者L拣货
    /// </summary>
    /// <param name="caseOrLpnPickList"></param>
    /// <returns></returns>
    private List<wave_pick_task_detail> ProcessCaseOrLpnPick(List<v_wave_pick_task_detail_list> caseOrLpnPickList)
    {
      // Walks tasks in list order and takes a task whole only when the remainder covers at least
      // one pack and the full task quantity; any other task is left for piece picking. Example:
      // with a remainder of 25, a pack of 12 and tasks of 24 then 12, the first is taken leaving
      // 1, and floor(1/12) is 0, so the second is skipped.
      List<wave_pick_task_detail> wavePickTaskDetailDone = new List<wave_pick_task_detail>();
      if (caseOrLpnPickList == null || !caseOrLpnPickList.Any())
      {
        return new List<wave_pick_task_detail>();
      }

      decimal caseQty = 0M;
      foreach (var caseOrLpnPickItem in caseOrLpnPickList)
      {
        caseQty = caseOrLpnPickItem.PACK_QTY.Value;
        // Checked before the division below, so a zero or negative pack size raises a business
        // error instead of a divide by zero.
        CheckCaseQty(caseQty, caseOrLpnPickItem.PACK_ID);

        //剩余零拣小于箱包装数量或任务数量
        if (Math.Floor(_orignalPickQty / caseQty) == 0 || _orignalPickQty < caseOrLpnPickItem.PICKED_QTY.Value)
        {
          //先不拣箱或者L 直接匹配零拣
          continue;
        }

        var wavePickTaskDetail =
            _wavePickTaskDetailList.First(
                p => p.GUID == caseOrLpnPickItem.GUID);

        wavePickTaskDetailDone.Add(wavePickTaskDetail);
        // The task's own PICKED_QTY is deducted, not the pack size. A task is taken only when the
        // remainder covers it whole, so the remainder never goes below zero.
        _orignalPickQty -= caseOrLpnPickItem.PICKED_QTY.Value;

        if (_orignalPickQty <= 0)
        {
          break;
        }
      }

      return wavePickTaskDetailDone;
    }

    /// <summary>
    /// Rejects a request above the summed open task quantity; an equal quantity is allowed.
    /// </summary>
    private void CheckPickQty(decimal pickedQty, decimal canPickQty)
    {
      if (pickedQty > canPickQty)
      {
        throw new BusinessException(C.R($"拣货数量[{pickedQty}]大于可拣货数量{canPickQty}"));
      }
    }

    private void CheckCaseQty(decimal packQty, string packId)
    {
      if (packQty <= 0)
      {
        throw new BusinessException(C.R($"包装[{packId}]箱包装数量不能为空或者0"));
      }
    }
  }
}
