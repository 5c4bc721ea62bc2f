/*
 * Stores campaign progress and settings as two JSON files in one folder, by default Unity's
 * persistent data path. Loading progress tells a missing file from a damaged one through
 * ProgressDamaged. Writes go through a temporary file that replaces the old one, except in WebGL
 * builds. IO and access errors are logged or turned into null rather than thrown.
 */
using System;
using System.IO;
using UnityEngine;

namespace Lanravan
{
    public sealed class SaveService
    {
        private readonly string folder;
        public SaveService(string directory = null) { folder = directory ?? Application.persistentDataPath; }
        public string ProgressPath => Path.Combine(folder, "progress.json");
        public string SettingsPath => Path.Combine(folder, "settings.json");
        /// <summary>
        /// Each read runs a full load and resets ProgressDamaged as a side effect.
        /// </summary>
        public bool HasProgress => TryLoadProgress(out _);
        public bool ProgressDamaged { get; private set; }
        public bool TryLoadProgress(out CampaignState state)
        {
            state = null;
            ProgressDamaged = false;
            if (!File.Exists(ProgressPath)) return false;
            // An unreadable file gives null text, which fails parsing and is reported as damaged.
            if (CampaignState.TryFromJson(Read(ProgressPath), out state)) return true;
            ProgressDamaged = true;
            return false;
        }
        public void SaveProgress(CampaignState state) { Write(ProgressPath, state.ToJson()); }
        public void DeleteProgress() { if (File.Exists(ProgressPath)) File.Delete(ProgressPath); }
        /// <summary>
        /// A missing or unreadable settings file yields defaults.
        /// </summary>
        public GameSettings LoadSettings() => GameSettings.FromJson(File.Exists(SettingsPath) ? Read(SettingsPath) : null);
        public void SaveSettings(GameSettings settings) { Write(SettingsPath, settings.ToJson()); }

        private static string Read(string path)
        {
            try { return File.ReadAllText(path); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return null; }
        }
        private void Write(string path, string json)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Unity's IL2CPP WebGL runtime does not implement File.Replace; a direct write is the browser path.
                if (Application.platform == RuntimePlatform.WebGLPlayer) { File.WriteAllText(path, json); return; }
                // Writing to a side file first means the old save is swapped out only after the
                // new text has been written.
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, json);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // Failures are only logged; callers are not told that the save was lost.
                Debug.LogWarning("Save failed: " + error.Message);
            }
        }
    }
}
