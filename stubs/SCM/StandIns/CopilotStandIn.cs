// Stand-in for another system of the suite: the copilot's large language model behind the role-management
// open API (POST {SCM.RoleManage.OpenApi}/mapi/scm-copilot/default/assistant/chat_completions), which can't
// be had. The host maps it at this machine. It understands nothing: it answers each chat with the last
// user message it was sent, as the assistant's message (choices[0].message.content).
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class CopilotStandIn
    {
        public const string Path = "/SCM.RoleManage.OpenApi/mapi/scm-copilot/default/assistant/chat_completions";

        public static void MapCopilotStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var lastUserMessage = (request["messages"] as JArray)?.LastOrDefault(m => (string)m["role"] == "user");
                var message = new JObject { ["role"] = "assistant", ["content"] = (string)lastUserMessage?["content"] ?? string.Empty };
                var answer = new JObject { ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = message }) };
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
