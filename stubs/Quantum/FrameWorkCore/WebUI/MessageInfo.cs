// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: a message of the
// application (who sent it, for which warehouse and customer, in which transaction, and what it says) that a
// work context carries until its changes are committed (IWmsWorkContext.RegisterMessage); check methods also
// return one (null when there is nothing to say).
namespace Quantum.FrameWorkCore.WebUI
{
    using global::Quantum.FrameWorkCore.CommonModels;
    using global::Quantum.FrameWorkCore.WebUI.Message;

    public class MessageInfo
    {
        public string ID { get; set; }
        public string WH_ID { get; set; }
        public string CustomerID { get; set; }
        public string ControllerName { get; set; }
        /// <summary>The host the message comes from.</summary>
        public string Messageuisource { get; set; }
        public DTO_LOGIN_USER_INFO LoginCustomer { get; set; }
        public string UserSession { get; set; }
        public string TransactionID { get; set; }
        public MessageOperationInfo Message { get; set; }
    }
}
