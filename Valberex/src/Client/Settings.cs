/*
 * Keeps client audio, graphics, display and HUD options in PlayerPrefs under one key prefix, loads
 * them once after the first scene loads, and pushes the graphics values into Unity's quality,
 * vSync and frame-rate settings. Each setter stores its values, applies what touches the engine,
 * then flushes PlayerPrefs and raises Changed so listeners can refresh. Key bindings are stored
 * the same way as input control path strings. Actions created through Track are remembered per id,
 * so a later rebind or reset is pushed onto them as a binding override. A rebind moves any other
 * listed action already on the new path onto the old key.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Valberex.Core;

namespace Valberex.Client
{
	/// <summary>Ses ve grafik ayarlari. PlayerPrefs'te saklanir; baslangicta Unity'ye uygulanir.</summary>
	public static class GameSettings
	{
		/// <summary>
		/// FrameLimit stores an index into this table, not a rate; the default index 1 selects 60.
		/// </summary>
		public static readonly int[] FrameLimits = { 30, 60, 120, 0 };
		/// <summary>
		/// These initializers are used until Load runs, and they stay the fallback for any key that
		/// was never stored.
		/// </summary>
		public static float Master { get; private set; } = 0.8f;
		public static float Music { get; private set; } = 0.6f;
		public static float Effects { get; private set; } = 0.8f;
		public static int Quality { get; private set; } = 1;
		public static bool Shadows { get; private set; } = true;
		public static int FrameLimit { get; private set; } = 1;
		public static bool VSync { get; private set; }
		public static bool Fullscreen { get; private set; }
		/// <summary>
		/// When not -1, this is an index into Screen.resolutions.
		/// </summary>
		public static int Resolution { get; private set; } = -1; // -1 = kayitli cozunurluk yok
		/// <summary>Index into GraphicsRules.ViewDistances; the defaults are the High preset's.</summary>
		public static int ViewDistance { get; private set; } = GraphicsRules.Preset(GraphicsRules.High).ViewDistance;
		public static bool IdleSaver { get; private set; } = GraphicsRules.Preset(GraphicsRules.High).IdleSaver;
		public static bool MinimizeToTray { get; private set; } = true;
		public static bool ShowFps { get; private set; }
		public static bool ShowPing { get; private set; }

		/// <summary>
		/// Raised only by the setters after saving; Load does not raise it.
		/// </summary>
		public static event Action Changed;

		private const string Prefix = "valberex.settings.";

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Load()
		{
			// In batch mode the defaults stay in place and no graphics settings are applied.
			if (Application.isBatchMode)
			{
				return;
			}
			Master = PlayerPrefs.GetFloat(Prefix + "master", Master);
			Music = PlayerPrefs.GetFloat(Prefix + "music", Music);
			Effects = PlayerPrefs.GetFloat(Prefix + "effects", Effects);
			Quality = PlayerPrefs.GetInt(Prefix + "quality", Quality);
			// Booleans are stored as 1 or 0 ints; any other stored value reads as false.
			Shadows = PlayerPrefs.GetInt(Prefix + "shadows", Shadows ? 1 : 0) == 1;
			FrameLimit = PlayerPrefs.GetInt(Prefix + "fps", FrameLimit);
			VSync = PlayerPrefs.GetInt(Prefix + "vsync", 0) == 1;
			// Without a stored value, the setting starts from the window's current fullscreen
			// state.
			Fullscreen = PlayerPrefs.GetInt(Prefix + "fullscreen", Screen.fullScreen ? 1 : 0) == 1;
			// Load applies graphics only, so a stored resolution takes effect only when SetDisplay
			// calls ApplyDisplay.
			Resolution = PlayerPrefs.GetInt(Prefix + "resolution", -1);
			ViewDistance = PlayerPrefs.GetInt(Prefix + "viewDistance", ViewDistance);
			IdleSaver = PlayerPrefs.GetInt(Prefix + "idleSaver", IdleSaver ? 1 : 0) == 1;
			MinimizeToTray = PlayerPrefs.GetInt(Prefix + "minimizeToTray", MinimizeToTray ? 1 : 0) == 1;
			ShowFps = PlayerPrefs.GetInt(Prefix + "showFps", 0) == 1;
			ShowPing = PlayerPrefs.GetInt(Prefix + "showPing", 0) == 1;
			ApplyGraphics();
		}

		public static void SetVolumes(float master, float music, float effects)
		{
			// Each volume is clamped to 0..1, so 1.4 is stored as 1. Nothing is sent to audio
			// here; listeners pick it up through Changed.
			Master = Mathf.Clamp01(master);
			Music = Mathf.Clamp01(music);
			Effects = Mathf.Clamp01(effects);
			PlayerPrefs.SetFloat(Prefix + "master", Master);
			PlayerPrefs.SetFloat(Prefix + "music", Music);
			PlayerPrefs.SetFloat(Prefix + "effects", Effects);
			Save();
		}

		public static void SetGraphics(int quality, bool shadows, int frameLimit, bool vsync)
		{
			// Quality is limited to the configured quality levels, and FrameLimit to 0..3 for the
			// four-entry table.
			Quality = Mathf.Clamp(quality, 0, QualitySettings.names.Length - 1);
			Shadows = shadows;
			FrameLimit = Mathf.Clamp(frameLimit, 0, FrameLimits.Length - 1);
			VSync = vsync;
			PlayerPrefs.SetInt(Prefix + "quality", Quality);
			PlayerPrefs.SetInt(Prefix + "shadows", Shadows ? 1 : 0);
			PlayerPrefs.SetInt(Prefix + "fps", FrameLimit);
			PlayerPrefs.SetInt(Prefix + "vsync", VSync ? 1 : 0);
			// Applying before Save means Changed listeners see the engine already updated.
			ApplyGraphics();
			Save();
		}

		/// <summary>Pencere modu (fullscreen/windowed) + cozunurluk. resolution = -1 ise
		/// cozunurluk degismez, yalniz mod degisir.</summary>
		public static void SetDisplay(bool fullscreen, int resolution)
		{
			Fullscreen = fullscreen;
			Resolution = resolution;
			PlayerPrefs.SetInt(Prefix + "fullscreen", Fullscreen ? 1 : 0);
			PlayerPrefs.SetInt(Prefix + "resolution", Resolution);
			ApplyDisplay();
			Save();
		}

		public static void ApplyGraphics()
		{
			// The level is switched only when it differs, and the true argument also applies
			// expensive changes.
			if (QualitySettings.GetQualityLevel() != Quality)
			{
				QualitySettings.SetQualityLevel(Quality, true);
			}
			// Shadows are set after the level switch so the level's own shadow setting does not
			// replace the player's choice.
			QualitySettings.shadows = Shadows ? ShadowQuality.All : ShadowQuality.Disable;
			ApplyFramePacing();
		}

		/// <summary>VSync and the frame cap for the current screen: a cap below its refresh rate
		/// turns vSync off so the cap holds; a target of -1 means uncapped or paced by vSync.</summary>
		public static void ApplyFramePacing()
		{
			// The current screen's refresh rate goes in with the vSync flag and the cap from the
			// table; GraphicsRules returns both values that are applied below.
			GraphicsRules.FramePacing(VSync, FrameLimits[FrameLimit], Screen.currentResolution.refreshRateRatio.value,
				out int vSyncCount, out int targetFps);
			QualitySettings.vSyncCount = vSyncCount;
			Application.targetFrameRate = targetFps;
		}

		/// <summary>
		/// Last refresh rate seen by TickStability; it starts at 0, so the first tick always
		/// records a value.
		/// </summary>
		private static double _refresh;

		/// <summary>Called every frame. When the window moves to a screen with another refresh
		/// rate, the frame pacing is worked out again so the cap stays steady; a throttled or idle
		/// game keeps its lower rate.</summary>
		public static void TickStability()
		{
			double refresh = Screen.currentResolution.refreshRateRatio.value;
			if (refresh == _refresh) return;
			_refresh = refresh;
			// When the window is unfocused or the game is idle, the new rate is only recorded, and
			// pacing is not reapplied for it later.
			if (Application.isFocused && !PowerSaver.Idle) ApplyFramePacing();
		}

		private static void ApplyDisplay()
		{
			Resolution[] all = Screen.resolutions;
			// Fullscreen here is the FullScreenWindow mode, not exclusive fullscreen.
			FullScreenMode mode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
			// The saved index is checked against the current resolution list. -1 or an index past
			// its end changes only the mode.
			if (Resolution >= 0 && Resolution < all.Length)
			{
				// Kayitli cozunurlukte kal; pencere/tam ekran dugmesi yalniz modu degistirir.
				Screen.SetResolution(all[Resolution].width, all[Resolution].height, mode);
			}
			else
			{
				Screen.fullScreenMode = mode;
			}
		}

		private static void Save()
		{
			// Flushes to disk before notifying, so a listener never sees unsaved values.
			PlayerPrefs.Save();
			Changed?.Invoke();
		}
	}

	/// <summary>Tus atamalari. PlayerPrefs'te yol olarak saklanir (orn. "&lt;Keyboard&gt;/z"),
	/// kaydedilen her InputAction'a override olarak uygulanir.</summary>
	public static class Keybinds
	{
		private const string Prefix = "valberex.key.";

		// id -> (etiket, varsayilan yol).
		public static readonly (string id, string label, string defaultPath)[] All =
		{
			(SelectNearest, "Hedef seç", "<Keyboard>/z"),
			(SelectNpc, "NPC seç", "<Keyboard>/b"),
			(Attack, "Saldır", "<Keyboard>/r"),
			(Inventory, "Envanter", "<Keyboard>/i"),
			(Skills, "Skiller", "<Keyboard>/k"),
			(Clan, "Klan", "<Keyboard>/l"),
			(Map, "Harita", "<Keyboard>/m"),
			(Dungeon, "Zindan", "<Keyboard>/g")
		};

		public const string SelectNearest = "select_nearest";
		public const string SelectNpc = "select_npc";
		public const string Attack = "attack";
		public const string Inventory = "inventory";
		public const string Skills = "skills";
		public const string Clan = "clan";
		public const string Map = "map";
		public const string Dungeon = "dungeon";

		public static event Action Changed;

		/// <summary>
		/// Only ids listed in All are looked up; an unknown id gets an empty path without reading
		/// PlayerPrefs.
		/// </summary>
		public static string Path(string id)
		{
			foreach ((string optionId, string _, string defaultPath) in All)
			{
				if (optionId == id)
				{
					return PlayerPrefs.GetString(Prefix + id, defaultPath);
				}
			}
			return "";
		}

		public static string Display(string id)
		{
			// For example "<Keyboard>/z" is shown without its device and upper-cased, as Z.
			return InputControlPath.ToHumanReadableString(Path(id), InputControlPath.HumanReadableStringOptions.OmitDevice).ToUpperInvariant();
		}

		/// <summary>
		/// Per id, every action made by Track that has not been untracked; Store overrides each of
		/// them.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<InputAction>> _tracked =
			new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<InputAction>>();

		private static void Store(string id, string path)
		{
			// No PlayerPrefs.Save here; Set and ResetAll save once after all their writes.
			PlayerPrefs.SetString(Prefix + id, path);
			if (!_tracked.TryGetValue(id, out System.Collections.Generic.List<InputAction> actions))
			{
				return;
			}
			foreach (InputAction action in actions)
			{
				if (action != null)
				{
					// Index 0 is the single binding the action was built with in Track.
					action.ApplyBindingOverride(0, path);
				}
			}
		}

		/// <summary>Verilen eylem icin kayitli tusa bagli yeni bir InputAction olusturur ve kaydeder;
		/// tus degisince bu eyleme override uygulanir.</summary>
		public static InputAction Track(string id)
		{
			// The new action starts on the key stored now; later changes arrive through Store.
			InputAction action = new InputAction(id, binding: Path(id));
			if (!_tracked.TryGetValue(id, out System.Collections.Generic.List<InputAction> actions))
			{
				_tracked[id] = actions = new System.Collections.Generic.List<InputAction>();
			}
			// Null entries are dropped before adding, so the list does not keep them.
			actions.RemoveAll(a => a == null);
			actions.Add(action);
			return action;
		}

		public static void Untrack(InputAction action)
		{
			foreach (System.Collections.Generic.List<InputAction> actions in _tracked.Values)
			{
				// Removes the action from every id's list; the action itself is left as it is.
				actions.Remove(action);
			}
		}

		/// <summary>Bir eylem icin yeni tus. Baska bir eylemde kullaniliyorsa onunla takas eder
		/// (iki eylem ayni tusa baglanmaz).</summary>
		public static void Set(string id, string path)
		{
			// The old path is read before any write so a displaced action receives it. Example:
			// Set(Attack, "<Keyboard>/i") gives Inventory "<Keyboard>/r" and Attack
			// "<Keyboard>/i".
			string previous = Path(id);
			foreach ((string otherId, string _, string _) in All)
			{
				if (otherId != id && Path(otherId) == path)
				{
					Store(otherId, previous);
				}
			}
			Store(id, path);
			PlayerPrefs.Save();
			Changed?.Invoke();
		}

		public static void ResetAll()
		{
			// Writes every default path and overrides all tracked actions with it.
			foreach ((string id, string _, string defaultPath) in All)
			{
				Store(id, defaultPath);
			}
			PlayerPrefs.Save();
			Changed?.Invoke();
		}
	}
}
