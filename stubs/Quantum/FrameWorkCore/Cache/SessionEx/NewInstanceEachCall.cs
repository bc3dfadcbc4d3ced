// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache.SessionEx), which can't be had: typed
// reads and writes of the current user session's values (see UserContext).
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
            var session = UserContext.GetSession(sessionId);
            if (session != null && key != null && session.TryGetValue(key, out var v) && v is T t)
                return t;
            return default(T);
        }

        /// <summary>Stores the value under the key in the current session (no session: nothing is kept).</summary>
        public static void SetSession<T>(string key, T value)
        {
            var session = UserContext.GetSession(UserContext.GetUserSessionID());
            if (session != null && key != null)
                session[key] = value;
        }
    }
}
