namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    /// <summary>The requests pushed to the WMS device clients (SignalR).</summary>
    public static class WmsRequestModel
    {
        /// <summary>Asks the clients to fetch their WMS tasks of one direction.</summary>
        public class WmsTasksRequestModel
        {
            /// <summary>The direction of the tasks to fetch (Outbound).</summary>
            public string Direction { get; set; }

            /// <summary>Whether the clients show the location by its name only.</summary>
            public bool LocationNameOnly { get; set; }

            /// <summary>Outbound tasks, locations shown by name only.</summary>
            public static WmsTasksRequestModel OutboundRequestWithLocationNameOnly() => new WmsTasksRequestModel { Direction = "Outbound", LocationNameOnly = true };
        }
    }
}
