using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFExd.Dapper.Extensions;

namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public static class DBSqlConnectionFactoryEx
    {
        /// <summary>Which database server a new connection goes to.</summary>
        public enum SelectModes
        {
            SlaveOne,
        }

        /// <summary>A "Dapper" connection of the service over the flow's warehouse database (one database per warehouse,
        /// so every mode reads the same one).</summary>
        public static DapperSqlConnectionEx NewDapperSqlConnectionEx(this BaseService service, SelectModes mode = SelectModes.SlaveOne)
        {
            var context = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext
                          ?? throw new global::System.InvalidOperationException("There is no current work context to open a connection from.");
            return new DapperSqlConnectionEx(context.Resolve<global::Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>().DataContext);
        }
    }
}
