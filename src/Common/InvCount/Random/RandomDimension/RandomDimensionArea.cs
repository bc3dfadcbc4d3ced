using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    /// <summary>
    /// Area dimension; all of its behaviour comes from RandomDimensionBase.
    /// </summary>
    public class RandomDimensionArea : RandomDimensionBase
    {
        public RandomDimensionArea(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
