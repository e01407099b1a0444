/*
 * Holds every setting as a static property that starts at a built-in default, and Load replaces
 * them from an INI file in a PedSelector folder under the app domain's base directory. If the file
 * is missing, Load first writes DefaultIniContent there and then parses that new file like any
 * other. The nested IniParser reads the whole file once into a case-insensitive section and key
 * map, and its typed getters fall back to the value Load passes in, which matches each property
 * initializer. Any exception inside Load is caught and shown as a ticker; properties assigned
 * before the throw keep their new values, and later ones keep what they held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using GTA.UI;
using GTA.Math;
using LemonUI;
using LemonUI.Menus;
using Keys = System.Windows.Forms.Keys;

namespace PedSelector
{
    // =====================================================================
    // Loads PedSelector.ini from the scripts folder at startup.
    // Every configurable value is exposed as a public static property.
    // Pressing ReloadConfigKey while the script is running calls Load()
    // again so changes take effect without restarting the game.
    // =====================================================================
    public static class ScriptConfig
    {
        // ------------------------------------------------------------------
        // Path: <gameroot>\scripts\PedSelector\PedSelector.ini
        // ------------------------------------------------------------------
        private static readonly string IniPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "PedSelector", "PedSelector.ini");

        // ==================================================================
        // [Hotkeys]
        // ==================================================================
        public static Keys OpenMenuKey        { get; private set; } = Keys.L;
        /// <summary>
        /// These defaults equal the fallbacks Load hands to ParseKey, so a blank or unknown key
        /// name gives the same binding as a fresh start.
        /// </summary>
        public static Keys MoveMenuKey        { get; private set; } = Keys.M;
        public static Keys ReloadConfigKey    { get; private set; } = Keys.F5;

        // ==================================================================
        // [Menu]
        // ==================================================================
        public static int   MenuMaxItems      { get; private set; } = 10;
        /// <summary>
        /// Offsets go through GetFloat, which parses with the invariant culture, so the file must
        /// use a dot as decimal separator: "0.5" gives 0.5, while "0,5" fails to parse and leaves
        /// 0.
        /// </summary>
        public static float MenuOffsetX       { get; private set; } = 0f;
        public static float MenuOffsetY       { get; private set; } = 0f;
        public static bool  ShowActivePedInSubtitle { get; private set; } = true;
        // How addon peds are displayed: "AZ" = alphabetical sub-menus (original), "Flat" = single list.
        public static string AddonPedListMode { get; private set; } = "AZ";

        // ==================================================================
        // [Notifications]
        // ==================================================================
        public static bool ShowLoadNotification           { get; private set; } = true;
        public static bool ShowRespawnRestoreNotification  { get; private set; } = true;
        public static bool ShowSaveLoadNotifications       { get; private set; } = true;

        // ==================================================================
        // [PlayerOptions]
        // ==================================================================
        public static bool DefaultGodMode         { get; private set; } = false;
        public static bool DefaultInfiniteStamina { get; private set; } = false;
        public static bool DefaultRagdoll         { get; private set; } = true;

        // ==================================================================
        // [Bodyguard]
        // ==================================================================
        public static float BodyguardFollowDistance      { get; private set; } = 5f;
        public static float BodyguardDefaultHealth       { get; private set; } = 500f;
        public static float BodyguardDamageMultiplier    { get; private set; } = 1.0f;
        /// <summary>
        /// Stored as a fraction, not a percent; a file value of 5 is stored as 5.0, not 0.05.
        /// </summary>
        public static float BodyguardRetreatHealthThreshold { get; private set; } = 0.05f;
        public static int   BodyguardMaxCount            { get; private set; } = 4;
        public static int   BodyguardShopStartingBalance { get; private set; } = 10000;
        public static int   BodyguardTaskInterval        { get; private set; } = 20;

        // ==================================================================
        // [BodyguardAbilities]
        // ==================================================================
        public static float SuperSpeedValue    { get; private set; } = 15f;
        public static float SuperStrengthValue { get; private set; } = 10f;

        // ==================================================================
        // [Spawning]
        // ==================================================================
        public static int   ModelRequestTimeout { get; private set; } = 500;
        public static float SpawnForwardOffset  { get; private set; } = 3f;
        public static float SpawnSideOffset     { get; private set; } = 2f;

        // ==================================================================
        // [Respawn]
        // ==================================================================
        public static int RespawnRestoreDelay { get; private set; } = 180;
        public static int RespawnTimeout      { get; private set; } = 900;

        // ==================================================================
        // [BodyguardRelationships]
        // ==================================================================
        public static bool DefaultHateCops         { get; private set; } = false;
        public static bool DefaultHateGangs        { get; private set; } = false;
        public static bool DefaultHateMerryweather { get; private set; } = false;
        public static bool DefaultHateFIB          { get; private set; } = false;
        public static bool BodyguardUsePlayerRelGroup { get; private set; } = true;

        // ------------------------------------------------------------------
        // Call once at script start (and again on reload).
        // Silently falls back to defaults if the file is missing or broken.
        // ------------------------------------------------------------------
        public static void Load()
        {
            // The try also covers WriteDefaults, so a failure to create the folder or write the
            // file ends up in the catch ticker, and every property keeps its current value.
            try
            {
                if (!File.Exists(IniPath))
                {
                    WriteDefaults();
                    // Parsing goes on straight after the write, so on first run every value comes
                    // from DefaultIniContent, whose numbers match the initializers.
                    GTA.UI.Notification.PostTicker("~y~PedSelector.ini not found — created with defaults.", false, true);
                }

                // A new parser is built on each call, so a reload sees the current file; a key
                // deleted since the last load goes back to its fallback, because every property is
                // reassigned here.
                var ini = new IniParser(IniPath);

                // [Hotkeys]
                OpenMenuKey     = ParseKey(ini.Get("Hotkeys", "OpenMenuKey",  "L"),  Keys.L);
                // Hotkey names go through ParseKey, which also posts a ticker for each name it
                // cannot read.
                MoveMenuKey     = ParseKey(ini.Get("Hotkeys", "MoveMenuKey",  "M"),  Keys.M);
                ReloadConfigKey = ParseKey(ini.Get("Hotkeys", "ReloadConfigKey", "F5"), Keys.F5);

                // [Menu]
                MenuMaxItems            = ini.GetInt  ("Menu", "MaxItems",            10);
                // Load applies no range checks to any number, so MaxItems = 50 is stored as 50
                // even though the file text suggests 1–20, and negative values pass through too.
                MenuOffsetX             = ini.GetFloat("Menu", "OffsetX",             0f);
                MenuOffsetY             = ini.GetFloat("Menu", "OffsetY",             0f);
                ShowActivePedInSubtitle = ini.GetBool ("Menu", "ShowActivePedInSubtitle", true);
                // Only trimmed; any other text, in any letter case, is stored as written and not
                // checked against AZ or Flat.
                AddonPedListMode        = ini.Get     ("Menu", "AddonPedListMode",   "AZ").Trim();

                // [Notifications]
                ShowLoadNotification             = ini.GetBool("Notifications", "ShowLoadNotification",            true);
                ShowRespawnRestoreNotification   = ini.GetBool("Notifications", "ShowRespawnRestoreNotification",  true);
                ShowSaveLoadNotifications        = ini.GetBool("Notifications", "ShowSaveLoadNotifications",       true);

                // [PlayerOptions]
                DefaultGodMode         = ini.GetBool("PlayerOptions", "DefaultGodMode",         false);
                DefaultInfiniteStamina = ini.GetBool("PlayerOptions", "DefaultInfiniteStamina", false);
                DefaultRagdoll         = ini.GetBool("PlayerOptions", "DefaultRagdoll",         true);

                // [Bodyguard]
                BodyguardFollowDistance         = ini.GetFloat("Bodyguard", "FollowDistance",         5f);
                // Keys in the file drop the Bodyguard prefix (FollowDistance feeds
                // BodyguardFollowDistance), so renaming a property does not change the file, but
                // changing the quoted key string does.
                BodyguardDefaultHealth          = ini.GetFloat("Bodyguard", "DefaultHealth",          500f);
                BodyguardDamageMultiplier       = ini.GetFloat("Bodyguard", "DamageMultiplier",       1.0f);
                BodyguardRetreatHealthThreshold = ini.GetFloat("Bodyguard", "RetreatHealthThreshold", 0.05f);
                // GetInt uses int.TryParse, so "4.0" or "4 guards" fails and leaves the fallback
                // 4.
                BodyguardMaxCount               = ini.GetInt  ("Bodyguard", "MaxCount",               4);
                BodyguardShopStartingBalance    = ini.GetInt  ("Bodyguard", "ShopStartingBalance",    10000);
                BodyguardTaskInterval           = ini.GetInt  ("Bodyguard", "TaskInterval",           20);

                // [BodyguardAbilities]
                SuperSpeedValue    = ini.GetFloat("BodyguardAbilities", "SuperSpeedValue",    15f);
                SuperStrengthValue = ini.GetFloat("BodyguardAbilities", "SuperStrengthValue", 10f);

                // [Spawning]
                ModelRequestTimeout = ini.GetInt  ("Spawning", "ModelRequestTimeout", 500);
                SpawnForwardOffset  = ini.GetFloat("Spawning", "SpawnForwardOffset",  3f);
                SpawnSideOffset     = ini.GetFloat("Spawning", "SpawnSideOffset",     2f);

                // [Respawn]
                RespawnRestoreDelay = ini.GetInt("Respawn", "RestoreDelay", 180);
                RespawnTimeout      = ini.GetInt("Respawn", "Timeout",      900);

                // [BodyguardRelationships]
                DefaultHateCops         = ini.GetBool("BodyguardRelationships", "DefaultHateCops",         false);
                DefaultHateGangs        = ini.GetBool("BodyguardRelationships", "DefaultHateGangs",        false);
                DefaultHateMerryweather = ini.GetBool("BodyguardRelationships", "DefaultHateMerryweather", false);
                DefaultHateFIB          = ini.GetBool("BodyguardRelationships", "DefaultHateFIB",          false);
                // The file key UsePlayerRelGroup differs from the property name
                // BodyguardUsePlayerRelGroup.
                BodyguardUsePlayerRelGroup = ini.GetBool("BodyguardRelationships", "UsePlayerRelGroup", true);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, so the ticker does not say which key or
                // line caused the failure.
                GTA.UI.Notification.PostTicker("~r~PedSelector.ini load error: " + ex.Message, false, true);
            }
        }

        // ------------------------------------------------------------------
        // Key name strings that cannot be parsed fall back to the default.
        // ------------------------------------------------------------------
        private static Keys ParseKey(string value, Keys fallback)
        {
            // Blank or missing names return the fallback without any ticker; only text that fails
            // to parse raises the warning below.
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            // Matching ignores case ("f5" gives F5). Enum.TryParse also accepts numeric text and
            // comma-separated names, so those pass without the warning.
            if (Enum.TryParse(value.Trim(), true, out Keys k)) return k;
            // The ticker shows the value as read, before Trim.
            GTA.UI.Notification.PostTicker("~y~PedSelector.ini: unknown key \"" + value + "\", using default.", false, true);
            return fallback;
        }

        // ------------------------------------------------------------------
        // Write a plain-text default PedSelector.ini when the file is absent.
        // Also readable and useful for modders to see all options.
        // ------------------------------------------------------------------
        private static void WriteDefaults()
        {
            // The folder is created first because File.WriteAllText throws if the target directory
            // does not exist.
            string dir = Path.GetDirectoryName(IniPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Called only when File.Exists returned false, so an existing file is never
            // overwritten here. The box-drawing and dash characters appear only in ';' lines,
            // which the parser skips.
            File.WriteAllText(IniPath, DefaultIniContent);
        }

        // ------------------------------------------------------------------
        // Default file content — human-readable so players can modify it
        // without consulting external documentation.
        // ------------------------------------------------------------------
        private static readonly string DefaultIniContent =
@"; ============================================================
;  PedSelector.ini
;  Configuration file for PedSelector by FentaLin
;  Edit any value below and press the ReloadConfigKey in-game
;  (default: F5) to apply changes without restarting the script.
;
;  Key names follow .NET Keys enum — examples:
;    Letters : A, B, L, M, F5
;    Function: F1 – F12
;    Special : Return, Back, Escape, Space, Tab,
;              LShiftKey, LControlKey, LMenu (Alt),
;              NumPad0 – NumPad9, D0 – D9
; ============================================================

; ────────────────────────────────────────────────────────────
; [Hotkeys]  –  Keys used to interact with the script
; ────────────────────────────────────────────────────────────
[Hotkeys]

; Open or close the main PedSelector menu
OpenMenuKey = L

; While the menu is open, enter menu-move mode so you can
; reposition it with the arrow keys
MoveMenuKey = M

; Reload this INI file at runtime without restarting GTA V
ReloadConfigKey = F5


; ────────────────────────────────────────────────────────────
; [Menu]  –  Appearance and layout of the LemonUI menus
; ────────────────────────────────────────────────────────────
[Menu]

; Number of visible items before the menu scrolls (1–20)
MaxItems = 10

; Horizontal pixel offset from the default menu position
OffsetX = 0

; Vertical pixel offset from the default menu position
OffsetY = 0

; Show the active ped model name in the main-menu subtitle
; true / false
ShowActivePedInSubtitle = true

; How addon peds are shown in the Browse menu.
;   AZ   – split into A / B / C … letter sub-menus (original behaviour)
;   Flat – single scrollable list with every ped, no sub-menus
AddonPedListMode = AZ


; ────────────────────────────────────────────────────────────
; [Notifications]  –  Which ticker / subtitle messages appear
; ────────────────────────────────────────────────────────────
[Notifications]

; Show ""PedSelector loaded!"" ticker on script start
ShowLoadNotification = true

; Show a ticker when the player's ped model is restored after
; a death / arrest respawn
ShowRespawnRestoreNotification = true

; Show confirmation subtitles when data is saved or loaded
ShowSaveLoadNotifications = true


; ────────────────────────────────────────────────────────────
; [PlayerOptions]  –  Default states for player toggles
; ────────────────────────────────────────────────────────────
[PlayerOptions]

; Start with god mode active (true / false)
DefaultGodMode = false

; Start with infinite stamina active (true / false)
DefaultInfiniteStamina = false

; Enable ragdoll physics for the player by default (true / false)
DefaultRagdoll = true


; ────────────────────────────────────────────────────────────
; [Bodyguard]  –  Core bodyguard behaviour settings
; ────────────────────────────────────────────────────────────
[Bodyguard]

; Distance (metres) at which a bodyguard tries to stay behind
; the player while following
FollowDistance = 5

; Starting health given to a newly created bodyguard
DefaultHealth = 500

; Weapon damage multiplier applied to all bodyguard weapons
; 1.0 = normal, 2.0 = double damage
DamageMultiplier = 1.0

; Health fraction (0.0–1.0) at which a bodyguard triggers a
; tactical retreat – e.g. 0.05 means retreat at 5 % health
RetreatHealthThreshold = 0.05

; Maximum number of bodyguards that can be active at the same time
MaxCount = 4

; Starting money balance for the in-game bodyguard upgrade shop
ShopStartingBalance = 10000

; How many update ticks between follow-task refreshes.
; Lower values = more responsive but slightly more CPU usage.
TaskInterval = 20


; ────────────────────────────────────────────────────────────
; [BodyguardAbilities]  –  Tuning for special ability classes
; ────────────────────────────────────────────────────────────
[BodyguardAbilities]

; Forward speed (metres / second) for the Super Speed ability
SuperSpeedValue = 15

; Force magnitude used by the Super Strength melee ability
SuperStrengthValue = 10


; ────────────────────────────────────────────────────────────
; [Spawning]  –  NPC and bodyguard spawning behaviour
; ────────────────────────────────────────────────────────────
[Spawning]

; Maximum milliseconds to wait while a ped model is streaming in
ModelRequestTimeout = 500

; How far in front of the player a spawned NPC is placed (metres)
SpawnForwardOffset = 3

; How far to the side of the player a spawned NPC is placed (metres)
SpawnSideOffset = 2


; ────────────────────────────────────────────────────────────
; [Respawn]  –  Ped model restoration after player death
; ────────────────────────────────────────────────────────────
[Respawn]

; Ticks to wait after the player has respawned before the script
; tries to restore their addon ped model (1 tick ≈ 16 ms at 60 fps)
RestoreDelay = 180

; If the restore has not happened within this many ticks, give up
; and reset the state machine to avoid a permanent soft-lock
Timeout = 900


; ────────────────────────────────────────────────────────────
; [BodyguardRelationships]  –  Faction targeting defaults
; These are the DEFAULT values applied when a bodyguard is
; spawned.  You can override them per-guard in the menu.
; Reloading the INI (F5) only affects newly spawned guards.
; ────────────────────────────────────────────────────────────
[BodyguardRelationships]

; Attack cops, SWAT and army peds on sight regardless of
; the player's wanted level  (true / false)
DefaultHateCops = false

; Attack gang-type pedestrians on sight  (true / false)
DefaultHateGangs = false

; Attack Merryweather Security peds on sight  (true / false)
DefaultHateMerryweather = false

; Attack FIB agent peds on sight  (true / false)
DefaultHateFIB = false

; Add bodyguards to the player's own relationship group so
; that game AI treats them as a full companion.
; Setting this to false uses a separate dedicated group.
UsePlayerRelGroup = true
";

        // ------------------------------------------------------------------
        // Minimal INI parser — handles [Section], key=value, and ; # comments.
        // No external dependency needed.
        // ------------------------------------------------------------------
        private sealed class IniParser
        {
            /// <summary>
            /// Outer keys are section names and inner keys are setting names; both use
            /// OrdinalIgnoreCase, so "[menu]" and "maxitems" match the lookups Load makes.
            /// </summary>
            private readonly Dictionary<string, Dictionary<string, string>> _data
                = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// File.ReadAllLines throws if the file vanishes after Load's existence check; the
            /// exception reaches Load's catch.
            /// </summary>
            public IniParser(string path)
            {
                // Pairs that come before the first header are stored under the empty section name,
                // which no Load lookup asks for.
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Comments count only when ';' or '#' is the first character after trimming;
                    // an indented comment line is still skipped.
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;

                    if (line[0] == '[')
                    {
                        int end = line.IndexOf(']');
                        // "[Menu]" gives end = 5 and Substring(1, 4) = "Menu". "[]" (end = 1) and
                        // "[Menu" with no bracket (end = -1) both yield "", so the pairs that
                        // follow go to the empty section until the next header.
                        section = end > 1 ? line.Substring(1, end - 1).Trim() : "";
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    // eq is -1 when there is no '=', and 0 when the line starts with '=' and has
                    // an empty key; both lines are dropped.
                    if (eq <= 0) continue;

                    // The line is split at the first '=' only, so a value may itself contain '='.
                    string key = line.Substring(0, eq).Trim();
                    // Strip trailing inline comment and trim
                    string val = line.Substring(eq + 1).Trim();
                    // Any ';' ends the value, so "L ; open" becomes "L", and a value cannot
                    // contain ';'. '#' is not stripped inline, so "true # on" stays whole and
                    // GetBool returns its fallback.
                    int comment = val.IndexOf(';');
                    if (comment >= 0) val = val.Substring(0, comment).Trim();

                    if (!_data.ContainsKey(section))
                        _data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // A repeated key overwrites the earlier one (last one wins), and a repeated
                    // section header adds to the same inner map instead of replacing it.
                    _data[section][key] = val;
                }
            }

            public string Get(string section, string key, string fallback = "")
            {
                // A missing section and a missing key both lead to the fallback; a key present
                // with an empty value returns "", not the fallback.
                if (_data.TryGetValue(section, out var d) && d.TryGetValue(key, out string v))
                    return v;
                return fallback;
            }

            public int GetInt(string section, string key, int fallback = 0)
            {
                string s = Get(section, key, "");
                // int.TryParse uses the current culture and rejects "", so a missing or empty key
                // gives the fallback, as does "10.5" for MaxItems.
                return int.TryParse(s, out int v) ? v : fallback;
            }

            public float GetFloat(string section, string key, float fallback = 0f)
            {
                string s = Get(section, key, "");
                // NumberStyles.Float allows a sign, a dot decimal point, an exponent and
                // surrounding spaces, but no thousands separators: "1e1" gives 10, "1,000" gives
                // the fallback.
                return float.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : fallback;
            }

            public bool GetBool(string section, string key, bool fallback = false)
            {
                // Lower-casing makes "True", "YES" and "1" all read as true; anything else, such
                // as "on" or an empty value from a missing key, gives the fallback.
                string s = Get(section, key, "").ToLowerInvariant();
                if (s == "true"  || s == "1" || s == "yes") return true;
                if (s == "false" || s == "0" || s == "no")  return false;
                return fallback;
            }
        }
    }
}
