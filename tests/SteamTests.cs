/*
 * Checks the Steam layer inside SteamGameRun, with SteamHost playing every other user and lobby.
 * The tests cover lobby creation, listing and joining; lobby and player data; P2P traffic;
 * invites; the overlay; controller loss; sign-in; persona name; and achievements from loaded
 * stats. Further tests check number formats across cultures, timeouts when Steam stops answering,
 * refused joins, friends-only listing, owner hand-over and which P2P senders are heard. Most Steam
 * results arrive as callbacks, so each step advances frames before its events and states are
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Porting;
using Rewired;
using Shared;
using Shared.Inputs;
using Shared.Networking;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SteamTests
{
    [Fact]
    public void LobbyCreatedListedJoinedAndMessagesDelivered()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            // Assert.IsType both checks and casts, so the rest of the test uses the Steam
            // manager's own members.
            SteamNetworkManager network = Assert.IsType<SteamNetworkManager>(NetworkManager.Instance);
            Assert.True(network.Initialized);
            Lobby lobby = network.CreateLobby(Lobby.LobbyType.Public, 4);
            bool? created = null;
            lobby.LobbyCreationFinished += ok => created = ok;
            // Creation stays pending until callbacks are processed, and the two frames below bring
            // the lobby to Active.
            Assert.Equal(Lobby.State.PendingCreation, lobby.LobbyState);
            SteamGameRun.Frames(2);
            Assert.True(created);
            Assert.Equal(Lobby.State.Active, lobby.LobbyState);

            int listed = 0;
            network.AvailableLobbyListUpdated += () => listed++;
            // The call returns true as soon as the request is made. The list and its event arrive
            // only after frames.
            Assert.True(network.RefreshAvailableLobbies(Lobby.LobbyType.Public));
            SteamGameRun.Frames(2);
            Assert.Equal(1, listed);
            // The lobby this test created is the only public lobby listed.
            Assert.Equal("Player's RacingGame Lobby", Assert.Single(network.AvailableLobbies).Name);

            CSteamID lobbyId = ((SteamLobby)lobby).SteamLobbyId;
            // CreateUser adds another Steam user that the host controls, so the lobby can gain a
            // real remote member.
            CSteamID rival = SteamHost.CreateUser("Rival");
            int changes = 0;
            lobby.LobbyMembersChanged += l => changes++;
            Assert.True(SteamHost.JoinLobby(lobbyId, rival));
            SteamGameRun.Frames(2);
            Assert.Equal(1, changes);
            // The rival's join raises LobbyMembersChanged once and adds one remote player next to
            // the local one.
            Assert.Equal(2, lobby.Players.Count);
            NetworkPlayer remote = lobby.Players.Find(p => p.Type == NetworkPlayerType.Remote);
            Assert.Equal("Rival", remote.Name);

            Assert.True(lobby.SetLobbyData("track", 3));
            int track = 0;
            Assert.True(lobby.GetLobbyData("track", ref track));
            Assert.Equal(3, track);
            Assert.True(lobby.GetLocalPlayer().SetPlayerData("car", "red"));
            string car = "";
            Assert.True(network.GetLocalPlayer(lobby).GetPlayerData("car", ref car));
            Assert.Equal("red", car);
            // The value the host sets for the rival can be read through the remote player without
            // any frame in between.
            SteamHost.SetLobbyMemberData(lobbyId, rival, "car", "blue");
            Assert.True(remote.GetPlayerData("car", ref car));
            Assert.Equal("blue", car);

            var received = new List<string>();
            network.P2PMessageReceived += (from, msg, size) => received.Add(from.Name + ":" + Encoding.UTF8.GetString(msg, 0, (int)size));
            // Requesting a connection sends the rival the one-byte request packet.
            Assert.True(network.RequestP2PConnection(remote));
            Assert.Equal(new byte[] { 42 }, SteamHost.ReceiveP2PPacket(rival));
            // The length is passed separately, and here it covers the whole two-byte buffer.
            Assert.True(network.SendP2PMessage(remote, Encoding.UTF8.GetBytes("go"), 2));
            Assert.Equal("go", Encoding.UTF8.GetString(SteamHost.ReceiveP2PPacket(rival)));
            SteamHost.SendP2PPacket(rival, Encoding.UTF8.GetBytes("ready"));
            SteamGameRun.Frames(1);
            // One frame delivers the rival's packet, named by its sender's player name.
            Assert.Equal(new[] { "Rival:ready" }, received);

            CSteamID friend = SteamHost.CreateUser("Friend");
            // A private lobby owned by another user is the invite's target, and its "name" data
            // becomes the invite's lobby name.
            CSteamID other = SteamHost.CreateLobby(friend, ELobbyType.k_ELobbyTypePrivate, 4);
            SteamHost.SetLobbyData(other, "name", "Friend's lobby");
            int invites = 0;
            network.GameInviteReceived += () => invites++;
            SteamHost.InviteToLobby(friend, other);
            SteamGameRun.Frames(1);
            Assert.Equal(1, invites);
            Assert.Equal("Friend's lobby", network.LastInvite.Lobby.Name);
            Assert.True(network.AcceptLastInvite());
            // Accepting joins that lobby, which becomes network.Lobby and is Active after two
            // frames, with the friend as its remote member.
            SteamGameRun.Frames(2);
            Assert.Equal(Lobby.State.Active, network.Lobby.LobbyState);
            Assert.Equal("Friend", network.Lobby.Players.Find(p => p.Type == NetworkPlayerType.Remote).Name);

            network.LeaveCurrentLobby();
            // Leaving clears network.Lobby at once, with no frames.
            Assert.Null(network.Lobby);
        }
    }

    [Fact]
    public void SteamStartsWithTheGameAndFollowsOverlayControllersAndUser()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            SteamAppManager app = SteamAppManager.Instance;
            Assert.True(app.SteamInitialized);

            int overlayEvents = 0;
            app.SteamOverlayActivatedEvent += a => overlayEvents++;
            // The overlay is opened through SteamFriends and closed by the host. Each change
            // raises the event, giving two events.
            SteamFriends.ActivateGameOverlayInviteDialog(CSteamID.Nil);
            SteamGameRun.Frames(1);
            Assert.True(app.OverlayActive);
            SteamHost.CloseOverlay();
            SteamGameRun.Frames(1);
            Assert.False(app.OverlayActive);
            Assert.Equal(2, overlayEvents);

            Player player = new Player();
            Joystick pad = new Joystick(0);
            player.controllers.AddJoystick(pad);
            // The user's Rewired player now owns joystick 0, so only that pad counts as the user's
            // controller.
            BaseGameSetupInfo.BaseInst.userInfo.RewiredPlayer = player;
            var disconnected = new List<string>();
            app.UserControllerDisconnectedEvent += a => disconnected.Add("user");
            app.ControllerDisconnectedEvent += (a, id) => disconnected.Add("pad " + id);
            ReInput.DisconnectJoystick(new Joystick(3));
            ReInput.DisconnectJoystick(pad);
            // Joystick 3 belongs to no user and raises only the general event. Losing the user's
            // pad raises the user event before the general one.
            Assert.Equal(new[] { "pad 3", "user", "pad 0" }, disconnected);

            bool? signedIn = null;
            Assert.True(GenericUserManager.Instance.UserSignIn(InputType.Keyboard, (ok, sender) => signedIn = ok && sender == GenericUserManager.Instance));
            // signedIn is checked with no frame in between, so the callback has already run when
            // UserSignIn returns. It also receives the manager itself as sender.
            Assert.True(signedIn);
            Assert.Equal(InputType.Keyboard, GenericUserManager.Instance.DefaultInputType);

            string oldName = Environment.GetEnvironmentVariable("STEAM_PERSONA_NAME");
            // AcquireUserName takes the persona name from this variable, which is restored in
            // finally so later tests see the old value.
            Environment.SetEnvironmentVariable("STEAM_PERSONA_NAME", "Racer X");
            try
            {
                BaseGameSetupInfo.BaseInst.userInfo.AcquireUserName();
                Assert.Equal("Racer X", BaseGameSetupInfo.BaseInst.userInfo.PlayerName);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STEAM_PERSONA_NAME", oldName);
            }
        }
    }

    /// <summary>
    /// The game's stats are a single wins counter, written and read under "wins".
    /// </summary>
    private sealed class RaceStats : BaseUserStats
    {
        public int wins;
        public override void Serialize(Shared.Serialization.IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            serializer.Serialize("wins", wins);
            serializer.EndObject(attribName);
        }
        public override bool Deserialize(Shared.Serialization.IBasicDeserializer deserializer)
        {
            return deserializer.Deserialize("wins", ref wins);
        }
    }

    private sealed class WinsAchievement : BaseAchievement
    {
        private readonly string steamName;
        private readonly int wins;
        public WinsAchievement(BaseAchievementsManager manager, string steamName, int wins) : base(manager) { this.steamName = steamName; this.wins = wins; }
        public override int AchievementType { get { return wins; } }
        public override string AchievementName { get { return steamName; } }
        public override string AchievementDesc { get { return ""; } }
        public override int PSNAchievementId { get { return 0; } }
        public override string SteamAchievementName { get { return steamName; } }
        /// <summary>
        /// The stats are cast to RaceStats, so this achievement only works with RaceUserInfo's
        /// stats. It unlocks once wins reach its threshold, for example 5 &gt;= 3.
        /// </summary>
        public override bool MustUnlock(BaseUserStats stats) { return ((RaceStats)stats).wins >= wins; }
    }

    private sealed class RaceAchievements : BaseAchievementsManager
    {
        public override void CreateAchievements()
        {
            // The order fixes the indexer below: 0 is WIN_100, 1 is WIN_3 and 2 is WIN_10.
            achievements = new BaseAchievement[] { new WinsAchievement(this, "WIN_100", 100), new WinsAchievement(this, "WIN_3", 3), new WinsAchievement(this, "WIN_10", 10) };
        }
        public BaseAchievement this[int i] { get { return achievements[i]; } }
    }

    /// <summary>The game's own user info: its stats and its achievements.</summary>
    private sealed class RaceUserInfo : BaseUserInfo
    {
        /// <summary>
        /// The constructor replaces the base stats and achievements with the game's own, which the
        /// typed properties cast back.
        /// </summary>
        public RaceUserInfo() { userStats = new RaceStats(); achievementsManager = new RaceAchievements(); }
        public RaceStats Stats { get { return (RaceStats)userStats; } }
        public RaceAchievements Achievements { get { return (RaceAchievements)achievementsManager; } }
    }

    [Fact]
    public void AchievementsFollowSteamAndLoadedStatsAfterProfileLoad()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            // The profile with 5 wins is saved during the first run, so the run started below
            // loads it.
            RaceUserInfo saved = new RaceUserInfo();
            saved.Stats.wins = 5;
            bool written = false;
            BaseUserInfo.Save(saved, (u, r) => written = true);
            SteamGameRun.Until(() => written);

            game.Start();
            // A previous session unlocked WIN_100 in Steam.
            SteamUserStats.RequestCurrentStats();
            SteamGameRun.Frames(1);
            Assert.True(SteamUserStats.SetAchievement("WIN_100"));

            RaceUserInfo user = new RaceUserInfo();
            // A fresh RaceUserInfo is installed as the setup's user and then loaded. The one extra
            // frame after the callback comes before the achievements are checked.
            BaseGameSetupInfo.BaseInst.userInfo = user;
            Shared.IO.SaveResult? loaded = null;
            BaseUserInfo.Load(user, (u, r) => loaded = r);
            SteamGameRun.Until(() => loaded != null);
            SteamGameRun.Frames(1);
            Assert.Equal(Shared.IO.SaveResult.Ok, loaded);
            Assert.Equal(5, user.Stats.wins);

            bool inSteam;
            // WIN_100 is unlocked from Steam even with only 5 wins. WIN_3 unlocks from the loaded
            // stats (5 >= 3) and is set in Steam too. WIN_10 stays locked in both places.
            Assert.True(user.Achievements[0].Unlocked);
            Assert.True(user.Achievements[1].Unlocked);
            Assert.True(SteamUserStats.GetAchievement("WIN_3", out inSteam) && inSteam);
            Assert.False(user.Achievements[2].Unlocked);
            Assert.True(SteamUserStats.GetAchievement("WIN_10", out inSteam) && !inSteam);
        }
    }

    /// <summary>
    /// Creates a public lobby with 4 slots, runs the two frames creation needs, asserts it is
    /// Active and returns it as a SteamLobby.
    /// </summary>
    private static SteamLobby CreateLobby(NetworkManager network)
    {
        Lobby lobby = network.CreateLobby(Lobby.LobbyType.Public, 4);
        SteamGameRun.Frames(2);
        Assert.Equal(Lobby.State.Active, lobby.LobbyState);
        return (SteamLobby)lobby;
    }

    [Fact]
    public void FriendsOnlyLobbyStaysOutOfThePublicList()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            NetworkManager network = NetworkManager.Instance;
            Lobby lobby = network.CreateLobby(Lobby.LobbyType.FriendsOnly, 4);
            SteamGameRun.Frames(2);
            Assert.Equal(Lobby.State.Active, lobby.LobbyState);
            Assert.True(network.RefreshAvailableLobbies(Lobby.LobbyType.Public));
            SteamGameRun.Frames(2);
            // A friends-only lobby is left out of a public refresh, so the list comes back empty.
            Assert.Empty(network.AvailableLobbies);
        }
    }

    [Fact]
    public void NumbersInLobbyAndPlayerDataReadTheSameInAnotherCulture()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            SteamLobby lobby = CreateLobby(NetworkManager.Instance);
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE");   // the writer's decimal separator is ',', its minus sign U+2212
                Assert.True(lobby.SetLobbyData("speed", 1.5f));
                Assert.True(lobby.SetLobbyData("grid", -1));
                Assert.True(lobby.GetLocalPlayer().SetPlayerData("lap", 61.25f));
                Assert.True(lobby.GetLocalPlayer().SetPlayerData("team", -2));
                CultureInfo.CurrentCulture = new CultureInfo("en-US");   // the reader's are '.' and '-'
                float speed = 0f, lap = 0f;
                int grid = 0, team = 0;
                Assert.True(lobby.GetLobbyData("speed", ref speed));
                Assert.True(lobby.GetLobbyData("grid", ref grid));
                Assert.True(lobby.GetLocalPlayer().GetPlayerData("lap", ref lap));
                Assert.True(lobby.GetLocalPlayer().GetPlayerData("team", ref team));
                // The check passes only if the text stored under one culture parses back to the
                // same numbers under the other.
                Assert.Equal(new object[] { 1.5f, -1, 61.25f, -2 }, new object[] { speed, grid, lap, team });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }

    [Fact]
    public void PendingLobbyTimesOutWhenSteamDoesNotAnswer()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            NetworkManager network = NetworkManager.Instance;
            CSteamID owner = SteamHost.CreateUser("Owner");
            // The other lobby is created before Steam stops answering, so it exists as a join
            // target.
            CSteamID other = SteamHost.CreateLobby(owner, ELobbyType.k_ELobbyTypePublic, 4);
            SteamManager.Instance.enabled = false;   // Steam stops answering

            var results = new List<string>();
            Lobby creating = network.CreateLobby(Lobby.LobbyType.Public, 4);
            creating.LobbyCreationFinished += ok => results.Add("created " + ok);
            // 29 seconds of frames at 60 per second is not yet enough, but 31 seconds is. The
            // creation then fails with a timeout error, and the lobby is no longer valid.
            SteamGameRun.Frames(60 * 29);
            Assert.Equal(Lobby.State.PendingCreation, creating.LobbyState);
            SteamGameRun.Frames(60 * 2);
            Assert.Equal(new[] { "created False" }, results);
            Assert.False(creating.IsValid);
            Assert.StartsWith("Error creating lobby: timeout", network.LastError);

            Lobby joining = network.JoinLobby(new SteamLobbyInfo("", other));
            joining.EnterLobbyEvent += ok => results.Add("entered " + ok);
            Assert.Equal(Lobby.State.PendingJoining, joining.LobbyState);
            // A pending join to the other lobby fails the same way after 31 seconds, ending
            // Invalid with EnterLobbyEvent(false).
            SteamGameRun.Frames(60 * 31);
            Assert.Equal(new[] { "created False", "entered False" }, results);
            Assert.Equal(Lobby.State.Invalid, joining.LobbyState);
        }
    }

    [Fact]
    public void JoinRefusedOrLeftLobbyIsInvalid()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            NetworkManager network = NetworkManager.Instance;
            CSteamID owner = SteamHost.CreateUser("Owner");
            CSteamID closed = SteamHost.CreateLobby(owner, ELobbyType.k_ELobbyTypePrivate, 4);
            bool? entered = null;
            Lobby refused = network.JoinLobby(new SteamLobbyInfo("", closed));
            refused.EnterLobbyEvent += ok => entered = ok;
            SteamGameRun.Frames(2);
            // Joining another user's private lobby is refused: EnterLobbyEvent reports false, the
            // lobby ends Invalid, and the error names NotAllowed.
            Assert.False(entered);
            Assert.Equal(Lobby.State.Invalid, refused.LobbyState);
            Assert.Contains("NotAllowed", network.LastError);

            SteamLobby lobby = CreateLobby(network);
            CSteamID lobbyId = lobby.SteamLobbyId;
            // The owner joins the test's own lobby before the local player leaves, so the leave
            // happens with another member present.
            SteamHost.JoinLobby(lobbyId, owner);
            SteamGameRun.Frames(1);
            network.LeaveCurrentLobby();
            Assert.Null(network.Lobby);
            Assert.Equal(Lobby.State.Invalid, lobby.LobbyState);
            // After leaving, the lobby object is Invalid and its player list is empty.
            Assert.Empty(lobby.Players);
            Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(lobbyId));   // left in Steam too
        }
    }

    [Fact]
    public void FriendsLobbyListedJoinedAndLeaverDropped()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            NetworkManager network = NetworkManager.Instance;
            CSteamID friend = SteamHost.CreateUser("Friend"), stranger = SteamHost.CreateUser("Stranger");
            SteamHost.AddFriend(friend);
            CSteamID friendsLobby = SteamHost.CreateLobby(friend, ELobbyType.k_ELobbyTypeFriendsOnly, 4);
            SteamHost.SetLobbyData(friendsLobby, "name", "Friend's lobby");
            // The stranger's public lobby is created too, but a FriendsOnly refresh lists only the
            // friend's lobby.
            SteamHost.CreateLobby(stranger, ELobbyType.k_ELobbyTypePublic, 4);

            Assert.True(network.RefreshAvailableLobbies(Lobby.LobbyType.FriendsOnly));
            // A FriendsOnly refresh is already complete when the call returns, with no frames
            // needed before the list is read.
            Assert.False(network.IsWaitingForListOfLobbies);
            LobbyInfo listed = Assert.Single(network.AvailableLobbies);
            Assert.Equal("Friend's lobby", listed.Name);

            Lobby lobby = network.JoinLobby(listed);
            SteamGameRun.Frames(2);
            Assert.Equal(Lobby.State.Active, lobby.LobbyState);
            Assert.Equal(2, lobby.Players.Count);
            // The joiner is not the owner while the friend who created the lobby is in it.
            Assert.False(lobby.GetLocalPlayer().IsLobbyOwner);
            int changes = 0;
            lobby.LobbyMembersChanged += l => changes++;
            SteamHost.LeaveLobby(friendsLobby, friend);
            SteamGameRun.Frames(1);
            Assert.Equal(1, changes);
            Assert.Equal(lobby.GetLocalPlayer(), Assert.Single(lobby.Players));
            // When the owner leaves, the single remaining local player becomes the lobby owner.
            Assert.True(lobby.GetLocalPlayer().IsLobbyOwner);
        }
    }

    [Fact]
    public void P2PRequestsHeardFromLobbyMembersOnly()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            NetworkManager network = NetworkManager.Instance;
            SteamLobby lobby = CreateLobby(network);
            CSteamID member = SteamHost.CreateUser("Member");
            CSteamID stranger = SteamHost.CreateUser("Stranger");
            SteamHost.JoinLobby(lobby.SteamLobbyId, member);
            SteamGameRun.Frames(1);

            var events = new List<string>();
            network.P2PConnectionRequest += p => events.Add("request " + p.Name);
            network.P2PMessageReceived += (from, msg, size) => events.Add("message " + from.Name + " " + size);
            // A stranger outside the lobby is ignored completely: neither a request nor a message
            // is raised for it.
            SteamHost.SendP2PPacket(stranger, new byte[] { 1, 2 });
            SteamHost.SendP2PPacket(member, new byte[] { 42 });   // the connection request packet
            SteamHost.SendP2PPacket(member, new byte[] { 1, 2, 3 });
            SteamGameRun.Frames(2);
            // Before acceptance, the member's data packet raises no message event. Only its
            // request is reported.
            Assert.Equal(new[] { "request Member" }, events);

            Assert.True(network.AcceptP2PConnection(lobby.FindPlayerById(member)));
            SteamGameRun.Frames(1);
            // After acceptance, the held three-byte packet is delivered; it was not dropped.
            Assert.Equal(new[] { "request Member", "message Member 3" }, events);

            lobby.AutoAcceptP2PConnections = true;
            CSteamID late = SteamHost.CreateUser("Late");
            SteamHost.JoinLobby(lobby.SteamLobbyId, late);
            SteamGameRun.Frames(1);
            SteamHost.SendP2PPacket(late, new byte[] { 7 });
            SteamGameRun.Frames(2);
            // With auto accept on, a newly joined member's packet arrives as a message with no
            // request event first.
            Assert.Equal(new[] { "request Member", "message Member 3", "message Late 1" }, events);
        }
    }
}

/// <summary>
/// Runs the game as example/Program.cs does (the first scene's GameObject with GameStarter, then
/// the player loop), with the profile folder (XDG_CONFIG_HOME) and the Steam cloud folder
/// (STEAM_CLOUD_DIR) in a fresh temp folder that Dispose deletes.
/// </summary>
internal sealed class SteamGameRun : IDisposable
{
    /// <summary>
    /// A unique temp folder per run. The config folder under it receives the profile, and the cloud
    /// folder under it receives the cloud copies.
    /// </summary>
    public readonly string Root;
    /// <summary>
    /// The earlier environment values are captured when the object is built, so Dispose can put
    /// them back.
    /// </summary>
    private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string oldCloud = Environment.GetEnvironmentVariable("STEAM_CLOUD_DIR");

    public SteamGameRun()
    {
        // The "N" format gives a GUID with no hyphens, so each run gets its own folder name.
        Root = Path.Combine(Path.GetTempPath(), "gamerun-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("STEAM_CLOUD_DIR", Path.Combine(Root, "cloud"));
        // The constructor already starts the first run. Tests call Start again only to simulate
        // the next run.
        Start();
    }

    public string CloudFile(string name) { return Path.Combine(Root, "cloud", name); }

    /// <summary>A new run of the game: empty scene, Steam as in a new process, until the profile is loaded and the initial screen asked for.</summary>
    public void Start()
    {
        // Both resets happen before a new GameStarter is built, so the new run starts from an
        // empty scene.
        PlayerLoop.Reset();
        SteamHost.Reset();
        new GameObject("Game Starter").AddComponent<GameStarter>().localizationFile =
            new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization.csv")));
        // Start returns only once the active scene is "loading".
        Until(() => SceneManager.GetActiveScene().name == "loading");
    }

    public static void Frames(int count)
    {
        // Each frame is 1/60 s, so Frames(60 * 29) advances 29 seconds of game time.
        for (int i = 0; i < count; i++)
            PlayerLoop.Frame(1f / 60f);
    }

    /// <summary>Frames until done (disk reads and writes finish on worker threads); fails after 5 s.</summary>
    public static void Until(Func<bool> done)
    {
        // The deadline is wall-clock time, because the work being waited on runs on other threads.
        DateTime end = DateTime.UtcNow.AddSeconds(5);
        while (!done())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The game never got there.");
            PlayerLoop.Frame(1f / 60f);
            // The short sleep between frames gives worker threads time to progress, which keeps
            // the wait from being a tight spin.
            Thread.Sleep(1);
        }
    }

    public void Dispose()
    {
        // The loop and host are reset before the folder goes, so nothing from the run is left
        // pointing into it. Delete is recursive and removes both config and cloud.
        PlayerLoop.Reset();
        SteamHost.Reset();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        Environment.SetEnvironmentVariable("STEAM_CLOUD_DIR", oldCloud);
        Directory.Delete(Root, true);
    }
}
