using System;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// Sets the game's code injection flag and lists this plugin under its own
    /// name in the login screen's Installed Mods text.
    /// </summary>
    public static class InjectionFlagHelper
    {
        private const string LoginSceneName = "Login";
        private const string CopyrightTextObjectName = "Copyright Text";

        private static ManualLogSource _logger;
        private static string _modName;
        private static string _modVersion;
        private static TMP_Text _loginText;
        /// <summary>
        /// True only when this helper added the header to the current _loginText, which decides
        /// whether Shutdown removes the header as well.
        /// </summary>
        private static bool _addedHeader;

        public static bool IsInitialized { get; private set; }

        public static void Initialize(BaseUnityPlugin plugin, ManualLogSource logger)
        {
            // Initialize is idempotent. IsInitialized is set before the flag assignment, so a
            // failure there is logged without blocking the rest of setup.
            if (IsInitialized)
            {
                return;
            }

            _logger = logger;
            IsInitialized = true;

            try
            {
                AppStateManager.UsingCodeInjection = true;
                _logger?.LogInfo("Set AppStateManager.UsingCodeInjection = true (built-in standalone injection flag).");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Failed to set AppStateManager.UsingCodeInjection: " + ex.Message);
            }

            BepInPlugin info = plugin?.Info?.Metadata;
            // Falls back to a fixed name and version when the plugin metadata is missing or blank.
            string pluginName = !string.IsNullOrWhiteSpace(info?.Name) ? info.Name.Trim() : "TSTerrainGenerator";
            string pluginVersion = info?.Version != null ? info.Version.ToString() : "1.0.0";

            _modName = pluginName;
            _modVersion = pluginVersion;

            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;

            try
            {
                // If the Login scene is already active, sceneLoaded has already fired for it, so
                // the badge is applied directly.
                if (string.Equals(SceneManager.GetActiveScene().name, LoginSceneName, StringComparison.Ordinal))
                {
                    TryApplyLoginBadge();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Failed to inspect active scene for login badge: " + ex.Message);
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!string.Equals(scene.name, LoginSceneName, StringComparison.Ordinal))
            {
                return;
            }
            TryApplyLoginBadge();
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            if (!string.Equals(scene.name, LoginSceneName, StringComparison.Ordinal))
            {
                return;
            }
            // Once the login scene unloads, its text object is gone, so the reference and header
            // ownership are dropped.
            _loginText = null;
            _addedHeader = false;
        }

        private static void TryApplyLoginBadge()
        {
            try
            {
                TMP_Text[] all = UnityEngine.Object.FindObjectsOfType<TMP_Text>();
                if (all == null)
                {
                    return;
                }

                TMP_Text copyrightText = null;
                for (int i = 0; i < all.Length; i++)
                {
                    TMP_Text candidate = all[i];
                    if (candidate != null && string.Equals(candidate.name, CopyrightTextObjectName, StringComparison.Ordinal))
                    {
                        copyrightText = candidate;
                        break;
                    }
                }
                if (copyrightText == null)
                {
                    return;
                }

                // A different text object means any header added earlier was added elsewhere, so
                // ownership is reset.
                if (_loginText != copyrightText)
                {
                    _loginText = copyrightText;
                    _addedHeader = false;
                }

                string existing = copyrightText.text ?? string.Empty;
                // Repeated calls don't add a second entry, because AppendModEntry reports no
                // change when the name is already listed.
                string updated = LoginModListFormatter.AppendModEntry(existing, _modName, _modVersion, out bool addedHeader, out bool modified);
                if (modified)
                {
                    copyrightText.text = updated;
                    if (addedHeader)
                    {
                        // Ownership is only ever set here, never cleared, so a later call that
                        // changes nothing keeps the header recorded as this helper's.
                        _addedHeader = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Failed to apply login screen mod badge: " + ex.Message);
            }
        }

        public static void Shutdown()
        {
            if (!IsInitialized)
            {
                return;
            }

            // Failures while unhooking or editing the text are ignored, so the state reset at the
            // end still runs.
            try
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
            }
            catch
            {
            }

            try
            {
                if (_loginText != null)
                {
                    string current = _loginText.text;
                    // The header is removed only if this helper added it, and the text is written
                    // back only when it actually changed.
                    string updated = LoginModListFormatter.RemoveModEntry(current, _modName, _modVersion, _addedHeader);
                    if (!string.Equals(current, updated, StringComparison.Ordinal))
                    {
                        _loginText.text = updated;
                    }
                }
            }
            catch
            {
            }

            _loginText = null;
            _addedHeader = false;
            _modName = null;
            _modVersion = null;
            _logger = null;
            IsInitialized = false;
        }
    }
}
