// Part of the host's stand-ins for outside systems (not itself one): each stand-in's address setting names this
// machine at the port of the host's settings; a host started on another port (Host:Port=0 picks a free one)
// points the setting at the port it listens on, once it has started.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace SCM.StandIns
{
    public static class StandInPort
    {
        /// <summary>When the host has started, points the setting (a loopback address) at the port it listens on.</summary>
        public static void FollowListeningPort(this WebApplication app, string setting, bool trimEndSlash = true)
        {
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                var listening = app.Urls.Select(u => new Uri(u)).FirstOrDefault();
                if (listening != null && Uri.TryCreate(app.Configuration[setting], UriKind.Absolute, out var url) && url.IsLoopback && url.Port != listening.Port)
                {
                    var moved = new UriBuilder(url) { Port = listening.Port }.Uri.ToString();
                    app.Configuration[setting] = trimEndSlash ? moved.TrimEnd('/') : moved;
                }
            });
        }
    }
}
