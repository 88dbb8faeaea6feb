// Stand-in for Facepunch.Steamworks: an in-memory Steam of users, friends and lobbies. Callbacks wait for RunCallbacks,
// as with SteamClient.Init(appId, false). Members marked "stand-in only" let the player act as other Steam users.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { OK }
    public enum RoomEnter { Success, DoesntExist, NotAllowed }

    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) { return new SteamId { Value = value }; }
        public static implicit operator ulong(SteamId steamId) { return steamId.Value; }
        public override string ToString() { return Value.ToString(); }
    }

    public static class SteamClient
    {
        internal static readonly Queue<Action> Callbacks = new();
        private static readonly Dictionary<ulong, string> names = new();
        private static ulong nextId = 76561197960265729;

        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }

        /// <summary>
        /// Both arguments are ignored: callbacks always wait for RunCallbacks, whereas Facepunch
        /// runs them by itself when asyncCallbacks is true.
        /// </summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            SteamId = User(Environment.UserName);
            IsValid = true;
        }

        public static void RunCallbacks() { while (Callbacks.Count > 0) { Callbacks.Dequeue()(); } }
        public static void Shutdown() { IsValid = false; }

        // Stand-in only: the Steam user of that name, made on first use.
        public static SteamId User(string name)
        {
            ulong found = names.FirstOrDefault(user => user.Value == name).Key;
            if (found == 0) { names[found = NewId()] = name; }
            return found;
        }

        internal static SteamId NewId() { return nextId++; }
        internal static string NameOf(SteamId steamId) { return names.GetValueOrDefault(steamId.Value); }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
        public string Name => SteamClient.NameOf(Id);
        /// <summary>
        /// True here for a user in any lobby; Facepunch instead compares the game the friend is
        /// playing with this app.
        /// </summary>
        public bool IsPlayingThisGame => GameInfo.HasValue;
        public bool IsFriend => SteamFriends.Friends.Contains(Id);

        // A user plays this game while in one of its lobbies.
        public FriendGameInfo? GameInfo
        {
            get
            {
                SteamId steamId = Id;
                ulong lobbyId = SteamMatchmaking.Lobbies.FirstOrDefault(l => l.Value.Members.Contains(steamId)).Key;
                return lobbyId == 0 ? null : new FriendGameInfo { Lobby = new Lobby { Id = lobbyId } };
            }
        }

        public struct FriendGameInfo { public Lobby? Lobby; }
    }

    public static class SteamFriends
    {
        internal static readonly List<SteamId> Friends = new();
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        public static IEnumerable<Friend> GetFriends() { return Friends.Select(id => new Friend(id)); }

        /// <summary>
        /// Any known user gets the same blank 184 by 184 image and an unknown one gets null; Steam
        /// returns the user's real avatar.
        /// </summary>
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId)
        {
            Image? blank = new Image { Width = 184, Height = 184, Data = new byte[184 * 184 * 4] };
            return Task.FromResult(SteamClient.NameOf(steamId) == null ? null : blank);
        }

        // Stand-in only.
        public static void AddFriend(SteamId steamId) { Friends.Add(steamId); }

        // Stand-in only: "Join Game" on that friend in the Steam overlay.
        public static void JoinGame(Friend friend)
        {
            if (friend.GameInfo?.Lobby is Lobby lobby) { SteamClient.Callbacks.Enqueue(() => OnGameLobbyJoinRequested?.Invoke(lobby, friend.Id)); }
        }
    }

    public static class SteamMatchmaking
    {
        internal class Room
        {
            public readonly Dictionary<string, string> Data = new();
            public readonly List<SteamId> Members = new();
            public bool Public, Joinable;
        }

        internal static readonly Dictionary<ulong, Room> Lobbies = new();
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static LobbyQuery LobbyList => new();

        /// <summary>
        /// maxMembers is ignored and Join never checks a member limit, while Steam refuses entry to
        /// a full lobby.
        /// </summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 2)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Lobby?>(null);
            Lobby lobby = CreateLobby(SteamClient.SteamId);
            SteamClient.Callbacks.Enqueue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            Entered(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        // Stand-in only: a lobby made by that user, its first member.
        public static Lobby CreateLobby(SteamId owner)
        {
            Lobby lobby = new Lobby { Id = SteamClient.NewId() };
            Lobbies[lobby.Id] = new Room { Members = { owner } };
            return lobby;
        }

        internal static void Entered(Lobby lobby) { SteamClient.Callbacks.Enqueue(() => OnLobbyEntered?.Invoke(lobby)); }
    }
}

namespace Steamworks.Data
{
    public struct Image { public uint Width, Height; public byte[] Data; }

    public struct Lobby
    {
        public SteamId Id;
        private SteamMatchmaking.Room Room => SteamMatchmaking.Lobbies.GetValueOrDefault(Id.Value);

        public string GetData(string key) { return Room?.Data.GetValueOrDefault(key) ?? ""; }
        public void SetData(string key, string value) { Room.Data[key] = value; }
        public void SetPublic() { Room.Public = true; }
        public void SetJoinable(bool joinable) { Room.Joinable = joinable; }

        public Task<RoomEnter> Join()
        {
            SteamMatchmaking.Room room = Room;
            RoomEnter result = room == null ? RoomEnter.DoesntExist : room.Joinable ? RoomEnter.Success : RoomEnter.NotAllowed;
            if (result == RoomEnter.Success) { room.Members.Add(SteamClient.SteamId); SteamMatchmaking.Entered(this); }
            return Task.FromResult(result);
        }

        // A lobby left empty goes away.
        public void Leave()
        {
            Room?.Members.Remove(SteamClient.SteamId);
            if (Room?.Members.Count == 0) SteamMatchmaking.Lobbies.Remove(Id.Value);
        }
    }

    public struct LobbyQuery
    {
        private string key, value;

        public LobbyQuery WithKeyValue(string key, string value) { return new LobbyQuery { key = key, value = value }; }

        // Null when no public lobby matches.
        public Task<Lobby[]> RequestAsync()
        {
            var (key, value) = (this.key, this.value);
            Lobby[] found = SteamMatchmaking.Lobbies.Where(l => l.Value.Public && l.Value.Data.GetValueOrDefault(key) == value)
                .Select(l => new Lobby { Id = l.Key }).ToArray();
            return Task.FromResult(found.Length > 0 ? found : null);
        }
    }
}
