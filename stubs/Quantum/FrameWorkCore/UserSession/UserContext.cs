// Stand-in for the maker's framework (Quantum.FrameWorkCore.UserSession), which can't be had: the user
// session of a request. Sessions live in memory, keyed by session id (ssid); the current ssid and a
// "logical" user set for background work flow with the async call (AsyncLocal).
namespace Quantum.FrameWorkCore.UserSession
{
    using global::System;
    using global::System.Collections.Concurrent;
    using global::System.Threading;
    using global::Quantum.FrameWorkCore.CommonModels;

    public class UserContext
    {
        private const string UserKey = "LOGIN_USER";
        private const string LanguageKey = "LANG";

        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> sessions =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
        private static readonly AsyncLocal<string> currentSessionId = new AsyncLocal<string>();
        private static readonly AsyncLocal<DTO_LOGIN_USER_INFO> logicalUser = new AsyncLocal<DTO_LOGIN_USER_INFO>();

        /// <summary>The base address under which exported files are served (set by the host).</summary>
        public static string FileDownloadUrl { get; set; } = string.Empty;

        /// <summary>The values kept for a session id (made on first use); null for a blank id.</summary>
        public static ConcurrentDictionary<string, object> GetSession(string ssid)
        {
            if (string.IsNullOrWhiteSpace(ssid))
                return null;
            return sessions.GetOrAdd(ssid, _ => new ConcurrentDictionary<string, object>());
        }

        /// <summary>Ends a session: its values are dropped.</summary>
        public static void RemoveSession(string ssid)
        {
            if (!string.IsNullOrWhiteSpace(ssid))
                sessions.TryRemove(ssid, out _);
        }

        /// <summary>The user of the current flow: the logical user if one is set, else the user of the current session.</summary>
        public static DTO_LOGIN_USER_INFO GetLoginUser()
        {
            return logicalUser.Value ?? GetLoginUser(currentSessionId.Value);
        }

        /// <summary>The user stored in the given session; null when there is none.</summary>
        public static DTO_LOGIN_USER_INFO GetLoginUser(string ssid)
        {
            if (string.IsNullOrWhiteSpace(ssid) || !sessions.TryGetValue(ssid, out var values))
                return null;
            return values.TryGetValue(UserKey, out var user) ? user as DTO_LOGIN_USER_INFO : null;
        }

        /// <summary>
        /// Stores the user in a new session, makes it the current session of this flow (the calls that follow
        /// run as that user) and returns its id. <paramref name="setCookie"/> asked the framework's host to hand
        /// the id to the browser as a cookie; this host has no such cookie: its sign-in answers the id, and a
        /// client sends it back as header or cookie "ssid".
        /// </summary>
        public static string SetLoginUser(DTO_LOGIN_USER_INFO user, bool setCookie = true)
        {
            var ssid = Guid.NewGuid().ToString("N");
            var session = GetSession(ssid);
            if (user != null)
            {
                session[UserKey] = user;
                if (!string.IsNullOrEmpty(user.LANG))
                    session[LanguageKey] = user.LANG;
            }
            currentSessionId.Value = ssid;
            return ssid;
        }

        /// <summary>
        /// Makes <paramref name="user"/> the user of the current flow (background work without a request);
        /// a non-blank <paramref name="ssid"/> also becomes the current session id and stores the user in it.
        /// </summary>
        public static void SetLogicalLoginUser(DTO_LOGIN_USER_INFO user, string ssid = "")
        {
            logicalUser.Value = user;
            if (!string.IsNullOrWhiteSpace(ssid))
            {
                currentSessionId.Value = ssid;
                if (user != null)
                    GetSession(ssid)[UserKey] = user;
            }
        }

        public static bool IsLogin()
        {
            return GetLoginUser() != null;
        }

        /// <summary>The session id of the current flow.</summary>
        public static string GetUserSessionID()
        {
            return currentSessionId.Value;
        }

        public static void SetUserSessionID(string ssid)
        {
            currentSessionId.Value = ssid;
        }

        /// <summary>Makes <paramref name="ssid"/> the session of the current flow.</summary>
        public static void SetUserSession(string ssid)
        {
            SetUserSessionID(ssid);
        }

        /// <summary>Makes <paramref name="ssid"/> the session of the current flow (used at the start of background work).</summary>
        public static void SetContext(string ssid)
        {
            SetUserSessionID(ssid);
        }

        /// <summary>The session id sent by the client; in this host the session id of the flow.</summary>
        public static string GetUserCookieSsid()
        {
            return GetUserSessionID();
        }

        /// <summary>The token that outgoing calls carry: the session id of the flow.</summary>
        public static string GetToken()
        {
            return GetUserSessionID();
        }

        public static void SetToken(string token)
        {
            SetUserSessionID(token);
        }

        /// <summary>The language of the session, else of the user; null when neither is known.</summary>
        public static string GetUserLanguages()
        {
            var session = GetSession(currentSessionId.Value);
            if (session != null && session.TryGetValue(LanguageKey, out var lang) && lang is string s && s.Length > 0)
                return s;
            return GetLoginUser()?.LANG;
        }

        public static void SetUserLanguages(string lang)
        {
            var session = GetSession(currentSessionId.Value);
            if (session != null)
                session[LanguageKey] = lang;
            var user = GetLoginUser();
            if (user != null)
                user.LANG = lang;
        }

        public static string GetFileDownloadUrl()
        {
            return FileDownloadUrl;
        }
    }
}
