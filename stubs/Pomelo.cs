// Stand-in for Pomelo, the link to the game server's connector (not served here): a fast session that keeps
// the bytes sent to each player's client instead of putting them on the wire.
using System;
using System.Collections.Generic;

namespace Pomelo
{
    public class FastSession
    {
        private readonly string mDescribe;
        private readonly Dictionary<string, List<byte[]>> mSent = new Dictionary<string, List<byte[]>>();

        public FastSession(string describe)
        {
            mDescribe = describe;
        }

        public bool IsClosed { get; private set; }

        public void doSend(string playerUUID, ArraySegment<byte> data)
        {
            lock (mSent)
            {
                List<byte[]> list;
                if (!mSent.TryGetValue(playerUUID, out list))
                {
                    mSent[playerUUID] = list = new List<byte[]>();
                }
                list.Add(data.ToArray());
            }
        }

        /// <summary>What has been sent to the player's client, oldest first.</summary>
        public List<byte[]> SentTo(string playerUUID)
        {
            lock (mSent)
            {
                List<byte[]> list;
                return mSent.TryGetValue(playerUUID, out list) ? new List<byte[]>(list) : new List<byte[]>();
            }
        }

        public void doClose() { IsClosed = true; }

        public string GetDescribe() { return mDescribe; }
    }
}
