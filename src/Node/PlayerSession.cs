/*
 * Keeps one session per player. Constructing a session registers it by UUID in a process-wide map,
 * and Dispose removes it only while it is still the registered entry. Client bytes go through the
 * fast session that IceManager holds for this session's game server id; game-server messages go
 * out as "playerEvent" through the bound node. Either kind is dropped when its route is missing.
 */
using System;
using CommonLang;
using XmdsServerNode.Node.Interface;

namespace XmdsServerNode.Node
{
    /// <summary>
    /// The node's session for one player, whose client is reached through its game server's fast
    /// session. Open sessions can be found by player UUID until disposed.
    /// </summary>
    public class PlayerSession : IPlayer
    {
        private static readonly HashMap<string, PlayerSession> s_sessions = new HashMap<string, PlayerSession>();
        private readonly HashMap<string, object> mAttributes = new HashMap<string, object>();
        private readonly string mGameServerId;

        public PlayerSession(string playerUUID, string gameServerId)
        {
            PlayerUUID = playerUUID;
            mGameServerId = gameServerId;
            lock (s_sessions)
            {
                // A second session with the same UUID overwrites the first here, so Find returns
                // the newer one.
                s_sessions[playerUUID] = this;
            }
        }

        public static PlayerSession Find(string playerUUID)
        {
            lock (s_sessions)
            {
                PlayerSession session;
                s_sessions.TryGetValue(playerUUID, out session);
                return session;
            }
        }

        public string PlayerUUID { get; private set; }

        public ServerZoneNode.ZoneNodePlayer BindingObject { get; set; }

        public void SendToClient(ArraySegment<byte> msg)
        {
            // The link is looked up on each send, so after setCallback is called again the
            // replacement is used from then on.
            var link = IceManager.instance().getCallback(mGameServerId);
            if (link != null && link.fastSession != null)
            {
                link.fastSession.doSend(PlayerUUID, msg);
            }
        }

        /// <summary>
        /// Goes out as a player event through the node the player is in.
        /// </summary>
        public void SendToGameServer(object msg)
        {
            // A local copy makes the null check and the use see the same binding.
            var z = BindingObject;
            if (z != null)
            {
                (z.node as ServerZoneNode).SendToGameServer("playerEvent", msg);
            }
        }

        public bool IsAttribute(string key)
        {
            return mAttributes.ContainsKey(key);
        }

        public void SetAttribute(string key, object value)
        {
            mAttributes[key] = value;
        }

        public object GetAttribute(string key)
        {
            // A missing key yields null; IsAttribute is how a caller tells a missing key from a
            // stored null.
            object value;
            mAttributes.TryGetValue(key, out value);
            return value;
        }

        public void Dispose()
        {
            lock (s_sessions)
            {
                // Example: session A, then session B, are created for one UUID; disposing A leaves
                // B registered. Find takes the same lock again, which is allowed on the same
                // thread.
                if (Find(PlayerUUID) == this)
                {
                    s_sessions.Remove(PlayerUUID);
                }
            }
        }
    }
}
