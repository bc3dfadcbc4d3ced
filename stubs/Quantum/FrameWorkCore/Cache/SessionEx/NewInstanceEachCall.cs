// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache.SessionEx), which can't be had: typed
// reads and writes of the current user session's values (see UserContext); a request without a session
// keeps them for the request (PerRequestData).
namespace Quantum.FrameWorkCore.Cache.SessionEx
{
    using global::Quantum.FrameWorkCore.UserSession;

    public static class NewInstanceEachCall
    {
        /// <summary>The session id of the running flow.</summary>
        public static string SessionID => UserContext.GetUserSessionID();

        /// <summary>The session value under the key, when it is a T; default(T) otherwise.</summary>
        public static T GetSession<T>(string key)
        {
            return GetSession<T>(UserContext.GetUserSessionID(), key);
        }

        /// <summary>The value under the key in the given session, when it is a T; default(T) otherwise.</summary>
        public static T GetSession<T>(string sessionId, string key)
        {
            if (key == null)
                return default(T);
            var session = UserContext.GetSession(sessionId);
            object v = null;
            if (session == null || !session.TryGetValue(key, out v))
                v = sessionId == UserContext.GetUserSessionID() ? PerRequestData.GetCallContextValue(RequestPrefix + key) : null;
            return v is T t ? t : default(T);
        }

        /// <summary>Stores the value under the key in the current session; with no session, for the rest of the request.</summary>
        public static void SetSession<T>(string key, T value)
        {
            if (key == null)
                return;
            var session = UserContext.GetSession(UserContext.GetUserSessionID());
            if (session != null)
                session[key] = value;
            else
                PerRequestData.SetCallContextValue(RequestPrefix + key, value);
        }

        private const string RequestPrefix = "SessionEx:";
    }
}
