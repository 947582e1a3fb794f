/*
 * Builds a list of local save files for display without stalling the menu. Refresh clears All and
 * starts the game's asynchronous save-folder lookup. Tick, called repeatedly, waits for that task,
 * queues the folders it returned and reads one of them per call into a SaveInfo. All therefore
 * grows over several frames, and Loading stays true until the queue is empty. Rename writes a new
 * team name into a save and updates the shown entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;

namespace LateJoin
{
    internal sealed class SaveInfo
    {
        internal bool Valid;
        internal bool Renamed;
        internal int LevelNo;
        internal string Folder = "";
        internal string File = "";
        internal List<string> Backups = new List<string>();
        internal string Title = "";
        internal string Moon = "";
        internal string Date = "";
        internal string HostName = "";
        internal readonly List<string> Others = new List<string>();
    }

    internal static class Saves
    {
        internal static bool Loading;
        internal static readonly List<SaveInfo> All = new List<SaveInfo>();
        private static readonly Queue<StatsManager.SaveFolder> Pending = new Queue<StatsManager.SaveFolder>();
        private static Task<List<StatsManager.SaveFolder>> task;

        internal static void Refresh()
        {
            // A second Refresh while a read is still running is ignored, so the list is never
            // cleared in the middle of a read.
            if (Loading || StatsManager.instance == null) return;
            Loading = true;
            All.Clear();
            Pending.Clear();
            task = StatsManager.instance.SaveFileGetAllAsync();
        }

        // reads one save per call so the menu does not stall
        internal static void Tick()
        {
            if (!Loading) return;
            if (task != null)
            {
                if (!task.IsCompleted) return;
                // A faulted or cancelled lookup queues nothing, so the next check ends loading
                // with an empty list.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    foreach (StatsManager.SaveFolder folder in task.Result) Pending.Enqueue(folder);
                }
                task = null;
            }
            if (Pending.Count == 0)
            {
                Loading = false;
                return;
            }
            try
            {
                All.Add(Read(Pending.Dequeue()));
            }
            catch (Exception e)
            {
                // An unreadable save is logged and skipped, and the rest of the queue is still
                // read on later calls.
                Plugin.Log.LogWarning("Reading a save failed: " + e.Message);
            }
        }

        private static SaveInfo Read(StatsManager.SaveFolder folder)
        {
            StatsManager stats = StatsManager.instance;
            SaveInfo info = new SaveInfo { Folder = folder.name, Backups = folder.backups };
            // A valid folder is read from its own file. Otherwise the first backup is used, and
            // with no backups the folder name is kept anyway.
            info.File = folder.isValid || folder.backups.Count == 0 ? folder.name : folder.backups[0];
            string level = stats.SaveFileGetRunLevel(folder.name, info.File);
            int completed;
            // The stored run level counts completed levels, so a saved "2" gives LevelNo 3. A
            // value that is not a number marks the save invalid and leaves the remaining fields
            // empty.
            info.Valid = int.TryParse(level, out completed);
            if (!info.Valid) return info;
            info.LevelNo = completed + 1;
            info.Title = stats.SaveFileGetTeamName(folder.name, info.File) ?? "";
            info.Renamed = stats.SaveFileGetRenamed(folder.name, info.File);
            info.Date = stats.SaveFileGetDateAndTime(folder.name, info.File) ?? "";
            int moon = RunManager.instance.CalculateMoonLevel(completed);
            moon = Mathf.Clamp(moon, 0, RunManager.instance.moons.Count);
            info.Moon = moon > 0 ? RunManager.instance.MoonGetName(moon) : "";
            ReadPlayers(info);
            return info;
        }

        private static void ReadPlayers(SaveInfo info)
        {
            string path = Application.persistentDataPath + "/saves/" + info.Folder + "/" + info.File + ".es3";
            if (!File.Exists(path)) return;
            // The save is read with AES and the password held by StatsManager, matching the
            // settings the game uses for these files.
            ES3Settings settings = new ES3Settings(path, ES3.EncryptionType.AES, StatsManager.instance.totallyNormalString, null);
            if (!ES3.KeyExists("playerNames", settings)) return;
            Dictionary<string, string> names = ES3.Load<Dictionary<string, string>>("playerNames", settings);
            string ownId = SteamClient.IsValid ? SteamClient.SteamId.Value.ToString() : "";
            string found;
            // The entry under this machine's Steam id is the host; without Steam, or with no
            // match, the first entry enumerated becomes host. Others gets every name that differs
            // from the host's. For example, {A: Ann, B: Bo} with own id B gives host Bo and Others
            // [Ann]. A second player with the host's name is left out as well.
            string host = names.TryGetValue(ownId, out found) ? found : null;
            foreach (KeyValuePair<string, string> entry in names)
            {
                if (host == null) host = entry.Value;
                if (entry.Value != host) info.Others.Add(entry.Value);
            }
            info.HostName = host ?? "";
        }

        internal static void Rename(SaveInfo info, string name)
        {
            if (info == null || string.IsNullOrWhiteSpace(name)) return;
            ES3Settings settings = new ES3Settings(Application.persistentDataPath + "/saves/" + info.Folder + "/" + info.File + ".es3",
                ES3.EncryptionType.AES, StatsManager.instance.totallyNormalString, null);
            ES3.Save("teamName", name.Trim(), settings);
            ES3.Save("teamNameChanged", true, settings);
            info.Title = name.Trim();
            info.Renamed = true;
        }
    }
}
