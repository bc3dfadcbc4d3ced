/*
 * Delegates location building to a class chosen by configuration. The customized_function row
 * whose FUNCTION_CODE equals the strategy's RULE_CALL_NAME names a type. That type is created with
 * the work context, given this strategy's Rule, Strategy and RelatedData, and asked for the
 * locations. An unknown function code throws a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.IdentityModel.Tokens.Jwt;
using AutoMapper;
using Autofac;
using Panda.DynamicWebApi;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.DbEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.War.ExcelEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.ControlEx;
using Quantum.FrameWorkCore.Validate;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Date;
using Quantum.FrameWorkCore.DBContext;
using Quantum.Framework.Core.Container;
using SCM.WMS7.Model;
using SCM.WMS7.Common.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.Configration;
using SCM.Contract.Message;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Common.Model.PutawayConfig;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.EntityEx;
using Quantum.FrameWorkCore.Time;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction;

namespace SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy
{
    /// <summary>
    /// 通过自定义函数的上架建议库位策略
    /// </summary>
    public class PutawayCustomizedFunctionStrategy : PutawayStrategyBase
    {
        public PutawayCustomizedFunctionStrategy(Quantum.Framework.IWmsWorkContext unity) : base(unity) { }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            var functionConfigure = aini.Get<customized_function>(n => n.FUNCTION_CODE == Strategy.RULE_CALL_NAME);
            if (functionConfigure == null)
                throw new BusinessException("未找到自定义上架方法");

            // The type name is CALL_NAME plus Function in ICustomizedFunction's namespace, so Abc
            // gives that namespace's AbcFunction. The lookup ignores case and does not throw.
            // Without an assembly name, Type.GetType searches only the calling assembly and the
            // core library.
            var type = Type.GetType($"{typeof(ICustomizedFunction).Namespace}.{functionConfigure.CALL_NAME}Function", false, true);
            // The named class needs a constructor taking the work context and must derive from
            // PutawayStrategyBase.
            var obj = Activator.CreateInstance(type, new object[] { unity }) as PutawayStrategyBase;
            obj.Rule = Rule;
            obj.Strategy = Strategy;
            obj.SetRelatedData(RelatedData);
            return obj.BuildLoc(request);
        }
    }
}
