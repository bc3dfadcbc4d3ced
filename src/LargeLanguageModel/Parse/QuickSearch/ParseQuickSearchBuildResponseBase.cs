/*
 * Shared steps for building a quick-search jump response. They set the module's controller name
 * from its menu URL, reject a module without a model type, and map the fields the model chose onto
 * the properties of the module's type. When any field cannot be matched directly, the model is
 * asked again with a table-field prompt.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Service.QuickSearch.Menu;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

public abstract partial class ParseQuickSearchBuildResponseBase : IParseQuickSearchBuildResponse
{
    protected IMenuProcess process;
    protected IWmsWorkContext workContext;

    protected ParseQuickSearchBuildResponseBase(IWmsWorkContext workContext)
    {
        this.workContext = workContext;
        this.process = workContext.Resolve<IMenuProcess>();
    }

    public virtual void BuildResponse(QueryModelQuickSearchMenuDTO response, List<ConditionItem> search)
    {
        response.Module.ControllerName = GetControllerName(response.Module);
    }

    private string GetControllerName(QuickSearchMenuDTO module)
    {
        // Takes the second slash-separated segment, e.g. "/Order/Index" splits to ["", "Order",
        // "Index"] and gives "Order"; without the leading slash the segment after the first one is
        // taken.
        return module.MenuUrl.Split("/")[1];
    }

    protected void CheckDTOTypeExist(Type dtoType, string moduleId)
    {
        if (dtoType == null)
        {
            throw new BusinessException($"{moduleId}暂未支持");
        }
    }

    protected List<ConditionItem> ParseCondition(string menuName, Type dtoType, List<ConditionItem> seach)
    {
        //去除空数据
        seach = seach.Where(w => !string.IsNullOrEmpty(w.Value?.ToString())).ToList();
        // Runs after conditions whose value is null or prints as empty are dropped; if none are
        // left, the result is an empty list.
        if (seach.Count == 0)
        {
            return new List<ConditionItem>();
        }

        // Each property is paired with its name passed through R, and conditions are compared
        // against that form.
        var fields = dtoType.GetProperties()
            .Select(s => new { FieldName = s.Name.R(), Field = s.Name })
            .ToList();
        //判断解析出来的字段是否都属于当前模块，如果不是则重新解析
        if (seach.Select(s => s.Field).Except(fields.Select(s => s.FieldName)).Count() > 0)
        {
            // One unmatched field sends every condition to AutoParseField, not just the unmatched
            // ones.
            return AutoParseField(menuName, dtoType, seach);
        }

        foreach (var item in seach)
        {
            // Rewrites each Field to the real property name; all fields matched above, so none
            // becomes null.
            item.Field = fields.FirstOrDefault(f => f.FieldName == item.Field)?.Field;
        }

        return seach;
    }

    /// <summary>
    /// Asks the model to map the field names the user typed to the module's fields (the table
    /// field prompt answers [{OrgField, ModuleField}]); a field that maps to none is rejected.
    /// </summary>
    private List<ConditionItem> AutoParseField(string menuName, Type dtoType, List<ConditionItem> seach)
    {
        var model = workContext.Resolve<LargeLanguageQuariDex>().CreateInstance();
        var tableField = new CopilotMessage.TableFieldCopilotMessageProcessor();
        tableField.Init(menuName, dtoType);
        model.SetCopilotMessageProcessor(tableField);
        var content = model.Call(string.Join(",", seach.Select(s => s.Field)))?.Content;
        // An empty reply or JSON that cannot be read leaves the map empty, so the first condition
        // then fails CheckFieldExist.
        var fieldMaps = string.IsNullOrEmpty(content)
            ? new List<Dictionary<string, string>>()
            : content.ToExtractJsonObject<List<Dictionary<string, string>>>() ?? new List<Dictionary<string, string>>();
        foreach (var item in seach)
        {
            string moduleField = null;
            // The first map entry whose OrgField equals the condition's field supplies
            // ModuleField; with no match, moduleField stays null.
            fieldMaps.FirstOrDefault(f => f.TryGetValue("OrgField", out var orgField) && orgField == item.Field)?.TryGetValue("ModuleField", out moduleField);
            CheckFieldExist(moduleField, item.Field);
            // The ConditionItem objects passed in are changed in place.
            item.Field = moduleField;
        }
        return seach;
    }

    private void CheckFieldExist(string moduleField, string field)
    {
        if (string.IsNullOrWhiteSpace(moduleField))
        {
            throw new BusinessException(string.Format(C.R("字段[{0}],不存在"), field));
        }
    }
}
