/*
 * Base for parsers that turn the user's text and a model reply into a result; Parse only forwards
 * to DoParse.
 */
namespace SCM.WMS7.Service.LargeLanguageModel.Parse;

public abstract class ParseBase : IParse
{
    public ParseBase()
    {
    }

    protected abstract object DoParse(string useMsg, string content);

    public object Parse(string useMsg, string content)
    {
        return DoParse(useMsg, content);
    }
}
