/*
 * Chat client for a second hosted service with a fixed address. Only the user's text is sent, so
 * any attached copilot message processor goes unused. Each call signs a JWT from the key id and
 * secret, caches it under the key string, and reads the reply the same way as the other client.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.Applications.RemotingProxy;
using Quantum.Applications.Services.SendMail;
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

namespace SCM.WMS7.Service.LargeLanguageModel;

public class ZPLargeLanguageModel : LargeLanguageModelBase
{
    private ICache cache;

    public ZPLargeLanguageModel(Quantum.Framework.IWmsWorkContext wmsWorkContext) : base(wmsWorkContext)
    {
    }

    protected override string ApiUrl => "https://open.bigmodel.cn/";

    protected override string ActionName => "api/paas/v4/chat/completions";


    private string ApiKey => "YOUR_API_KEY_ID.YOUR_API_KEY_SECRET";

    private int DefaultExpSeconds => 60 * 60 * 24; //jwt有效期为24小时

    /// <summary>
    /// Fetched on first use and kept for this instance.
    /// </summary>
    private ICache Cache
    {
        get
        {
            if (cache == null)
            {
                cache = CacheManager.GetCache();
            }

            return cache;
        }
    }


    protected override object BuilderRequest(string msg)
    {
        var request = new ZPLargeLanguageModelRequest();
        request.model = "glm-4";
        request.messages = GenerateMessage(msg);

        return request;
    }

    private List<ZPLargeLanguageModelMessageRequest> GenerateMessage(string msg)
    {
        return new List<ZPLargeLanguageModelMessageRequest>()
        {
            new ZPLargeLanguageModelMessageRequest()
            {
                role = "user",
                content = msg
            }
        };
    }


    protected override Dictionary<string, string> BuildHeads()
    {
        return new Dictionary<string, string> { { "Authorization", "Bearer " + GenerateToken(ApiKey, DefaultExpSeconds) } };
    }

    public string GenerateToken(string apiKey, int expSeconds)
    {
        // A cached token is reused until its cache entry expires 60 seconds before the token, e.g.
        // 86,340 s after signing with the default 86,400 s.
        if (Cache.ContainsKey(apiKey))
        {
            return Cache.Get<string>(apiKey);
        }

        // The key must contain a dot, or parts[1] throws; the part before the dot is the id and
        // the part after it is the signing secret.
        var parts = apiKey.Split(".");
        var id = parts[0];
        var secret = parts[1];
        //单位毫秒
        var timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // Both values are Unix milliseconds, e.g. the default adds 86,400,000. expSeconds * 1000
        // is computed in int, so it holds up to 2,147,483 seconds.
        var expMilliseconds = timestamp + expSeconds * 1000;


        var header = new JwtHeader(new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)),
            SecurityAlgorithms.HmacSha256Signature));
        header.Add("sign_type", "SIGN");
        // Remove then Add swaps the header's alg entry for HS256, next to the added sign_type.
        header.Remove("alg");
        header.Add("alg", "HS256");
        var payload = new JwtPayload();
        payload.Add("api_key", id);
        payload.Add("exp", expMilliseconds);
        payload.Add("timestamp", timestamp);

        var securityToken = new JwtSecurityToken(header, payload);
        var token = new JwtSecurityTokenHandler().WriteToken(securityToken);
        // The entry expires 60 seconds early, so a reused token still has time left when sent; an
        // expSeconds under 60 gives an entry that has already expired.
        Cache.Add(apiKey, token, DateTime.Now.AddSeconds(expSeconds - 60));
        return token;
    }

    protected override CallResponse BuildResult(object result)
    {
        return new CallResponse()
        {
            Content = ((JToken)(result as JObject))?.SelectToken("choices[0].message.content")?.ToString()
        };
    }
}
