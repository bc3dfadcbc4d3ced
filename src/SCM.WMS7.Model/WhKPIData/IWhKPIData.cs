namespace SCM.WMS7.Model.WhKPIData
{
    /// <summary>An order assessed by the warehouse KPI runs.</summary>
    public interface IWhKPIData
    {
        /// <summary>The order's id.</summary>
        string GetOrderId();

        /// <summary>True when the order satisfies the query's conditions.</summary>
        bool IsMatch(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);
    }
}
