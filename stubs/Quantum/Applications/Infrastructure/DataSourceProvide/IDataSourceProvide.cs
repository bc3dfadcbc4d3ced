// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataSourceProvide), which can't be
// had: reads rule fields ("TABLE.FIELD") from the row it is bound to.
namespace Quantum.Applications.Infrastructure.DataSourceProvide
{
    public interface IDataSourceProvide
    {
        /// <summary>Binds the provider to a row; later reads come from it.</summary>
        void InitByModel(object model);

        /// <summary>The value of the field of the given table in the bound row; null when it has none.</summary>
        object GetValue(string tableName, string fieldName);
    }
}
