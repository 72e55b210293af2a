using CommonLang;
using Pomelo;

namespace XmdsServerNode.Node
{
    /// <summary>
    /// A game server's callback for zone events, as its Slice interface gives it.
    /// </summary>
    public interface ZoneCallbackPrx : Ice.ObjectPrx
    {
        void eventNotify(string eventType, string msg);
    }

    /// <summary>
    /// One game server's link: its callback, the failed notifies counted, and its fast session.
    /// </summary>
    public class ICEZoneSession
    {
        public ZoneCallbackPrx callback;
        public int failTimes;
        public FastSession fastSession;
    }

    /// <summary>
    /// Keeps each game server's link by the game server's id.
    /// </summary>
    public class IceManager
    {
        private static readonly IceManager s_instance = new IceManager();
        private readonly HashMap<string, ICEZoneSession> mSessions = new HashMap<string, ICEZoneSession>();

        public static IceManager instance()
        {
            return s_instance;
        }

        /// <summary>
        /// A game server hands in its callback and fast session; a new one replaces the old.
        /// </summary>
        public void setCallback(string gameServerId, ZoneCallbackPrx callback, FastSession fastSession)
        {
            lock (mSessions)
            {
                mSessions[gameServerId] = new ICEZoneSession { callback = callback, fastSession = fastSession };
            }
        }

        /// <summary>
        /// Null when that game server has handed in nothing.
        /// </summary>
        public ICEZoneSession getCallback(string gameServerId)
        {
            lock (mSessions)
            {
                ICEZoneSession session;
                mSessions.TryGetValue(gameServerId, out session);
                return session;
            }
        }
    }
}
