/*
 * Holds the shared state and helpers for pallet return-location calculators: work context,
 * repository, location manager, the current pallet id, the last computed location and options that
 * are created on first use. ReturnLoc is the entry point. It resets state when the pallet id
 * changes, stores the id, asks the subclass's GetReturnLoc for a location and saves the result in
 * LpnReturnLoc. GetDeviceInteractiveTask later uses that saved location as its default equipment
 * location. The filter helpers build a passage condition and invert it for fallback searches.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.Processor.Entity.PutawaySuggestLoc;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
  public abstract class LpnReturnLocBase : ILpnReturnLoc
  {
    /// <summary>
    /// IWorkContext
    /// </summary>
    protected IWmsWorkContext unity;

    /// <summary>
    /// CrudRepositoryBase
    /// </summary>
    protected CrudRepositoryBase repo;

    /// <summary>
    /// ILocationManager
    /// </summary>
    protected ILocationManager locationService;

    /// <summary>
    /// 拣货上架参数
    /// </summary>
    private LpnReturnLocOptions options;

    public abstract LpnReturnLocType Type { get; }

    public abstract bool HasTask(string lpnId);

    protected abstract string GetReturnLoc();

    public abstract string SendDeviceTask();

    /// <summary>
    /// 是否允许超出巷道使用条件获取库位
    /// </summary>
    protected bool IsAllowRevertCondition => Options.IsAllowOtherPassage;

    /// <summary>
    /// Initializes a new instance of the <see cref ="LpnReturnLocBase" /> class.
    /// </summary>
    protected LpnReturnLocBase(IWmsWorkContext unity, CrudRepositoryBase repo, ILocationManager locationService)
    {
      this.repo = repo;
      this.unity = unity;
      this.locationService = locationService;
    }

    /// <summary>
    /// 指定托盘退回库位
    /// </summary>
    protected string LpnReturnLoc { get; set; }

    /// <summary>
    /// 指定托盘Id
    /// </summary>
    protected string LpnId { get; set; }

    /// <summary>
    /// 拣货上架参数
    /// </summary>
    public LpnReturnLocOptions Options
    {
      get
      {
        // Created on first read, so Options is not null even without SetOptions; SetOptions(null)
        // makes the next read fall back to defaults.
        if (options == null)
        {
          options = new LpnReturnLocOptions();
        }
        return options;
      }
    }

    /// <inheritdoc />
    /// <summary>
    /// 退回库位
    /// </summary>
    /// <returns>库位</returns>
    public string ReturnLoc(string lpnId)
    {
      // Resets when no pallet is recorded yet or the id differs. A HasTask("P1") probe followed by
      // ReturnLoc("P1") keeps the instance's state.
      if (string.IsNullOrEmpty(LpnId) || LpnId != lpnId)
      {
        Reset();
      }
      LpnId = lpnId;
      LpnReturnLoc = GetReturnLoc();
      return LpnReturnLoc;
    }

    /// <summary>
    /// No-op by default; subclasses holding per-pallet state can clear it here.
    /// </summary>
    protected virtual void Reset()
    {
    }

    protected string GetPhysicsLoc(string lpnId, string loc)
    {
      return locationService.GetPhysicsLoc(lpnId, loc);
    }

    protected string GetPutdownPortLoc(string loc)
    {
      // Resolves the physical location of the current pallet first, then the putdown port for that
      // location.
      string physicsLoc = locationService.GetPhysicsLoc(LpnId, loc);
      return locationService.GetPutdownPortLoc(physicsLoc);
    }

    public void SetOptions(LpnReturnLocOptions options)
    {
      this.options = options;
    }

    protected DeviceInteractiveTaskBase GetDeviceInteractiveTask(Module module, string operation, string loc = null, QueryModel equipmentConditions = null)
    {
      // The implementation is resolved by the module name as key, for example Module.WES.
      DeviceInteractiveTaskBase deviceInteractiveTask = unity.Resolve<DeviceInteractiveTaskBase>(module.ToString());
      deviceInteractiveTask.RegisterTaskInfo(operation, new DeviceInteractiveTaskOptions
      {
        IsMatchTaskId = true,
        IsShowError = true
      });
      // Falls back to the location saved by ReturnLoc, so call this after ReturnLoc when loc is
      // omitted.
      if (string.IsNullOrEmpty(loc))
      {
        loc = LpnReturnLoc;
      }
      deviceInteractiveTask.BindingEquipment(loc, equipmentConditions);
      return deviceInteractiveTask;
    }

    protected List<vinventory> GetLpnInvs(string loc)
    {
      // Inventory rows of the current pallet at the given location.
      return repo.GetQueryableByQuery<vinventory>((vinventory n) => n.LPN_ID == LpnId && n.LOC == loc).ToList();
    }

    protected QueryModel BuildLocationConditions()
    {
      return new QueryModel
      {
        Items = { new ConditionItem
        {
          // Holds the passage from Options. RevertCondition later changes this item's Method in
          // place.
          Field = "PASSAGE",
          Value = Options.Passage
        } }
      };
    }

    protected void RevertCondition(QueryModel locationConditions)
    {
      // Every condition becomes Unequal, so PASSAGE 3 turns into PASSAGE not equal to 3. The
      // QueryModel is changed in place and reused for the retry.
      foreach (ConditionItem item in locationConditions.Items)
      {
        item.Method = QueryMethod.Unequal;
      }
    }

    protected void UpdateLpnStockStatus(LpnLocationNew stockStatus)
    {
      // Applies the stock status to the current pallet id.
      locationService.UpdateLpnStockStatus(LpnId, stockStatus);
    }
  }
}
