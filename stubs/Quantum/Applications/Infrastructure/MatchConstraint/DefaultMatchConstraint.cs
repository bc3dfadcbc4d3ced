// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.MatchConstraint), which can't be
// had: matches rows against constraint lines (the application's constraints_detail rows: TABLE_NAME_SC,
// TABLE_FIELD, OPERATOR, VALUE, GROUP). A row's value is read through the data-source provider as
// (TABLE_NAME_SC, TABLE_FIELD). Lines with the same non-blank GROUP are joined with OR, the groups (and the
// lines without group) with AND. Operators: == <> > < ≥ ≤ ⊂ (contains) ⊄ (does not contain) IN NOTIN/NI
// (comma-separated values); numbers and dates compare as such, other values as text. The stored lines of a
// constraint id are read from the work context's database (the line type's table, CONSTRAINT_ID = id).
namespace Quantum.Applications.Infrastructure.MatchConstraint
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Linq.Dynamic.Core;
    using global::Quantum.Applications.Infrastructure.DataSourceProvide;
    using global::Quantum.Framework;
    using global::Quantum.FrameWorkCore.Reflection;

    public class DefaultMatchConstraint : IMatchConstraint
    {
        private readonly IWmsWorkContext context;
        private readonly List<Line> appended = new List<Line>();
        private IDataSourceProvide provider;
        private IDataSourceProvide detailProvider;

        private sealed class Line
        {
            public string Table;
            public string Field;
            public string Operator;
            public string Value;
            public string Group;
        }

        public DefaultMatchConstraint(IWmsWorkContext context)
        {
            this.context = context;
        }

        public void SetConstraintDetailsDataProvide(IDataSourceProvide provider)
        {
            detailProvider = provider;
        }

        public void Init(IDataSourceProvide provider)
        {
            this.provider = provider;
        }

        public void AppendConstraintDetails<TDetail>(List<TDetail> details)
        {
            if (details != null)
                appended.AddRange(details.Where(d => d != null).Select(d => ToLine(d)));
        }

        public bool IsMatch(object data)
        {
            if (provider == null)
                throw new InvalidOperationException("Init was not called.");
            if (data != null)
                provider.InitByModel(data);
            return Match(provider, appended);
        }

        public List<TRow> Filters<TRow, TDetail>(IDataSourceProvide provider, string constraintId, List<TRow> rows, List<TDetail> appendDetails)
        {
            if (rows == null)
                return null;
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));
            var lines = new List<Line>();
            if (!string.IsNullOrEmpty(constraintId))
                lines.AddRange(StoredLines<TDetail>(constraintId));
            if (appendDetails != null)
                lines.AddRange(appendDetails.Where(d => d != null).Select(d => ToLine(d)));
            if (lines.Count == 0)
                return rows;
            var result = new List<TRow>();
            foreach (var row in rows)
            {
                provider.InitByModel(row);
                if (Match(provider, lines))
                    result.Add(row);
            }
            return result;
        }

        private IEnumerable<Line> StoredLines<TDetail>(string constraintId)
        {
            var db = context.GetDbContext();
            var set = (IQueryable)typeof(global::Microsoft.EntityFrameworkCore.DbContext)
                .GetMethod(nameof(global::Microsoft.EntityFrameworkCore.DbContext.Set), Type.EmptyTypes)
                .MakeGenericMethod(typeof(TDetail))
                .Invoke(db, null);
            var stored = set.Where("CONSTRAINT_ID == @0", constraintId).ToDynamicList<TDetail>();
            if (typeof(TDetail).GetPropertyInfoFromCache("LINE_ID") != null)
                stored = stored.OrderBy(d => Convert.ToDecimal(typeof(TDetail).GetPropertyInfoFromCache("LINE_ID").GetValue(d) ?? 0m, CultureInfo.InvariantCulture)).ToList();
            return stored.Select(d => ToLine(d)).ToList();
        }

        private Line ToLine(object detail)
        {
            string read(string name)
            {
                if (detailProvider != null)
                {
                    detailProvider.InitByModel(detail);
                    return Convert.ToString(detailProvider.GetValue(null, name), CultureInfo.InvariantCulture);
                }
                return Convert.ToString(detail.GetType().GetPropertyInfoFromCache(name)?.GetValue(detail), CultureInfo.InvariantCulture);
            }
            return new Line
            {
                Table = read("TABLE_NAME_SC"),
                Field = read("TABLE_FIELD"),
                Operator = read("OPERATOR"),
                Value = read("VALUE"),
                Group = read("GROUP")
            };
        }

        private static bool Match(IDataSourceProvide source, List<Line> lines)
        {
            var ungrouped = lines.Where(l => string.IsNullOrWhiteSpace(l.Group));
            if (!ungrouped.All(l => Test(source, l)))
                return false;
            return lines.Where(l => !string.IsNullOrWhiteSpace(l.Group))
                .GroupBy(l => l.Group.Trim())
                .All(g => g.Any(l => Test(source, l)));
        }

        private static bool Test(IDataSourceProvide source, Line line)
        {
            if (string.IsNullOrWhiteSpace(line.Field))
                return true;
            var actual = source.GetValue(line.Table, line.Field);
            var text = actual == null ? null : Convert.ToString(actual is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : actual, CultureInfo.InvariantCulture);
            var expected = line.Value ?? string.Empty;
            switch ((line.Operator ?? "==").Trim().ToUpperInvariant())
            {
                case "<>":
                case "!=":
                    return Compare(actual, text, expected) != 0;
                case ">":
                    return Compare(actual, text, expected) > 0;
                case "<":
                    return Compare(actual, text, expected) < 0;
                case "≥":
                case ">=":
                    return Compare(actual, text, expected) >= 0;
                case "≤":
                case "<=":
                    return Compare(actual, text, expected) <= 0;
                case "⊂":
                case "LIKE":
                    return text != null && text.IndexOf(expected, StringComparison.Ordinal) >= 0;
                case "⊄":
                case "NOTLIKE":
                    return text == null || text.IndexOf(expected, StringComparison.Ordinal) < 0;
                case "IN":
                    return text != null && Split(expected).Contains(text);
                case "NOTIN":
                case "NI":
                    return text == null || !Split(expected).Contains(text);
                default:
                    return Compare(actual, text, expected) == 0;
            }
        }

        private static string[] Split(string values)
        {
            return values.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
        }

        /// <summary>Compares the row's value with the line's value: as numbers or dates when both read so, else as text.</summary>
        private static int Compare(object actual, string text, string expected)
        {
            if (text == null)
                return expected.Length == 0 ? 0 : -1;
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var a)
                && decimal.TryParse(expected, NumberStyles.Number, CultureInfo.InvariantCulture, out var b))
                return a.CompareTo(b);
            if ((actual is DateTime || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out var eb))
            {
                var ad = actual is DateTime ac ? ac : DateTime.Parse(text, CultureInfo.InvariantCulture);
                return ad.CompareTo(eb);
            }
            return string.CompareOrdinal(text, expected);
        }
    }
}
