/*
 * Builds an edit jump. It finds the module's model type, maps the conditions onto its fields and
 * resolves the single document id to open. The id comes either from a key condition or from a
 * search of the module's table that must match exactly one row.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

public partial class EditParseQuickSearch : ParseQuickSearchBuildResponseBase
{
    public EditParseQuickSearch(IWmsWorkContext wmsWorkContext) : base(wmsWorkContext)
    {
    }

    public override void BuildResponse(QueryModelQuickSearchMenuDTO response, List<ConditionItem> search)
    {
        base.BuildResponse(response, search);
        var moduleData = response.Module;
        // The fallback uses the ControllerName that base.BuildResponse has just set, so the base
        // call has to come first.
        var dtoType = this.process.GetOrModelType(moduleData.MenuID);
        if (dtoType == null)
        {
            dtoType = this.process.GetOrModelType(moduleData.ControllerName);
        }

        CheckDTOTypeExist(dtoType, moduleData.MenuID);
        var condition = ParseCondition(moduleData.MenuName, dtoType, search);
        response.OrderId = GetOrderId(dtoType, condition);
        response.Search = condition;
    }

    private string GetOrderId(Type dtoType, List<ConditionItem> condition)
    {
        string key = this.GetOrderIdFieldName(dtoType);
        // A condition on the key field gives the id directly, with no query. ParseCondition has
        // already dropped empty values, so Value is not null here.
        if (condition.Any(s => s.Field == key))
        {
            return condition.First(s => s.Field == key).Value.ToString();
        }

        var searchModel = this.GenerateDynamicRepo(dtoType).Search(new QueryModel
        {
            Items = condition
        });
        this.CheckModel(searchModel);
        // CheckModel ensures exactly one row. The key is read from that row by reflection and is
        // null if the type lacks that property.
        object first = searchModel[0];
        string ss = first.GetType().GetProperty(key)?.GetValue(first)?.ToString();
        return ss;
    }

    /// <summary>
    /// The first key field of the module's table.
    /// </summary>
    private string GetOrderIdFieldName(Type modelType)
    {
        // Only the first key column is used, so a table with a composite key is matched on its
        // first column; a table with no key gives null.
        return workContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetFindPrimaryKey(modelType).FirstOrDefault();
    }

    /// <summary>
    /// A repository of the module's table, chosen at run time.
    /// </summary>
    private Copy.IDynamicRepository GenerateDynamicRepo(Type modelType)
    {
        // Closes the generic repository over the model type and resolves it from the service
        // provider.
        return (Copy.IDynamicRepository)workContext.ServiceProvider.GetService(typeof(Copy.DynamicRepository<>).MakeGenericType(modelType));
    }

    private void CheckModel(System.Collections.IList model)
    {
        if (model.Count == 0)
        {
            throw new BusinessException(C.R("数据不存在") ?? "");
        }

        if (model.Count > 1)
        {
            throw new BusinessException(C.R("匹配到多条单据信息不能进行跳转") ?? "");
        }
    }
}
