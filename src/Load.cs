/*
 * Tracks, about five times a second, how far each player in the room has got into loading a level,
 * shop or arena, and lets the host act on players who fall behind. LoadData.Refresh rebuilds Rows
 * from the generator's ready lists and each avatar's state, and times how long each player sits on
 * one step so the panel can flag stuck rows and decide whether to show at all. LoadAct runs the
 * host's buttons as coroutines on LoadPanel.Instance: a two-click kick that falls back to a plain
 * Photon connection close, and forcing one or all players past the intro by filling the ready
 * lists and sending the intro-completed RPC. Each action reports back through one short notice,
 * stored as a key and arguments and rendered only when read. Announce publishes the local mod
 * version in player custom properties, which HasMod and ModVersion read back for every player.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin;

internal static class LoadAct
{
    /// <summary>
    /// Kept unformatted so Notice renders through L.F on every read; a null key means no notice
    /// yet, and Notice then gives an empty string.
    /// </summary>
    private static string noticeKey;
    private static object[] noticeArgs;

    // What the line above must read: the words, not the keys they came from.
    internal static string Notice =>
        noticeKey == null ? "" : L.F(noticeKey, noticeArgs);

    /// <summary>Set the notice and remember when it was given.</summary>
    internal static void Tell(string key, params object[] args)
    {
        noticeKey = key;
        noticeArgs = args;
        // Unscaled time, so the stamp is comparable with Time.unscaledTime even while the game's
        // time scale is slowed or paused.
        NoticeAt = Time.unscaledTime;
    }

    /// <summary>
    /// Starts far in the past, so any age check made before the first Tell sees an old notice.
    /// </summary>
    internal static float NoticeAt = -100f;
    /// <summary>
    /// -1 means nobody is armed; Photon actor numbers start at 1, so it never matches a player.
    /// </summary>
    private static int armedActor = -1;
    private static float armedAt;
    /// <summary>
    /// Actor numbers of players pushed in by either force path; ForceRun adds every row not yet
    /// complete, ForceOneRun adds just the one player.
    /// </summary>
    internal static readonly HashSet<int> Forced = new();

    /// <summary>Whether the next Kick click on this player will act.</summary>
    internal static bool Armed(int actor) =>
        armedActor == actor && Time.unscaledTime - armedAt < 3f;

    /// <summary>Kick: first click arms, second click takes him out of the room.</summary>
    internal static void KickClick(Player player)
    {
        // Only the master client in a room may kick, and never itself.
        if (!Net.InRoomAsMaster() || player == null || player.IsLocal)
            return;
        // A click arms when nobody is armed, another player is, or the 3 s window has passed: a
        // click at t=10 arms, one at t=12 kicks, one at t=14 would only arm again. Clicking a
        // different player moves the arm to him.
        if (!Armed(player.ActorNumber))
        {
            armedActor = player.ActorNumber;
            armedAt = Time.unscaledTime;
            return;
        }

        // Disarmed before the coroutine starts, so a quick third click arms again instead of
        // launching a second kick.
        armedActor = -1;
        LoadPanel.Instance.StartCoroutine(KickRun(player));
    }

    /// <summary>Let everyone in and leave nobody behind.</summary>
    internal static void ForceClick()
    {
        if (Net.InRoomAsMaster() && LoadPanel.Instance != null)
            LoadPanel.Instance.StartCoroutine(ForceRun());
    }

    private static System.Collections.IEnumerator KickRun(Player player)
    {
        // The name is taken up front so the log lines and notices still have it after the player
        // has gone.
        var name = string.IsNullOrEmpty(player.NickName)
            ? "#" + player.ActorNumber
            : player.NickName;
        if (NetworkManager.instance != null)
            NetworkManager.instance.KickPlayer(player);
        Plugin.Log.LogInfo($"Kick request sent for {name}.");

        var fallback = false;
        // Checks every 0.25 s of real time, 32 times, so 8 s in all; waited reaches 3 on the check
        // made about 3.25 s after the request, which is when the fallback fires.
        for (var waited = 0f; waited < 8f; waited += 0.25f)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            if (!Net.PlayerStillHere(player))
            {
                Plugin.Log.LogInfo($"{name} left the room after the kick.");
                Tell("kicked", name);
                yield break;
            }

            if (waited >= 3f && !fallback)
            {
                fallback = true;
                // Photon refuses CloseConnection unless EnableCloseConnection is on; the fallback
                // flag keeps this to a single attempt.
                PhotonNetwork.EnableCloseConnection = true;
                var sent = PhotonNetwork.CloseConnection(player);
                Plugin.Log.LogInfo(
                    $"Plain Photon kick for {name} {(sent ? "sent" : "not sent")}.");
            }
        }

        // Reached only when the player was still in the room on all 32 checks.
        Plugin.Log.LogWarning($"{name} is still in the room after the kick.");
        Tell("kickFailed", name);
    }

    /// <summary>Let one player into the game now.</summary>
    internal static void ForceOneClick(Player player)
    {
        if (Net.InRoomAsMaster() && LoadPanel.Instance != null && player != null && !player.IsLocal)
            LoadPanel.Instance.StartCoroutine(ForceOneRun(player));
    }

    private static System.Collections.IEnumerator ForceOneRun(Player player)
    {
        var generator = LevelGenerator.Instance;
        var room = PhotonNetwork.CurrentRoom;
        // Stops without a notice when there is no level, room or director, or when the player has
        // already gone.
        if (generator == null || room == null || GameDirector.instance == null ||
            !Net.PlayerStillHere(player))
            yield break;

        var name = string.IsNullOrEmpty(player.NickName)
            ? "#" + player.ActorNumber
            : player.NickName;
        // Putting him on the three ready lists lets Refresh count him at least step 4 once his
        // avatar exists; AddOnce keeps repeated clicks from adding duplicates.
        Forced.Add(player.ActorNumber);
        AddOnce(generator.ModulesReadyPlayerList, player);
        AddOnce(generator.SpawnedReadyPlayerList, player);
        AddOnce(generator.EnemyReadyPlayerList, player);

        // While the message goes out to each client, the host is made the avatar's owner there,
        // then the owner is put back.
        var host = PhotonNetwork.MasterClient.ActorNumber;
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
        if (avatar != null && avatar.photonView != null)
        {
            // Set on the host's copy, so Refresh counts this avatar as step 5 at once and ForceRun
            // later skips it.
            avatar.levelAnimationCompleted = true;
            var id = avatar.photonView.ViewID;
            var owner = avatar.photonView.OwnerActorNr;
            // For each remote client in turn, ownership is changed, the RPC sent and ownership
            // restored before the next client; a host-owned avatar needs no change, and the local
            // host is skipped because its flag is already set above.
            foreach (var other in room.Players.Values)
            {
                if (other.IsLocal)
                    continue;
                if (owner != host)
                    Net.SetOwnerFor(other, id, host);
                Net.Send(avatar.photonView, "LoadingLevelAnimationCompletedRPC", other);
                if (owner != host)
                    Net.SetOwnerFor(other, id, owner);
            }
        }

        SendPlayers.LoadingFlags(player, new HashSet<int>());
        Plugin.Log.LogInfo($"Forced {name} in.");
        Tell("forcedOne", name);
        yield return null;
    }

    /// <summary>
    /// Keeps each ready list free of duplicates however often the force buttons are pressed.
    /// </summary>
    private static void AddOnce(List<Player> list, Player player)
    {
        if (!list.Contains(player))
            list.Add(player);
    }

    private static System.Collections.IEnumerator ForceRun()
    {
        var generator = LevelGenerator.Instance;
        var room = PhotonNetwork.CurrentRoom;
        if (generator == null || room == null || GameDirector.instance == null)
            yield break;

        // Uses the last snapshot from Refresh, which may be up to 0.2 s old.
        foreach (var row in LoadData.Rows)
            if (!row.Complete)
                Forced.Add(row.Player.ActorNumber);

        // The level cannot start until the host counts the party finished.
        var manager = NetworkManager.instance;
        // Guarded by AllPlayersReady so a second ForceRun does not send AllPlayerSpawnedRPC again;
        // the RPC goes to every client, host included.
        if (manager != null && !generator.AllPlayersReady)
        {
            manager.LoadingDone = true;
            manager.photonView.RPC("AllPlayerSpawnedRPC", RpcTarget.All);
            generator.AllPlayersReady = true;
        }

        // Every player in the room, host included, goes on all three lists.
        foreach (var player in room.Players.Values)
        {
            AddOnce(generator.ModulesReadyPlayerList, player);
            AddOnce(generator.SpawnedReadyPlayerList, player);
            AddOnce(generator.EnemyReadyPlayerList, player);
        }

        // The host sends each unfinished intro in his name, then puts the owner back.
        var host = PhotonNetwork.MasterClient.ActorNumber;
        var flagged = 0;
        // Iterates a copy because the coroutine yields between avatars, and the director's list
        // may change meanwhile.
        foreach (var avatar in new List<PlayerAvatar>(GameDirector.instance.PlayerList))
        {
            // Avatars whose intro is already done are skipped, so flagged counts only those
            // changed here.
            if (avatar == null || avatar.photonView == null || avatar.levelAnimationCompleted)
                continue;
            avatar.levelAnimationCompleted = true;

            var id = avatar.photonView.ViewID;
            var owner = avatar.photonView.OwnerActorNr;
            foreach (var player in room.Players.Values)
            {
                if (player.IsLocal)
                    continue;
                if (owner != host)
                    Net.SetOwnerFor(player, id, host);
                Net.Send(avatar.photonView, "LoadingLevelAnimationCompletedRPC", player);
                if (owner != host)
                    Net.SetOwnerFor(player, id, owner);
            }
            flagged++;
            // One avatar per frame, spreading the RPC sends across frames.
            yield return null;
        }

        Plugin.Log.LogInfo($"Forced everyone in: {flagged} unfinished intros marked as done.");
        Tell("forced");
    }
}

/// <summary>One loading row for the panel.</summary>
internal sealed class LoadRow
{
    internal Player Player;
    internal string Name;
    internal bool Host;
    internal bool Local;
    internal bool Mod;
    internal string Version;
    internal bool Author;
    internal bool Pink;

    /// <summary>Has reached the level with its intro finished.</summary>
    internal bool Complete;

    /// <summary>Not finished and on the same step for too long.</summary>
    internal bool Stuck;

    /// <summary>
    /// Done is the step reached, 1 to 5 as LoadData.Steps lists; Seconds is how long that step has
    /// stood still.
    /// </summary>
    internal int Done;
    internal float Seconds;
}

/// <summary>What the host can see of a player loading into a level or the shop.</summary>
internal static class LoadData
{
    /// <summary>The steps along the way, in order, and what each one means.</summary>
    internal const int Steps = 5; // 1 connected, 2 avatar, 3 modules, 4 spawned, 5 intro done

    /// <summary>How long on one step before a player counts as stuck.</summary>
    internal const float StuckAfter = 12f;

    /// <summary>
    /// Rows is rebuilt on every Refresh; the maps below are keyed by actor number and live until
    /// Refresh finds no level with an intro.
    /// </summary>
    internal static readonly List<LoadRow> Rows = new();
    private static readonly Dictionary<int, Seen> Marks = new();
    private static readonly Dictionary<int, float> StuckLogged = new();
    private static readonly Dictionary<int, Walk> Walks = new();
    private static readonly HashSet<int> InGame = new();
    internal static bool Shown;
    internal static bool Joining;
    internal static bool OnScreen;
    internal static float BusySeconds;
    private static float busySince = -1f;
    private static float lastBusy = -100f;

    /// <summary>The player property that says this player has the mod.</summary>
    internal const string ModKey = "lj";
    /// <summary>
    /// Next time Refresh may run; calls before it leave Rows as last built.
    /// </summary>
    private static float nextRefresh;

    /// <summary>
    /// Only the key's presence counts, whatever its value.
    /// </summary>
    internal static bool HasMod(Player player) =>
        player != null && player.CustomProperties != null && player.CustomProperties.ContainsKey(ModKey);

    /// <summary>The version in that property, or null when he has none.</summary>
    internal static string ModVersion(Player player)
    {
        if (player == null || player.CustomProperties == null ||
            !player.CustomProperties.TryGetValue(ModKey, out var value))
            return null;
        // A value that is not a string gives null, so HasMod can be true while ModVersion is null;
        // VersionLabel then gives just "v".
        return value as string;
    }

    /// <summary>Green for the same version as ours, yellow for any other.</summary>
    internal static Color VersionColor(string version) =>
        version == Plugin.Version ? Gfx.Green : Gfx.Yellow;

    internal static string VersionLabel(string version) => "v" + version;

    /// <summary>Say we have the mod.</summary>
    internal static void Announce()
    {
        // Without a local player nothing is announced.
        if (PhotonNetwork.LocalPlayer == null)
            return;
        // The registered ids ride along with the version.
        Hashtable properties = new()
        {
            { ModKey, Plugin.Version },
            { Content.Key, Content.RegisteredIds() }
        };
        // These keys are added only when true and are otherwise absent from this update.
        if (Author.LocalIsPink)
            properties["ljP"] = "1";
        if (Author.LocalIsAuthor)
            properties["ljA"] = "1";
        PhotonNetwork.LocalPlayer.SetCustomProperties(properties);
    }

    /// <summary>A level, the shop or the arena: the places with a loading intro.</summary>
    private static bool LevelWithIntro() =>
        SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena();

    internal static void Refresh()
    {
        if (Time.unscaledTime < nextRefresh)
            return;
        nextRefresh = Time.unscaledTime + 0.2f;
        var room = PhotonNetwork.CurrentRoom;
        var generator = LevelGenerator.Instance;
        // Outside a level with an intro, all tracking is dropped, so the next level starts with
        // fresh timers and movement counts.
        if (!PhotonNetwork.InRoom || room == null || generator == null ||
            GameDirector.instance == null || RunManager.instance == null ||
            SemiFunc.MenuLevel() || !LevelWithIntro())
        {
            Rows.Clear();
            Marks.Clear();
            StuckLogged.Clear();
            Walks.Clear();
            InGame.Clear();
            LoadAct.Forced.Clear();
            Shown = false;
            Joining = false;
            OnScreen = false;
            busySince = -1f;
            return;
        }

        var state = GameDirector.instance.currentState;
        // On screen while the level loads, and in Start until LoadingUI's intro has finished.
        OnScreen = state == GameDirector.gameState.Load ||
                   (state == GameDirector.gameState.Start && LoadingUI.instance != null &&
                    !LoadingUI.instance.levelAnimationCompleted);
        // Any other state means the game is underway, so players loading now are late joiners.
        var joining = state != GameDirector.gameState.Load &&
                      state != GameDirector.gameState.Start;

        Rows.Clear();
        var busy = false;
        foreach (var player in room.Players.Values)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
            // Each step needs the one before: an avatar on the modules list but not spawned and
            // not on the spawned list stays at 3, and being on the spawned list alone, without
            // modules, stays at 2.
            var done = 1;
            if (avatar != null)
            {
                done = 2;
                if (generator.ModulesReadyPlayerList.Contains(player))
                {
                    done = 3;
                    if (avatar.spawned || generator.SpawnedReadyPlayerList.Contains(player))
                    {
                        done = 4;
                        if (avatar.levelAnimationCompleted)
                            done = Steps;
                    }
                }
            }

            // On the host, a spawned remote player seen moving about a few times counts as
            // having finished his intro.
            if (done == 4 && avatar != null && !player.IsLocal && PhotonNetwork.IsMasterClient)
            {
                // Once a player has counted as moving he stays at 5 until the tracking is reset;
                // falling below step 4 drops his movement count.
                if (InGame.Contains(player.ActorNumber))
                    done = Steps;
                else
                {
                    var place = avatar.transform.position;
                    // First sighting only records the position; no move is counted.
                    if (!Walks.TryGetValue(player.ActorNumber, out var walk))
                        Walks[player.ActorNumber] = new Walk { Last = place };
                    else if ((place - walk.Last).sqrMagnitude > 0.0625f)
                    {
                        // Only moves over 0.25 units count (0.0625 is its square), and Last shifts
                        // only when one counts, so slow drift adds up until it is 0.25 from the
                        // last counted spot; three counted moves are needed.
                        walk.Last = place;
                        if (++walk.Moves >= 3)
                        {
                            InGame.Add(player.ActorNumber);
                            // Setting the avatar's flag keeps ForceRun from sending its intro
                            // again.
                            avatar.levelAnimationCompleted = true;
                            done = Steps;
                            Plugin.Log.LogInfo($"{player.NickName} is moving about, so the intro is taken as finished.");
                        }
                    }
                }
            }
            else if (done < 4)
                Walks.Remove(player.ActorNumber);

            // Past the start, only the host keeps tracking remote players; all else counts as done.
            if (joining && done < Steps && (player.IsLocal || !PhotonNetwork.IsMasterClient))
                done = Steps;

            // Since resets on every step change while First stays fixed, so the log shows time
            // since first seen in the room.
            if (!Marks.TryGetValue(player.ActorNumber, out var seen))
            {
                seen = new Seen { Done = done, Since = Time.unscaledTime, First = Time.unscaledTime };
                Marks[player.ActorNumber] = seen;
            }
            else if (seen.Done != done)
            {
                Plugin.Log.LogInfo(
                    $"Load step: {player.NickName} {seen.Done} -> {done} after {Time.unscaledTime - seen.First:0.0}s in the room.");
                seen.Done = done;
                seen.Since = Time.unscaledTime;
            }

            // How long this player's done count has sat still.
            var stillFor = Time.unscaledTime - seen.Since;
            // Stillness is timed from the last step change: changed at t=100, checked at t=113,
            // stillFor is 13, past StuckAfter, so the row is Stuck.
            var complete = done >= Steps;

            // Log a player who has sat on one step for long, at most every 20 seconds.
            if (!complete && stillFor >= 20f && PhotonNetwork.IsMasterClient)
            {
                // A missing entry gives 0, so the first log comes at once; stillFor being at least
                // 20 already means the clock is past 20.
                StuckLogged.TryGetValue(player.ActorNumber, out var last);
                if (Time.unscaledTime - last >= 20f)
                {
                    StuckLogged[player.ActorNumber] = Time.unscaledTime;
                    Plugin.Log.LogInfo(
                        $"Still loading after {Mathf.FloorToInt(stillFor)}s: {player.NickName} step {done} " +
                        $"avatar={avatar != null} spawned={avatar != null && avatar.spawned} introDone={avatar != null && avatar.levelAnimationCompleted} " +
                        $"disabled={avatar != null && avatar.isDisabled} dead={avatar != null && avatar.deadSet} " +
                        $"state={state} gameIntroDone={LoadingUI.instance != null && LoadingUI.instance.levelAnimationCompleted}");
                }
            }

            // Busy while any player is not yet complete.
            busy |= !complete;

            Rows.Add(new LoadRow
            {
                Player = player,
                Name = string.IsNullOrEmpty(player.NickName) ? "#" + player.ActorNumber : player.NickName,
                Host = player.IsMasterClient,
                Local = player.IsLocal,
                Mod = HasMod(player),
                Version = ModVersion(player),
                Author = Author.Is(player),
                Pink = Author.IsPink(player),
                Complete = complete,
                Done = done,
                Seconds = stillFor,
                Stuck = !complete && stillFor >= StuckAfter
            });
        }

        // busySince stays set while the panel is on screen even after everyone is done, so
        // BusySeconds keeps growing until the loading screen goes.
        if (busy)
        {
            lastBusy = Time.unscaledTime;
            if (busySince < 0f)
                busySince = Time.unscaledTime;
        }
        else if (!OnScreen)
        {
            busySince = -1f;
        }
        BusySeconds = busySince < 0f ? 0f : Time.unscaledTime - busySince;

        // Joining: past the loading screen, with someone still loading or only just done.
        Joining = !OnScreen && (busy || Time.unscaledTime - lastBusy < 1.5f);
        // Shown covers both the loading screen and the short tail after late joiners finish.
        Shown = OnScreen || Joining;
    }

    private sealed class Seen
    {
        internal int Done;
        internal float Since;
        internal float First;
    }

    private sealed class Walk
    {
        internal Vector3 Last;
        internal int Moves;
    }
}
