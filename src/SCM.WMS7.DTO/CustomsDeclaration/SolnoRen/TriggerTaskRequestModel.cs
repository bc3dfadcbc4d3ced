namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    /// <summary>The request pushed to the device clients (SignalR) telling them to fetch their tasks of one kind.</summary>
    public class TriggerTaskRequestModel
    {
        /// <summary>The kind of task the clients are to fetch.</summary>
        public string TaskType { get; set; }

        /// <summary>Asks the clients to fetch their stock-up tasks.</summary>
        public static TriggerTaskRequestModel Stockup() => new TriggerTaskRequestModel { TaskType = nameof(Stockup) };
    }
}
