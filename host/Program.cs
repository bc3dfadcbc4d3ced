/*
 * Entry point: builds the application with WmsHost.CreateApp from the command-line arguments, then
 * awaits RunAsync until the host stops.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;

namespace SCM.WMS7.Host
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = WmsHost.CreateApp(args);
            await app.RunAsync();
        }
    }
}
