/*
 * Describes a connected player: its UUID, sending to the client and the game server, its bound
 * ZoneNodePlayer, and string-keyed attributes. It can be disposed.
 */
using System;
using static XmdsServerNode.Node.ServerZoneNode;

namespace XmdsServerNode.Node.Interface
{
    public interface IPlayer : IDisposable
    {
        string PlayerUUID { get; }

        void SendToClient(ArraySegment<byte> msg);

        void SendToGameServer(object msg);

        ZoneNodePlayer BindingObject { get; set; }

        bool IsAttribute(string key);
        void SetAttribute(string key, object value);
        object GetAttribute(string key);
    }
}
