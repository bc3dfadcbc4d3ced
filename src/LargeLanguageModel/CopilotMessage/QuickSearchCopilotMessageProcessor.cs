/*
 * Supplies the fixed system prompts for a quick-search call: the current time, the names of the
 * modules the logged-in user can open, the structure of a query condition and the shape of the
 * JSON reply the parser reads. GetProcessData rebuilds the message list on each call, while the
 * module names are read from the user session once per instance and kept.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Api.SensitiveFields;
using SCM.Configration.DTO.Enum;
using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.DTO.Api.LargeLanguageModel;

namespace SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

public class QuickSearchCopilotMessageProcessor : ICopilotMessageProcessor,IGenerateDataProcess<List<ScmCopilotMessageRequest>>
{
    public QuickSearchCopilotMessageProcessor()
    {
    }

    /// <summary>
    /// Null until MenuRoles is first read; after that it holds the filtered list for the life of
    /// this instance.
    /// </summary>
    private List<MenuRole> menuRoles;

    /// <summary>
    /// The first read needs a logged-in user in UserContext.
    /// </summary>
    private List<MenuRole> MenuRoles
    {
        get
        {
            if (menuRoles == null)
            {
                // Only menus of the WMS7 cloud system that have a default URL count as modules the
                // model may name.
                menuRoles = UserContext.GetLoginUser().GetListMenuRoles().Where(w =>
                    w.SysID == QuantumSystem.WMS7Cloud.Code() &&
                    !string.IsNullOrEmpty(w.DefaultUrl)).ToList();

                menuRoles.ForEach(x =>
                {
                    x.MenuName = x.MenuName;
                });
            }

            return menuRoles;
        }
    }

    public List<ScmCopilotMessageRequest> GetProcessData()
    {
        return GetDefaultMessage();
    }

    private List<ScmCopilotMessageRequest> GetDefaultMessage()
    {
        // Eight system messages, all sent ahead of the user's text: the time, the module list
        // (names ordered shortest first, e.g. Order before Order Detail, joined by commas), the
        // ConditionItem structure with the query methods for text, numbers and dates and the array
        // value for StdIn/StdNotIn, the reply shape with Module, Flag, Msg and Search, the flag
        // rule, mapping other languages back to the listed names, the operation words, and a
        // JSON-only reply.
        return new List<ScmCopilotMessageRequest>()
        {
            new ScmCopilotMessageRequest()
            {
                // Server local time, formatted by the current culture.
                role = "system", content = $"现在的时间是:{DateTime.Now}"
            },
            new ScmCopilotMessageRequest()
            {
                role = "system",
                content =
                    $"这是你的系统模块[{string.Join(",", MenuRoles.OrderBy(o => o.MenuName.Length).Select(s => s.MenuName))}]"
            },
            new ScmCopilotMessageRequest()
            {
                role = "system", content = "查询参数结构对象 class ConditionItem \r\n" +
                                           "{\r\n    [DataMember]\r\n    public string Field\r\n    {\r\n        get;\r\n        set;\r\n    }\r\n    //\r\n    // 摘要:\r\n    //     查询方式 字符类型可传递：Equal(等于) ,NotEqual(不等于),Contains(包含),NotLike（不包含），StartsWith(开始于）,EndsWith（结束于）\r\n    " +
                                           "//     数字日期可传递：LessThan(小于), GreaterThan(大于),LessThanOrEqual(小于等于),GreaterThanOrEqual(大于等于)\r\n    //     所有类型都支持：StdIn（其中之一）,StdNotIn（非其中之一）\r\n    [DataMember]\r\n    " +
                                           "public QueryMethod Method { get; set; }\r\n    //\r\n    // 摘要:\r\n    //    只有查询条件是非其中之一或其中之一时，Value变成数组如：[\"123\",\"123\"]\r\n    [DataMember]\r\n    public object Value\r\n    {\r\n\t\t" +
                                           "get;\r\n        set;\r\n    }\r\n}"
            },
            new ScmCopilotMessageRequest()
            {
                role = "system",
                content = "根据用户描述组织返回JSON格式的数据格式下 {Module:[],Flag:false,Msg:\"\",Search:[],0peration:\"\"} 0peration中包含选项Created,Edit,Search"
            },
            new ScmCopilotMessageRequest()
            {
                role = "system",
                content = "如果匹配模块成功则flga=true,未匹配到则flag=false,并且Msg提示未匹配到那些模块."
            },
            new ScmCopilotMessageRequest()
            {
                role = "system",
                content = "支持多语言值返回需转回上述中文模块"
            },
            new ScmCopilotMessageRequest()
            {
                role = "system",
                content =
                    "用户如输入编辑则0peration为Edit,输入创建则为Created,输入查询或打开则为Search"
            },
            new ScmCopilotMessageRequest()
            {
                role = "system", content =
                    "注意请仅返回Json结构的数据,其他内容不返回。根据用户的语句解析条件和模块。"
            }
        };
    }
}
