using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ExecuteSql;
using Xunit;

namespace SCM.WMS7.Tests
{
    /// <summary>
    /// The raw MySQL statements of src/ExecuteSql (InboundMySql, InventoryMySql, OutboundMySql, VasMySql) run
    /// against the schema the host created: every method is called on a repository over the warehouse database
    /// with sample values, and the statements a method returns as text are filled in and run through it too.
    /// </summary>
    [Collection("host")]
    public class ExecuteSqlTests
    {
        public ExecuteSqlTests(HostFixture host)
        {
        }

        [Fact]
        public void The_MySql_statements_of_ExecuteSql_run_against_the_schema()
        {
            var failures = new List<string>();
            using (var factory = new DbContextFactory<scmwmsContext>())
            {
                var crud = new CrudRepositoryBase(factory);
                foreach (var type in new[] { typeof(InboundMySql), typeof(InventoryMySql), typeof(OutboundMySql), typeof(VasMySql) })
                {
                    var statements = Activator.CreateInstance(type, crud);
                    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        try
                        {
                            var result = method.Invoke(statements, method.GetParameters().Select(Sample).ToArray());
                            if (result is string sql)
                            {
                                if (method.Name == nameof(InboundMySql.BuildGetDistributeDetailQueryBaseSql))
                                {
                                    var inbound = (InboundMySql)statements;
                                    sql = string.Format(sql, Fill(inbound.BuildDistributedBaseSql()), Fill(inbound.BuildNoDistributedBaseSql()));
                                }
                                crud.ExecuteSqlCommand(Fill(sql));
                            }
                        }
                        catch (Exception e)
                        {
                            failures.Add($"{type.Name}.{method.Name}: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
                        }
                    }
                }
            }
            Assert.Empty(failures);
        }

        /// <summary>A sample argument: "1", 1 or now for values, an entity with every such column set, no builder for optional ones.</summary>
        private static object Sample(ParameterInfo parameter)
        {
            var type = parameter.ParameterType;
            if (type == typeof(StringBuilder))
                return parameter.IsOptional ? null : new StringBuilder();
            if (type == typeof(List<string>))
                return new List<string> { "1" };
            var value = Value(type);
            if (value != null || type.IsValueType || type == typeof(string))
                return value;
            var entity = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var v = Value(property.PropertyType);
                if (v != null)
                    property.SetValue(entity, v);
            }
            return entity;
        }

        private static object Value(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return "1";
            if (t == typeof(DateTime)) return DateTime.Now;
            if (t == typeof(bool)) return false;
            if (t == typeof(decimal) || t == typeof(int) || t == typeof(long) || t == typeof(double))
                return Convert.ChangeType(1, t);
            return null;
        }

        /// <summary>
        /// Fills a statement's places: quoted and compared ones with 1, the tokens DistributeService replaces with a
        /// condition or a column as it does with no receipt line, other fragments (extra conditions, order) with nothing.
        /// </summary>
        private static string Fill(string sql)
        {
            sql = Regex.Replace(sql, @"'\{\d+\}'", "'1'");
            sql = Regex.Replace(sql, @"(?<=[=<>+\-*/,(]\s*)\{\d+\}", "1");
            sql = Regex.Replace(sql, @"\{\d+\}", "");
            sql = sql.Replace("@LINECONDITION@", "1=1").Replace("@RECEIPTLINEIDFIELD@", ",0 AS RECEIPT_LINE_ID");
            return Regex.Replace(sql, @"@[A-Z_]+@", "");
        }
    }
}
