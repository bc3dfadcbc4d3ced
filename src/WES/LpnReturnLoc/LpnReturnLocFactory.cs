/*
 * Picks the return-location calculator for a pallet. When a type name is given, it is checked
 * against LpnReturnLocType and that calculator is resolved. Without a type, each enum member is
 * tried in declared order, and the first calculator whose HasTask finds work for the pallet wins.
 * A business error is raised when none matches.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
  public partial class LpnReturnLocFactory : ILpnReturnLocFactory
  {
    /// <summary>
    /// IWorkContext
    /// </summary>
    private IWmsWorkContext unity;

    /// <summary>
    /// CrudRepositoryBase
    /// </summary>
    private CrudRepositoryBase repo;

    /// <summary>
    /// Initializes a new instance of the <see cref ="LpnReturnLocFactory" /> class.
    /// </summary>
    public LpnReturnLocFactory(IWmsWorkContext unity, CrudRepositoryBase repo)
    {
      this.unity = unity;
      this.repo = repo;
    }

    public ILpnReturnLoc Create(string lpnId, string type)
    {
      ILpnReturnLoc lpnReturnLoc = null;
      if (string.IsNullOrEmpty(type))
      {
        // The probe order is the enum's declared order, and the first match wins even if a later
        // type also has tasks.
        lpnReturnLoc = Create(lpnId);
        CheckHasLpnReturnLocType(lpnId, lpnReturnLoc);
      }
      else
      {
        // Enum.IsDefined with a string matches names exactly and case-sensitively, so "putaway" or
        // a numeric string like "1" is rejected here before Parse.
        CheckLpnReturnLocType(type);
        LpnReturnLocType type2 = Enum.Parse<LpnReturnLocType>(type);
        lpnReturnLoc = Create(type2);
      }
      return lpnReturnLoc;
    }

    private ILpnReturnLoc Create(string lpnId)
    {
      string[] names = Enum.GetNames(typeof(LpnReturnLocType));
      for (int i = 0; i < names.Length; i++)
      {
        LpnReturnLocType type = Enum.Parse<LpnReturnLocType>(names[i]);
        ILpnReturnLoc lpnReturnLoc = Create(type);
        // HasTask also stores the pallet id on the returned calculator.
        if (lpnReturnLoc.HasTask(lpnId))
        {
          return lpnReturnLoc;
        }
      }
      return null;
    }

    /// <summary>
    /// A new return-location calculator of the type.
    /// </summary>
    private ILpnReturnLoc Create(LpnReturnLocType type)
    {
      switch (type)
      {
        case LpnReturnLocType.InvCount:
          return unity.Resolve<LpnInvCountReturnLoc>();
        case LpnReturnLocType.Pick:
          return unity.Resolve<LpnPickedReturnLoc>();
        case LpnReturnLocType.Putaway:
          return unity.Resolve<LpnPutawayReturnLoc>();
        default:
          // An enum member without a case raises this error, which also stops a probe through all
          // types.
          throw new BusinessException(string.Format(C.R("不支持上架类型:{0}"), type));
      }
    }

    private void CheckHasLpnReturnLocType(string lpnId, ILpnReturnLoc lpnReturnLoc)
    {
      if (lpnReturnLoc == null)
      {
        throw new BusinessException(string.Format(C.R("托盘[{0}]没有需要上架的任务"), lpnId));
      }
    }

    private void CheckLpnReturnLocType(string type)
    {
      if (!Enum.IsDefined(typeof(LpnReturnLocType), type))
      {
        throw new BusinessException(string.Format(C.R("不支持上架类型:{0}"), type));
      }
    }
  }
}
