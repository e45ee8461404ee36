/*
 * The BepInEx plug-in that starts the terrain generator. Awake reads the dock side from the
 * BepInEx config and the settings (language included) from their JSON file in the config folder,
 * makes the paint overlay and tab icon, builds the FloatingWindowHost and sets the injection flag.
 * SaveSettings writes the whole settings object back to that file. Update runs queued main-thread
 * work, keeps the tab mounted while a board's GUIManager exists, routes Escape to the host and
 * pastes pending chunks through TaleSpireTerrainBridge.Tick. OnDestroy shuts the host, the
 * bridge and the flag helper down.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using TSTerrainGenerator.Core;
using UnityEngine;

namespace TSTerrainGenerator.TaleSpire
{
    [BepInPlugin("com.tsterraingenerator.plugin", "TSTerrainGenerator", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private static readonly ConcurrentQueue<Action> MainThreadQueue = new ConcurrentQueue<Action>();

        private ConfigEntry<DockSide> _dockSide;
        private TerrainGenSettings _settings;
        private FloatingWindowHost _host;
        private string _settingsPath;

        /// <summary>Runs the action on the next Update, on the main thread.</summary>
        public static void EnqueueMainThread(Action action)
        {
            if (action != null)
                MainThreadQueue.Enqueue(action);
        }

        private void Awake()
        {
            _dockSide = Config.Bind("UI", "DockSide", DockSide.Right, "Border container that holds the Terrain Generator tab.");
            _settingsPath = Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".json");
            _settings = new TerrainGenSettings();
            if (File.Exists(_settingsPath))
                JsonConvert.PopulateObject(File.ReadAllText(_settingsPath), _settings);
            _settings.ClampAndValidate();
            Loc.Current = _settings.Language;
            var overlay = new TerrainPaintOverlay(_settings.GridWidth2x2, _settings.GridDepth2x2);
            _host = new FloatingWindowHost(_settings, overlay, FloatingWindowHost.CreateTerrainDockIconSprite(), Logger,
                () => _dockSide.Value, SaveSettings, ToggleLanguage);
            InjectionFlagHelper.Initialize(this, Logger);
            Logger.LogInfo("Terrain Generator loaded.");
        }

        private void SaveSettings()
        {
            File.WriteAllText(_settingsPath, JsonConvert.SerializeObject(_settings, Formatting.Indented));
        }

        private void ToggleLanguage()
        {
            Loc.Current = Loc.IsEn ? UiLanguage.Russian : UiLanguage.English;
            _settings.Language = Loc.Current;
            SaveSettings();
            _host.RefreshLanguage();
        }

        private void Update()
        {
            while (MainThreadQueue.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception ex) { Logger.LogError($"Main-thread task failed: {ex}"); }
            }

            if (GUIManager.HasInstance)
                _host.EnsureMounted();
            if (Input.GetKeyDown(KeyCode.Escape))
                _host.HandleEscape();
            TaleSpireTerrainBridge.Tick(Logger);
        }

        private void OnDestroy()
        {
            _host?.Shutdown();
            TaleSpireTerrainBridge.Shutdown();
            InjectionFlagHelper.Shutdown();
        }
    }
}
