using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping
{
    /// <summary>
    /// Maps the orders of a data source to the workbench's order rows: each task the search finds is an order of the
    /// source's OrderType, whose id, creation date and user defined fields (from the source's UdfType) make its row.
    /// </summary>
    public class DataMapping : IDataMapping
    {
        private readonly IDataSource dataSource;
        private List<IWorkbenchTaskData> tasks = new List<IWorkbenchTaskData>();

        public DataMapping(IDataSource dataSource)
        {
            this.dataSource = dataSource;
        }

        /// <summary>
        /// The tasks of the last ToOrderDto.
        /// </summary>
        public IEnumerable<IWorkbenchTaskData> Tasks => tasks;

        public List<PickAndSowingWorkbenchOrderDTO> ToOrderDto(QueryModel search)
        {
            tasks = dataSource.Search(search);
            var createdDate = dataSource.OrderType.GetProperty(nameof(PickAndSowingWorkbenchOrderDTO.CREATED_DATE));
            // A user defined field goes to the row's field of the same number (SO_UDF20 to UDF20), the name the
            // workbench reads its status field by.
            var udfFields = dataSource.UdfType.GetProperties().Where(n => n.Name.Contains("UDF") && n.PropertyType == typeof(string))
                .Select(n => (udf: n, dto: typeof(PickAndSowingWorkbenchOrderDTO).GetProperty(n.Name.Split('_').Last())))
                .Where(n => n.dto != null).ToList();
            return tasks.Select(task =>
            {
                var orderId = dataSource.GetOrderId(task);
                dataSource.SetOrderId(orderId);
                var udf = dataSource.GetUdf();
                var dto = new PickAndSowingWorkbenchOrderDTO
                {
                    ORDER_ID = orderId,
                    CREATED_DATE = (DateTime?)createdDate?.GetValue(task)
                };
                foreach (var (udfField, dtoField) in udfFields)
                {
                    dtoField.SetValue(dto, udfField.GetValue(udf));
                }
                return dto;
            }).ToList();
        }
    }
}
