/*
 * Classifies a wave pick task, registered by id in the shared IWaveTaskRelatedData, as special,
 * small or big. A task is special when any of its shipping orders has a non-empty SO_UDF17 in
 * shipping_udf. Small and big depend on whether PICK_TASK_TYPE equals the DJ converge type code,
 * and a missing task counts as neither.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR {
  public class SpecialTask{
    IWaveTaskRelatedData waveTaskRelatedData;
    CrudRepositoryBase repo;
    public SpecialTask(IWaveTaskRelatedData waveTaskRelatedData,CrudRepositoryBase repo)
    {
      this.waveTaskRelatedData = waveTaskRelatedData;
      this.repo = repo;
    }

    public wave_pick_task? Task
    {
      get
      {
        return waveTaskRelatedData.GetTask();
      }
    }

    public void Init(string taskId)
    {
      waveTaskRelatedData.Register(taskId);
    }

    public bool IsSpecialTask()
    {
      var shippingOrderIds = waveTaskRelatedData.GetOrderIds();
      if (shippingOrderIds.Count == 0) return false;
      return repo.GetQueryableByQuery<shipping_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.SO_UDF17)).Any();
    }

    public bool IsSmallTask()
    {
      return Task != null && Task.PICK_TASK_TYPE != LocConvergeType.DJ.Code();
    }

    internal bool IsBigTask()
    {
      return Task!= null && Task.PICK_TASK_TYPE == LocConvergeType.DJ.Code();
    }
  }
}
