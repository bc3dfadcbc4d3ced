/*
 * Declares id generators, chosen by key name, that build an id string from an id and an order id.
 */
namespace SCM.WMS7.Service.DataProcessing.ProcessingNextNumberGen
{
    public interface IProcessingNextNumberGen
    {
        string GenerateId(string id, string orderId);
    }

    public interface IProcessingNextNumberGenFactory
    {
        IProcessingNextNumberGen Create(string keyName);
    }
}
