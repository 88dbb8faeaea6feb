/*
 * Per-player lobby record sent over Netcode: each peer serializes the four fields in the same
 * fixed order, and two records count as equal when their SteamIds match, whatever their team.
 */
using System;
using Unity.Collections;
using Unity.Netcode;

public struct LobbyPlayerData : INetworkSerializable, IEquatable<LobbyPlayerData>
{
    public ulong SteamId;
    public ulong ClientId;
    public FixedString64Bytes SteamName;
    public Team Team;
    
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SteamId);
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref Team);
    }

    public bool Equals(LobbyPlayerData other) { return SteamId == other.SteamId; }
}
