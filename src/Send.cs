/*
 * Sends a player who joined late, through RPCs aimed at that player alone, the state the host
 * already holds: level modules, stats, valuables, items, enemies, other avatars, extraction
 * points, doors and the shop list. Each coroutine finds live objects with FindObjectsByType,
 * inactive ones included, and skips any without a photon view. It then replays the RPCs that set
 * each object's current state. Long loops hand the frame back whenever their own Pace says so.
 * LoadingFlags relies on a set of view IDs that the caller keeps between calls, and Health must
 * run after the joiner's avatar exists, since it waits for that avatar's health.
 */
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoin
{
    // The handover. After a player has joined the room, the host sends that
    // player alone what they need to see the level the way the others do.
    // Each part reports itself in the log and is paced so the host's own game
    // does not stall.

    // The level: module count and each finished module's connections, then
    // the stats manager's contents and the total haul.
    internal static class SendLevel
    {
        /// <summary>
        /// Stops at once without a level generator or its view. Otherwise it signals that all
        /// players have spawned, sends the module target count, and then sends the connection flags
        /// of every module whose setup is done.
        /// </summary>
        internal static IEnumerator Release(Player player)
        {
            var level = LevelGenerator.Instance;

            if (level == null || level.PhotonView == null) yield break;

            if (NetworkManager.instance != null)
            {
                // Without a NetworkManager only this signal is dropped; the module data still goes
                // out.
                Net.Send(NetworkManager.instance.photonView, nameof(NetworkManager.AllPlayerSpawnedRPC), player);
            }

            // The target count is sent before any module connection, so the joiner has it first.
            Net.Send(level.PhotonView, nameof(LevelGenerator.ModuleAmountRPC), player, level.ModulesSpawnedTarget);

            var pace = new Pace();
            var sent = 0;

            foreach (var module in Object.FindObjectsByType<Module>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Modules whose setup is not done are skipped and not counted, so the logged total
                // can fall below the target.
                if (module == null || module.photonView == null || !module.SetupDone) continue;

                // Mega modules carry two connectors per side, eight flags in all, where other
                // modules carry four; both RPCs end with the First flag.
                if (module.type == Module.Type.Mega)
                {
                    Net.Send(module.photonView, nameof(Module.ModuleConnectionSetMegaRPC), player,
                        module.ConnectingTopRight, module.ConnectingTopLeft,
                        module.ConnectingRightTop, module.ConnectingRightBot,
                        module.ConnectingBottomRight, module.ConnectingBottomLeft,
                        module.ConnectingLeftTop, module.ConnectingLeftBot,
                        module.First);
                }
                else
                {
                    Net.Send(module.photonView, nameof(Module.ModuleConnectionSetRPC), player,
                        module.ConnectingTop, module.ConnectingBottom,
                        module.ConnectingRight, module.ConnectingLeft,
                        module.First);
                }

                sent++;

                // Each coroutine makes its own Pace; a true Tick yields one frame before the next
                // module.
                if (pace.Tick()) yield return null;
            }

            Plugin.Say($"Handover {player.NickName}: {sent} modules sent, target {level.ModulesSpawnedTarget}.");
        }

        // The stats manager's dictionaries, a few per part, then the haul.
        internal static IEnumerator Stats(Player player)
        {
            var pun = PunManager.instance;
            var stats = StatsManager.instance;

            if (pun == null || stats == null) yield break;

            var chunks = new List<Hashtable>();
            var chunk = new Hashtable();

            foreach (var set in stats.dictionaryOfDictionaries)
            {
                var entries = new Hashtable();
                // Entries are copied key by key into a fresh Hashtable, which is the type passed
                // as the RPC argument.
                foreach (var item in set.Value) entries[item.Key] = item.Value;

                chunk[set.Key] = entries;

                // When a part fills, it is stored and a new empty one starts, so no part ever
                // holds more than four dictionaries.
                if (chunk.Count >= 4)
                {
                    chunks.Add(chunk);
                    chunk = new Hashtable();
                }
            }

            // A trailing partial part is kept. With no dictionaries at all, a single empty part is
            // still sent, so the joiner always receives one part flagged as last.
            if (chunk.Count > 0 || chunks.Count == 0) chunks.Add(chunk);

            // The last part is flagged as such.
            for (int i = 0; i < chunks.Count; i++)
            {
                // The flag is true only for the final index, so with three parts it reads false,
                // false, true.
                Net.Send(pun.photonView, nameof(PunManager.ReceiveSyncData), player, chunks[i], i == chunks.Count - 1);

                yield return null;
            }

            if (RoundDirector.instance != null)
            {
                // The haul goes after every stats part and is skipped when there is no
                // RoundDirector.
                Net.Send(pun.photonView, nameof(PunManager.SyncHaul), player, RoundDirector.instance.totalHaul);
            }

            Plugin.Say($"Handover {player.NickName}: stats sent in {chunks.Count} parts.");
        }
    }

    // Valuables with their value, discovery and haul entry; item names,
    // values, charge, equipped state and on-state; enemies.
    internal static class SendObjects
    {
        /// <summary>
        /// Covers only valuables whose dollar value has been set. Each gets its current value, then
        /// Discover if it has been discovered, then a haul-list entry if the round director's haul
        /// list holds its game object.
        /// </summary>
        internal static IEnumerator Valuables(Player player)
        {
            var pace = new Pace();
            var sent = 0;

            foreach (var valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (valuable == null || valuable.photonView == null || !valuable.dollarValueSet) continue;

                Net.Send(valuable.photonView, nameof(ValuableObject.DollarValueSetRPC), player, valuable.dollarValueCurrent);

                if (valuable.discovered)
                {
                    Net.Send(valuable.photonView, nameof(ValuableObject.DiscoverRPC), player);
                }

                if (RoundDirector.instance != null && RoundDirector.instance.dollarHaulList.Contains(valuable.gameObject))
                {
                    Net.Send(valuable.photonView, nameof(ValuableObject.AddToDollarHaulListRPC), player);
                }

                sent++;

                if (pace.Tick()) yield return null;
            }

            Plugin.Say($"Handover {player.NickName}: {sent} valuables sent.");
        }

        /// <summary>
        /// Runs four passes over items: names and values, battery charge, equipped state and
        /// toggles. Every pass leaves out objects for which Content.HiddenFrom is true for this
        /// player. Only the first pass is paced and counted.
        /// </summary>
        internal static IEnumerator Items(Player player)
        {
            var pace = new Pace();
            var pun = PunManager.instance;
            var sent = 0;

            foreach (var attributes in Object.FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (attributes == null || attributes.photonView == null || Content.HiddenFrom(attributes, player)) continue;

                // The name goes through PunManager's view and carries the item's ViewID as the
                // key; it is skipped without a PunManager or with an empty name.
                if (pun != null && !string.IsNullOrEmpty(attributes.instanceName))
                {
                    Net.Send(pun.photonView, nameof(PunManager.SetItemNameRPC), player, attributes.instanceName, attributes.photonView.ViewID);
                }

                // A value of zero or below is not sent.
                if (attributes.value > 0)
                {
                    Net.Send(attributes.photonView, nameof(ItemAttributes.GetValueRPC), player, attributes.value);
                }

                // Every item that passes the filter is counted, even one for which neither RPC
                // went out.
                sent++;

                if (pace.Tick()) yield return null;
            }

            // Charge, only for batteries below full.
            foreach (var battery in Object.FindObjectsByType<ItemBattery>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // A charge of 99.5 or above counts as full and is skipped. Both the whole-number
                // and the exact charge are sent.
                if (battery != null && battery.photonView != null && battery.batteryLife < 99.5f && !Content.HiddenFrom(battery, player))
                {
                    Net.Send(battery.photonView, nameof(ItemBattery.BatteryFullPercentChangeRPC), player, battery.batteryLifeInt, false, battery.batteryLife, false);
                }
            }

            // Items equipped by a player.
            foreach (var equippable in Object.FindObjectsByType<ItemEquippable>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The photon view is read through the MonoBehaviourPun base. Only items in the
                // Equipped state with a nonzero owner id are sent.
                if (equippable != null && ((MonoBehaviourPun)equippable).photonView != null
                    && equippable.currentState == ItemEquippable.ItemState.Equipped
                    && equippable.ownerPlayerId != 0 && !Content.HiddenFrom(equippable, player))
                {
                    // The state goes as an int, together with the inventory slot and the owner id.
                    Net.Send(((MonoBehaviourPun)equippable).photonView, nameof(ItemEquippable.RPC_UpdateItemState), player,
                        (int)equippable.currentState, equippable.inventorySpotIndex, equippable.ownerPlayerId);
                }
            }

            foreach (var toggle in Object.FindObjectsByType<ItemToggle>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Only items switched on are sent. The RPC always carries true, along with the
                // photon id of whoever toggled the item.
                if (toggle != null && toggle.photonView != null && toggle.toggleState && !Content.HiddenFrom(toggle, player))
                {
                    Net.Send(toggle.photonView, nameof(ItemToggle.ToggleItemRPC), player, true, toggle.playerTogglePhotonID);
                }
            }

            Plugin.Say($"Handover {player.NickName}: {sent} items sent.");
        }

        /// <summary>
        /// Every enemy parent with a view and an enemy counts either as hidden, when not spawned,
        /// or as moved, when its position and any death or freeze is sent.
        /// </summary>
        internal static IEnumerator Enemies(Player player)
        {
            var pace = new Pace();
            int moved = 0, hidden = 0;

            foreach (var parent in Object.FindObjectsByType<EnemyParent>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (parent == null || parent.photonView == null || parent.Enemy == null) continue;

                var enemy = parent.Enemy;

                // Enemies not spawned are despawned for the joiner too.
                if (!parent.Spawned)
                {
                    // Despawn goes through the parent's view; the other enemy RPCs go through the
                    // enemy's own view or its health's view.
                    Net.Send(parent.photonView, nameof(EnemyParent.DespawnRPC), player);
                    hidden++;
                }
                else
                {
                    // Current position, then death and freeze if any.
                    Net.Send(enemy.photonView, nameof(Enemy.EnemyTeleportedRPC), player, enemy.transform.position);

                    // Death is sent only for enemies that have health, whose health component
                    // exists and is marked dead.
                    if (enemy.HasHealth && enemy.Health != null && enemy.Health.dead)
                    {
                        Net.Send(enemy.Health.photonView, nameof(EnemyHealth.DeathImpulseRPC), player);
                    }

                    // Freeze is sent only while the timer is positive, and it carries the time
                    // left.
                    if (enemy.FreezeTimer > 0)
                    {
                        Net.Send(enemy.photonView, nameof(Enemy.FreezeRPC), player, enemy.FreezeTimer);
                    }

                    moved++;
                }

                // Pace ticks after both branches, so hidden enemies also count toward a yield.
                if (pace.Tick()) yield return null;
            }

            Plugin.Say($"Handover {player.NickName}: {moved} enemies placed, {hidden} hidden.");
        }
    }

    // The other players: where they stand, their health and whether they are
    // dead, their loading flags, and a corrected maximum health for the joiner.
    internal static class SendPlayers
    {
        /// <summary>
        /// Collects every avatar in the player list that has a view and whose owner is not the
        /// joiner, so the joiner's own avatar is never sent back.
        /// </summary>
        private static List<PlayerAvatar> Others(Player joiner)
        {
            var others = new List<PlayerAvatar>();

            foreach (var avatar in SemiFunc.PlayerGetList())
            {
                if (avatar != null && avatar.photonView != null && avatar.photonView.Owner != joiner) others.Add(avatar);
            }

            return others;
        }

        /// <summary>
        /// For each other avatar it sends a spawn at the current pose, then health and maximum
        /// health, then death if set. Unlike the paced loops, it yields a frame after every avatar.
        /// </summary>
        internal static IEnumerator State(Player joiner)
        {
            int placed = 0;

            // Spawn each other avatar where it is now: the local one at its
            // transform, the others at their last received position.
            foreach (var avatar in Others(joiner))
            {
                var position = avatar.isLocal ? avatar.transform.position : avatar.clientPositionCurrent;
                var rotation = avatar.isLocal ? avatar.transform.rotation : avatar.clientRotationCurrent;

                Net.Send(avatar.photonView, nameof(PlayerAvatar.SpawnRPC), joiner, position, rotation, false);

                if (avatar.playerHealth != null && avatar.playerHealth.photonView != null)
                {
                    Net.Send(avatar.playerHealth.photonView, nameof(PlayerHealth.UpdateHealthRPC), joiner,
                        avatar.playerHealth.health, avatar.playerHealth.maxHealth, false, false);
                }

                // Dead, after the spawn.
                if (avatar.deadSet)
                {
                    // The death RPC comes after the spawn sent above, in that order for each
                    // avatar.
                    Net.Send(avatar.photonView, nameof(PlayerAvatar.PlayerDeathRPC), joiner, -1);
                }

                placed++;

                yield return null;
            }

            Plugin.Say($"Handover {joiner.NickName}: {placed} players placed.");
        }

        // Waits up to 90 seconds for the joiner's health to be set, then
        // compares its maximum with the stats manager's and corrects it for
        // everyone if they differ.
        internal static IEnumerator Health(Player joiner)
        {
            PlayerAvatar avatar = null;
            // Unscaled time keeps the 90 second limit independent of the game's time scale.
            var until = Time.unscaledTime + 90f;

            // Polls every half second and stops early when the joiner leaves; the avatar is taken
            // only once its health view exists and healthSet is true.
            while (Net.PlayerStillHere(joiner) && Time.unscaledTime < until)
            {
                var candidate = SemiFunc.PlayerAvatarGetFromPhotonPlayer(joiner);

                if (candidate != null && candidate.playerHealth != null && candidate.playerHealth.photonView != null && candidate.playerHealth.healthSet)
                {
                    avatar = candidate;

                    break;
                }

                yield return new WaitForSeconds(0.5f);
            }

            // Nothing happens when the joiner left or the wait ran out.
            if (avatar == null) yield break;

            yield return new WaitForSeconds(1f);

            // Everything is checked again after the one second wait, because the joiner may have
            // left during it.
            if (!Net.PlayerStillHere(joiner) || avatar == null || StatsManager.instance == null) yield break;

            var ph = avatar.playerHealth;
            // The expected maximum is 100 plus the stats value for the avatar's Steam ID; for
            // example, a stat of 20 gives 120.
            int real = 100 + StatsManager.instance.GetPlayerMaxHealth(SemiFunc.PlayerGetSteamID(avatar));

            Plugin.Say($"Handover {joiner.NickName}: health check, maximum {ph.maxHealth} here, stats say {real}.");

            if (ph.maxHealth == real) yield break;

            // A living avatar's health moves by the same amount as its maximum, kept between 1 and
            // the new maximum. With health 80 of 100 and a real maximum of 120 it becomes 100;
            // with 30 of 150 it becomes 1. A dead avatar keeps its health.
            int health = avatar.deadSet ? ph.health : Mathf.Clamp(ph.health + (real - ph.maxHealth), 1, real);
            // Holds the old maximum for the log line below.
            int oldMax = ph.maxHealth;

            // Sent to all clients through the health view itself, not only to the joiner.
            ph.photonView.RPC(nameof(PlayerHealth.UpdateHealthRPC), RpcTarget.All, health, real, false, false);

            Plugin.Say($"Handover {joiner.NickName}: maximum health corrected from {oldMax} to {real}.");
        }

        // Sends each other avatar's finished loading animation to the joiner,
        // once per avatar. Avatars owned by someone other than the master are
        // handed to the master for the joiner while the RPC goes out, and
        // handed back after.
        internal static void LoadingFlags(Player joiner, HashSet<int> done)
        {
            // Without a master client it returns at once and leaves done unchanged.
            if (PhotonNetwork.MasterClient == null) return;

            int master = PhotonNetwork.MasterClient.ActorNumber;
            int set = 0;

            foreach (var avatar in Others(joiner))
            {
                var id = avatar.photonView.ViewID;

                // Avatars still loading are skipped without being recorded, so a later call with
                // the same set can still flag them.
                if (!avatar.levelAnimationCompleted || done.Contains(id)) continue;

                int owner = avatar.photonView.OwnerActorNr;

                // Ownership moves to the master for the joiner before the RPC and back to the
                // recorded owner after it. The two calls frame the send in that order.
                if (owner != master) Net.SetOwnerFor(joiner, id, master);

                Net.Send(avatar.photonView, nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC), joiner);

                if (owner != master) Net.SetOwnerFor(joiner, id, owner);

                // Recorded by ViewID only after the send, so each avatar is flagged at most once
                // per set.
                done.Add(id);

                set++;
            }

            if (set > 0) Plugin.Say($"Handover {joiner.NickName}: loading flags set for {set} players.");
        }

        // Has Photon send the instantiation of the local views again.
        internal static void ResendOwnViews()
        {
            try
            {
                // The lookup below happens once, when the class is first used. If it found no
                // method, the null-conditional skips the call; otherwise the static method is
                // invoked with no arguments.
                ResetViews?.Invoke(null, null);
            }
            catch (System.Exception error)
            {
                // A failure is logged as a warning and not thrown, so the caller carries on.
                Plugin.Log.LogWarning($"Resending views failed: {error.Message}");
            }
        }

        /// <summary>
        /// AccessTools.Method also finds non-public methods and returns null when the name is not
        /// found.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ResetViews = HarmonyLib.AccessTools.Method(typeof(PhotonNetwork), "ResetPhotonViewsOnSerialize");
    }

    // The round and the level's state: haul goal, extraction points, doors,
    // breakable floors, shop keycard doors and the shop's running total.
    internal static class SendWorld
    {
        // Extraction points that are neither idle nor completed send their
        // state; the current one is activated first unless it is counting down.
        internal static IEnumerator Round(Player player)
        {
            var round = RoundDirector.instance;

            if (round == null || round.photonView == null) yield break;

            // The round start is sent only for a positive haul goal.
            if (round.haulGoal > 0)
            {
                Net.Send(round.photonView, nameof(RoundDirector.StartRoundRPC), player, round.haulGoal);
            }

            int sent = 0;

            foreach (var point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (point == null || point.photonView == null) continue;

                var state = point.currentState;

                // A point's haul goal is sent whenever it has been fetched, before the state
                // filter, so idle and completed points also get theirs.
                if (point.haulGoalFetched) Net.Send(point.photonView, nameof(ExtractionPoint.HaulGoalSetRPC), player, point.haulGoal);

                if (state == ExtractionPoint.State.Idle || state == ExtractionPoint.State.Completed) continue;

                // A point in Hang is sent as Countdown, and that converted state also decides the
                // activation check below.
                if (state == ExtractionPoint.State.Hang) state = ExtractionPoint.State.Countdown;

                // Only the round's current point is activated, and never when its state is
                // Countdown. Activation goes through the round's view with the point's ViewID and
                // precedes the state.
                if (state != ExtractionPoint.State.Countdown && point == round.extractionPointCurrent)
                {
                    Net.Send(round.photonView, nameof(RoundDirector.ExtractionPointActivateRPC), player, point.photonView.ViewID);
                }

                Net.Send(point.photonView, nameof(ExtractionPoint.StateSetRPC), player, state);

                // Surplus points also get the round's surplus amount.
                if (state == ExtractionPoint.State.Surplus)
                {
                    Net.Send(point.photonView, nameof(ExtractionPoint.ExtractionPointSurplusRPC), player, round.extractionPointSurplus);
                }

                sent++;
            }

            // The all-completed signal is sent once, after every point.
            if (round.allExtractionPointsCompleted)
            {
                Net.Send(round.photonView, nameof(RoundDirector.ExtractionCompletedAllRPC), player);
            }

            Plugin.Say($"Handover {player.NickName}: {sent} extraction points in progress or done.");

            yield return null;
        }

        /// <summary>
        /// Passes the hinge's current position and rotation to Teleport on the grab object's
        /// transform view. It does nothing when there is no grab object or view, and unlike the
        /// other sends it takes no player.
        /// </summary>
        private static void PushPose(PhysGrabHinge hinge)
        {
            var view = hinge.GetComponent<PhysGrabObject>()?.photonTransformView;

            if (view == null) return;

            var t = hinge.transform;

            view.Teleport(t.position, t.rotation);
        }

        internal static IEnumerator Doors(Player player)
        {
            var pace = new Pace();
            int opened = 0;

            foreach (var hinge in Object.FindObjectsByType<PhysGrabHinge>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (hinge == null || hinge.photon == null) continue;

                // A broken hinge gets only the break, never the open impulse; either one counts
                // toward opened.
                if (hinge.broken)
                {
                    Net.Send(hinge.photon, nameof(PhysGrabHinge.HingeBreakRPC), player);
                    opened++;
                }
                else if (!hinge.closed)
                {
                    Net.Send(hinge.photon, nameof(PhysGrabHinge.OpenImpulseRPC), player);
                    opened++;
                }

                // Destruction is checked on its own, so a hinge can get a break and a destroy.
                if (hinge.dead)
                {
                    Net.Send(hinge.photon, nameof(PhysGrabHinge.DestroyHingeRPC), player);
                }

                // Open, broken, or turned away from rest: send the pose too.
                if (!hinge.closed || hinge.broken || Quaternion.Angle(hinge.transform.rotation, hinge.restRotation) > 1f)
                {
                    PushPose(hinge);
                }

                // Only the hinge loop is paced; the floor and shop door loops run within one
                // frame.
                if (pace.Tick()) yield return null;
            }

            Plugin.Say($"Handover {player.NickName}: {opened} doors open or broken.");

            foreach (var floor in Object.FindObjectsByType<BreakableFloor>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (floor != null && floor.photonView != null && floor.stateCurrent != BreakableFloor.State.Idle)
                {
                    Net.Send(floor.photonView, nameof(BreakableFloor.StateSetRPC), player, floor.stateCurrent);
                }
            }

            foreach (var shopDoor in Object.FindObjectsByType<ShopKeycardDoor>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (shopDoor != null && shopDoor.photonView != null && shopDoor.currentState != ShopKeycardDoor.State.Idle)
                {
                    // The shop door's state goes as an int, while the floor's state goes as its
                    // enum.
                    Net.Send(shopDoor.photonView, nameof(ShopKeycardDoor.StateSetRPC), player, (int)shopDoor.currentState);
                }
            }

            yield return null;
        }

        // The shopping list and its total, only while in the shop.
        internal static IEnumerator Shop(Player player)
        {
            var pun = PunManager.instance;
            var shop = ShopManager.instance;

            if (pun != null && shop != null && SemiFunc.RunIsShop())
            {
                // Sends the total and the item names and values, each list turned into an array.
                Net.Send(pun.photonView, nameof(PunManager.UpdateShoppingListRPC), player, shop.totalCost, shop.shoppingListItemNames.ToArray(), shop.shoppingListItemValues.ToArray());

                Plugin.Say($"Handover {player.NickName}: shop total {shop.totalCost} sent.");
            }

            yield return null;
        }
    }
}
