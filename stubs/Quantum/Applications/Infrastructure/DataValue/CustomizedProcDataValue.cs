// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataValue), which can't be had: a
// value that a customer's stored procedure gives. The procedure is called on the work context's database
// with the parameter object's [CustomizedProcParam] properties in their order; its first column of the
// first row is the value (null when it returns none).
namespace Quantum.Applications.Infrastructure.DataValue
{
    using global::System;
    using global::System.Data;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Microsoft.EntityFrameworkCore;
    using global::Quantum.Applications.Infrastructure.DataValue.Attributes;
    using global::Quantum.Applications.Infrastructure.DataValue.DTO;
    using global::Quantum.Framework;
    using global::Quantum.FrameWorkCore.Utility;

    public class CustomizedProcDataValue
    {
        private readonly IWmsWorkContext context;
        private string procName;
        private object[] values = new object[0];

        public CustomizedProcDataValue(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>Sets the procedure and takes the parameter values from <paramref name="parameters"/>.</summary>
        public void Init(string procName, ICustomizedProcParams parameters)
        {
            if (string.IsNullOrWhiteSpace(procName))
                throw new ArgumentException("No procedure name.", nameof(procName));
            this.procName = procName.Trim();
            values = parameters == null
                ? new object[0]
                : parameters.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(p => new { Prop = p, Attr = p.GetCustomAttribute<CustomizedProcParamAttribute>(true) })
                    .Where(x => x.Attr != null)
                    .OrderBy(x => x.Attr.Order)
                    .Select(x => x.Prop.GetValue(parameters))
                    .ToArray();
        }

        /// <summary>Calls the procedure and returns the first column of its first row (DBNull as null).</summary>
        public object GetValue()
        {
            if (procName == null)
                throw new InvalidOperationException("Init was not called.");
            var db = context.GetDbContext();
            var connection = db.Database.GetDbConnection();
            var opened = connection.State != ConnectionState.Open;
            if (opened)
                connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    var transaction = db.Database.CurrentTransaction;
                    if (transaction != null)
                        command.Transaction = global::Microsoft.EntityFrameworkCore.Storage.DbContextTransactionExtensions.GetDbTransaction(transaction);
                    var names = new string[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        var p = command.CreateParameter();
                        p.ParameterName = "@p" + (i + 1);
                        p.Value = values[i] ?? DBNull.Value;
                        command.Parameters.Add(p);
                        names[i] = p.ParameterName;
                    }
                    command.CommandType = CommandType.Text;
                    command.CommandText = "CALL " + StringUtil.ReplaceSpecialCharacter(procName) + "(" + string.Join(",", names) + ")";
                    var result = command.ExecuteScalar();
                    return result == DBNull.Value ? null : result;
                }
            }
            finally
            {
                if (opened)
                    connection.Close();
            }
        }
    }
}
