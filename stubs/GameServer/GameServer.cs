// Stand-in for the game server (a host program, not rebuilt). It implements the node's zone callback,
// keeping and printing each eventNotify, and owns the fast session that keeps the bytes sent to each
// player's client. It is built into the tests and the example, since the callback type is the node's own.
using System;
using System.Collections.Generic;
using Pomelo;
using XmdsServerNode.Node;

namespace GameServerStandIn
{
    public class GameServer : ZoneCallbackPrx
    {
        public readonly string Id;
        public readonly FastSession FastSession;
        private readonly List<KeyValuePair<string, string>> mEvents = new List<KeyValuePair<string, string>>();

        public GameServer(string id)
        {
            Id = id;
            FastSession = new FastSession("game server " + id);
        }

        public void eventNotify(string eventType, string msg)
        {
            lock (mEvents)
            {
                mEvents.Add(new KeyValuePair<string, string>(eventType, msg));
            }
            Console.WriteLine("[game server {0}] eventNotify {1} {2}", Id, eventType, msg);
        }

        public Ice.Connection ice_getCachedConnection()
        {
            return new Ice.Connection();
        }

        /// <summary>Each eventNotify got so far as (name, json), oldest first.</summary>
        public List<KeyValuePair<string, string>> Got()
        {
            lock (mEvents)
            {
                return new List<KeyValuePair<string, string>>(mEvents);
            }
        }
    }
}
