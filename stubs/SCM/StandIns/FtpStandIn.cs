// Stand-in for the suite's file server: the FTP server that the configuration centre names, which can't be had.
// The service reaches it through QuantumFtp (stubs/Quantum/FrameWorkCore/FileEx/QuantumFile/QuantumFtp.cs, over
// FtpWebRequest) and src/Common/FtpClient.cs, at the FtpInfo that SCMConfigrationClinet.GetFtpInfo() fetches
// (POST {AppSettings:SCMConfigrationApiUrl}/api/BaseInfo/GetFtpInfo). Its callers: BaseInfoService.SkuLabelPrint
// (a label attachment downloaded and re-uploaded), InboundInfoService's over-receipt sheet, the attachment upload
// (UploadProcessor), the early-warning notices (SendMessageBase) and customer flows (MitanoService, ADService).
// The FTP work is done by a real server, the NuGet package FubarDev.FtpServer (file system: its .NET one): the
// host starts it with itself and stops it with itself, on 127.0.0.1 at port Suite:Ftp:Port (0 or absent: a free
// port, chosen at start), its root the folder Suite:Ftp:Root under the OS temp dir (default SCM.WMS7.Ftp); any
// user name and password are let in (no account is checked). The host also maps, as the configuration centre:
//   BaseInfo/GetFtpInfo   (no argument) -> the FtpInfo of that running server, in the envelope ApiClient.NExecute
//                         reads ("v", "c" 200, "Success" true): Ip/FtpServerIP 127.0.0.1, Port, RootFoler "".
using System;
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.FileEx;

namespace SCM.StandIns
{
    public static class FtpStandIn
    {
        public const string PortSetting = "Suite:Ftp:Port";
        public const string RootSetting = "Suite:Ftp:Root";
        private const string Address = "127.0.0.1";

        public static void MapFtpStandIn(this WebApplication app)
        {
            var root = Path.Combine(Path.GetTempPath(), app.Configuration[RootSetting] ?? "SCM.WMS7.Ftp");
            var services = new ServiceCollection();
            services.AddLogging();
            services.Configure<DotNetFileSystemOptions>(o => o.RootPath = root);
            services.Configure<FtpServerOptions>(o =>
            {
                o.ServerAddress = Address;
                o.Port = app.Configuration.GetValue<int>(PortSetting);
            });
            services.AddFtpServer(builder => builder.UseDotNetFileSystem());
            services.AddSingleton<IMembershipProvider, AnyUser>();
            var provider = services.BuildServiceProvider();
            var port = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.GetRequiredService<IFtpServer>().ListenerStarted += (sender, e) => port.TrySetResult(e.Port);
            var server = provider.GetRequiredService<IFtpServerHost>();
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                Directory.CreateDirectory(root);
                server.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            });
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                server.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                provider.Dispose();
            });

            app.MapPost(ConfigrationStandIn.Path + "BaseInfo/GetFtpInfo", async (HttpContext context) =>
            {
                var info = new FtpInfo { FtpServerIP = Address, Ip = Address, Port = await port.Task, RootFoler = string.Empty };
                var result = new JObject { ["v"] = JToken.FromObject(info), ["c"] = StatusCodes.Status200OK, ["Success"] = true };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(result.ToString());
            });
            app.FollowListeningPort(ConfigrationStandIn.Setting);
        }

        /// <summary>Lets in any user name with any password, as the stand-in checks no account.</summary>
        private sealed class AnyUser : IMembershipProvider
        {
            public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
            {
                var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username ?? string.Empty) }, "ftp");
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
            }
        }
    }
}
