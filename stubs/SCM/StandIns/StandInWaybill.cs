// Part of the host's carrier stand-ins (not itself one): the waybill number a carrier's stand-in answers, drawn
// from the request text it was sent (the same text, the same number), as the DANNIAO stand-in draws its own, and
// the JSON answer they write; it keeps the numbers it gave, whose route the tracking stand-ins answer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class StandInWaybill
    {
        /// <summary>The numbers the stand-ins have answered, with the time each was first given: the parcels whose route
        /// the tracking stand-ins (SF's route service, kuaidi100's query) know.</summary>
        private static readonly ConcurrentDictionary<string, DateTime> issued = new ConcurrentDictionary<string, DateTime>();

        /// <summary>The prefix and <paramref name="digits"/> digits (twelve unless told) drawn from the text.</summary>
        public static string Number(string prefix, string text, int digits = 12)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            var number = prefix + (BitConverter.ToUInt64(hash, 0) % (ulong)Math.Pow(10, digits)).ToString("D" + digits);
            issued.TryAdd(number, DateTime.Now);
            return number;
        }

        /// <summary>When the number was given to an order; null for a number no stand-in gave.</summary>
        public static DateTime? IssuedAt(string number)
        {
            return number != null && issued.TryGetValue(number, out var at) ? at : null;
        }

        /// <summary>Writes the answer as JSON.</summary>
        public static Task Answer(HttpContext context, JObject answer)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(answer.ToString());
        }

        /// <summary>The request's body as text.</summary>
        public static Task<string> Body(HttpContext context)
        {
            return new StreamReader(context.Request.Body).ReadToEndAsync();
        }

        /// <summary>The request's body parsed as a JSON object; null when it is not one.</summary>
        public static async Task<JObject> ReadJson(HttpContext context)
        {
            return Parse(await Body(context));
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
