/*
 * Turns the model's quick-search reply into a menu jump. The JSON in the reply is read into a
 * module list, a success flag, a message, conditions and an operation. A flag that is not true
 * stops the parse. Conditions whose values are not in the user's words are dropped. The first
 * returned module that the menu process knows becomes the response, and the operation picks,
 * through the factory, the builder that fills in its controller name and conditions.
 */
using Quantum.Framework;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Service.QuickSearch.Menu;
using SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse;

public class ParseQuickSearchBase : ParseBase
{
    protected IMenuProcess process;
    protected IWmsWorkContext workContext;
    protected ParseQuickSearchFactory parseQuickSearchFactory;

    public ParseQuickSearchBase(IMenuProcess process, IWmsWorkContext wmsWorkContext, ParseQuickSearchFactory parseQuickSearchFactory)
    {
        this.process = process;
        workContext = wmsWorkContext;
        this.parseQuickSearchFactory = parseQuickSearchFactory;
    }

    protected override object DoParse(string useMsg, string content)
    {
        //提取{}之内数据转换成JSON字符串返回
        var result = content?.ToExtractJsonObject<QuickJumpModule>();
        // This check also covers a null result, so the lines after it can dereference result.
        CheckFlag(result);
        ClearErrConditionVal(useMsg, result);
        // Shorter names are tried first, e.g. Order before Order Detail; the first known module
        // wins and the rest are ignored.
        var modules = result.Module.OrderBy(o => o.Length).Select(s => s.R()).ToList();
        foreach (var module in modules)
        {
            var moduleDto = this.process.Get(module);
            if (moduleDto != null)
            {
                var response = new QueryModelQuickSearchMenuDTO()
                {
                    Module = moduleDto,
                    Operation = result.Operation
                };
                parseQuickSearchFactory.CreateInteract(result.Operation).BuildResponse(response, result.Search);
                return response;
            }
        }

        return null;
    }

    private void ClearErrConditionVal(string useMsg, QuickJumpModule result)
    {
        if (result.Search.Count == 0)
        {
            return;
        }

        // Conditions using other methods than StdIn/StdNotIn, and date values, are kept as they
        // are. A list value stays only when it is non-empty and every item appears in the user's
        // text; a single value stays only when it is non-null and found there. E.g. the text
        // "orders A1 and B2" with ["A1","C3"] drops the condition.
        result.Search = result.Search.Where(w =>
        {
            if (w.Method.IsNotIn(QueryMethod.StdIn, QueryMethod.StdNotIn))
            {
                return true;
            }

            if (IsDateTime(w.Value))
            {
                return true;
            }

            // A string is itself enumerable, so it is excluded here and checked as a single value
            // below.
            if (w.Value is System.Collections.IEnumerable list && w.Value is not string)
            {
                var items = list.Cast<object>().ToList();
                return items.Count > 0 && items.All(i => i != null && useMsg.Contains(i.ToString()));
            }

            return w.Value != null && useMsg.Contains(w.Value.ToString());
        }).ToList();
    }

    private bool IsDateTime(object val)
    {
        if (val == null)
        {
            return false;
        }

        return val.ToString().IsDateTime();
    }

    private void CheckFlag(QuickJumpModule moduleResult)
    {
        // Flag must be exactly true. False, null or a null result logs the model's message and
        // throws.
        if (moduleResult?.Flag != true)
        {
            LogEx.LogInfo("模块解析失败:" + moduleResult?.Msg);
            throw new BusinessException(C.R("请前往快速检索模块处理") ?? "");
        }
    }
}
