// Stand-in for an outside server: SAP's SOAP (RFC) batch-stock function that
// src/CustomsDeclaration/RALBENO/SAPInvCompareService.GetSapInvData posts to through its SendToReturn (a SOAP
// envelope whose body holds the function named by the setting SYS-RALBENO-SAPINV-FUNCTION, with the filter MATNR,
// WERKS, LGORT and CHARG, at the address of SYS-RALBENO-SAPINV-URL), which can't be had. The host maps it at this
// machine. It holds no stock and checks no account: it answers each request with one batch-stock line for the
// filter it was sent (MATNR, WERKS, LGORT, CHARG as sent), whose unrestricted (CLABS, 0-999) and blocked (CSPEM,
// 0-99) quantities are drawn from that filter (the same filter, the same quantities), inside
// {function}.Response/T_DATA/item, the elements GetSapInvData reads.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SCM.StandIns
{
    public static class SapInvStandIn
    {
        public const string Path = "/sap/bc/soap/rfc";

        public static void MapSapInvStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
                var function = XDocument.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()).Descendants(soap + "Body").Elements().First();
                var filter = new[] { "MATNR", "WERKS", "LGORT", "CHARG" }.Select(name => new XElement(name, function.Element(name)?.Value)).ToList();
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", filter.Select(f => f.Value))));
                var item = new XElement("item", filter, new XElement("CLABS", BitConverter.ToUInt32(hash, 0) % 1000), new XElement("CSPEM", BitConverter.ToUInt32(hash, 4) % 100));
                var answer = new XElement(soap + "Envelope", new XElement(soap + "Body",
                    new XElement(function.Name.Namespace + (function.Name.LocalName + ".Response"), new XElement("T_DATA", item))));
                context.Response.ContentType = "text/xml; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
