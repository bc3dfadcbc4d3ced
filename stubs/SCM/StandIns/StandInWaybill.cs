// Part of the host's carrier stand-ins (not itself one): the waybill number a carrier's stand-in answers, drawn
// from the request text it was sent (the same text, the same number), as the DANNIAO stand-in draws its own, and
// the JSON answer they write.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class StandInWaybill
    {
        /// <summary>The prefix and twelve digits drawn from the text.</summary>
        public static string Number(string prefix, string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return prefix + (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12");
        }

        /// <summary>Writes the answer as JSON.</summary>
        public static Task Answer(HttpContext context, JObject answer)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(answer.ToString());
        }

        /// <summary>The text parsed as a JSON object; null when it is not one.</summary>
        public static JObject Parse(string text)
        {
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text) as JObject;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }
    }
}
