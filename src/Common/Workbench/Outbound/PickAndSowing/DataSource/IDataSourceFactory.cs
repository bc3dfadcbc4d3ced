/*
 * Init takes a type name or a Type, and Create returns a data source.
 */
using System;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    public interface IDataSourceFactory
    {
        void Init(string typeName);
        void Init(Type type);

        IDataSource Create();
    }


}
