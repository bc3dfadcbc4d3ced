// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.MatchConstraint), which can't be
// had: matches rows against a constraint (the rule lines stored for a constraint id, plus lines added by the
// caller). The row and rule-line types are the application's, hence the generic methods.
namespace Quantum.Applications.Infrastructure.MatchConstraint
{
    using global::System.Collections.Generic;
    using global::Quantum.Applications.Infrastructure.DataSourceProvide;

    public interface IMatchConstraint
    {
        /// <summary>The provider that reads the rule lines' data (null: the default one).</summary>
        void SetConstraintDetailsDataProvide(IDataSourceProvide provider);

        /// <summary>Binds the matcher to the data it tests with <see cref="IsMatch"/>.</summary>
        void Init(IDataSourceProvide provider);

        /// <summary>Adds rule lines to the ones the matcher tests.</summary>
        void AppendConstraintDetails<TDetail>(List<TDetail> details);

        /// <summary>Whether the data (or, for null, the bound provider's data) meets the rule lines.</summary>
        bool IsMatch(object data);

        /// <summary>The rows that meet the constraint's lines and <paramref name="appendDetails"/>, read through <paramref name="provider"/>.</summary>
        List<TRow> Filters<TRow, TDetail>(IDataSourceProvide provider, string constraintId, List<TRow> rows, List<TDetail> appendDetails);
    }
}
