/*
 * Runs a quick search from a user sentence. A fresh model client gets the quick-search prompts,
 * the model's reply text is parsed against the user's original words, and the parsed menu jump is
 * returned.
 */
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;
using SCM.WMS7.Service.LargeLanguageModel.Parse;
namespace SCM.WMS7.Service.LargeLanguageModel;

public class LargeLanguageModelProcessor : ILargeLanguageModelProcessor
{
    public LargeLanguageModelProcessor(ParseQuickSearchBase parseQuickSearch, LargeLanguageQuariDex largeLanguageQuariDex,
        CopilotMessageProcessorFactory copilotMessageProcessorFactory)
    {
        this.parseQuickSearch = parseQuickSearch;
        this.largeLanguageQuariDex = largeLanguageQuariDex;
        this.copilotMessageProcessorFactory = copilotMessageProcessorFactory;
    }

    private ParseQuickSearchBase parseQuickSearch;
    private LargeLanguageQuariDex largeLanguageQuariDex;
    private CopilotMessageProcessorFactory copilotMessageProcessorFactory;

    public QueryModelQuickSearchMenuDTO QuickSeach(string msg)
    {
        var instance = largeLanguageQuariDex.CreateInstance();
        // The processor has to be attached before Call, because the request body reads its prompts
        // when Call builds it.
        instance.SetCopilotMessageProcessor(
            copilotMessageProcessorFactory.GetInterface(DTO.Enum.LargeLanguageModelCallMethod.QuickSearch));
        // A null reply or missing content reaches the parser as null, which fails its flag check
        // with a business exception.
        var result = parseQuickSearch.Parse(msg, instance.Call(msg)?.Content);
        // Null when the parser finds no returned module that the menu process knows.
        return result as QueryModelQuickSearchMenuDTO;
    }
}
