/*
 * Quick-search source for inventory moves. MOVE_ID and EXTERNAL_MOVE_ID go to the base class as
 * the order and external ID columns, and Search reads up to PageSize matching inv_move rows into
 * business-data DTOs. Type and status codes are passed through GetSysCodeName under the MoveType
 * and MoveStatus category keys.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class InvMoveDataSourceRepository : DataSourceRepositoryBase
    {
        public InvMoveDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "MOVE_ID";

        protected override string ExternalIdField => "EXTERNAL_MOVE_ID";

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // ToList runs before Select, so GetSysCodeName runs in memory once for each of the at
            // most 10 rows, not inside the database query. MOVE_TYPE_SC is passed as is, while
            // MOVE_STATUS_SC is converted with ToString first.
            return repo.GetQueryableByQuery<inv_move>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.MOVE_ID,
                        ExternalId = x.EXTERNAL_MOVE_ID,
                        Type = GetSysCodeName("MoveType", x.MOVE_TYPE_SC),
                        Status = GetSysCodeName("MoveStatus", x.MOVE_STATUS_SC.ToString()),
                    };
                }).ToList();
        }
    }
}
