/*
 * Declares parsing of a user message and a content string into an untyped object.
 */
namespace SCM.WMS7.Service.LargeLanguageModel.Parse
{
    public interface IParse
    {
        object Parse(string useMsg, string content);
    }
}
