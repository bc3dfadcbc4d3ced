// Stand-in for another system of the suite: the copilot's large language model behind the role-management
// open API (POST {SCM.RoleManage.OpenApi}/mapi/scm-copilot/default/assistant/chat_completions), which can't
// be had. The host maps it at this machine. It understands nothing: it answers each chat with the last
// user message it was sent, as the assistant's message (choices[0].message.content). The address comes from the
// setting ApiUrls:SCM.RoleManage.Apis (the open API beside it); a host started on another port than the setting
// names (Host:Port=0 picks a free one) points it at the port it listens on.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class CopilotStandIn
    {
        public const string Path = "/SCM.RoleManage.OpenApi/mapi/scm-copilot/default/assistant/chat_completions";
        public const string Setting = "ApiUrls:SCM.RoleManage.Apis";

        public static void MapCopilotStandIn(this WebApplication app)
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
            app.FollowListeningPort(Setting);
        }
    }
}
