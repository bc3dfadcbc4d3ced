// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataSourceProvide), which can't be
// had: reads rule fields from an inventory row (the vinventory view, whose columns gather the inventory,
// lot attribute, SKU and location tables). A field is the row's property of that name (case ignored); when
// the row has none, a property named after the table (a related object) is asked for the field.
namespace Quantum.Applications.Infrastructure.DataSourceProvide
{
    using global::Quantum.FrameWorkCore.Reflection;

    public class VInventoryDataSourceProvide : IDataSourceProvide
    {
        private object model;

        public void InitByModel(object model)
        {
            this.model = model;
        }

        public object GetValue(string tableName, string fieldName)
        {
            if (model == null || string.IsNullOrEmpty(fieldName))
                return null;
            var prop = model.GetType().GetPropertyInfoFromCache(fieldName.Trim());
            if (prop != null)
                return prop.GetValue(model);
            if (string.IsNullOrEmpty(tableName))
                return null;
            var related = model.GetType().GetPropertyInfoFromCache(tableName.Trim())?.GetValue(model);
            return related == null ? null : related.GetType().GetPropertyInfoFromCache(fieldName.Trim())?.GetValue(related);
        }
    }
}
