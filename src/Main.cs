/*
 * Builds a main menu whose one Spawn item creates bodyguard peds, and gives each guard its own
 * submenu under that menu. Every menu goes through AddMenu, so it sits both in _menus, for the
 * open key and config reload, and in the pool that steers and shows it. Each tick drops dead or
 * deleted guards, lets the pool handle input, runs each guard's AI and copies its behavior back
 * into its menu. _guards and _behaviorItems share the guard objects, and SpawnBodyguard adds a
 * guard to both in one call, so OnTick can always look up its list item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using LemonUI;
using LemonUI.Menus;

namespace PedSelector
{
    // =====================================================================
    // The script the script hook starts: loads PedSelector.ini, builds the
    // menus, spawns bodyguards and updates them every tick.
    // =====================================================================
    public class Main : Script
    {
        /// <summary>
        /// Every guard is spawned from this one model name.
        /// </summary>
        private static readonly BodyguardPedData GuardPedData = new BodyguardPedData("s_m_m_highsec_01");

        /// <summary>
        /// The keys fill the Loadout list of each guard menu, and each value builds a new loadout
        /// every time one is applied.
        /// </summary>
        private static readonly Dictionary<string, Func<BodyguardLoadout>> Loadouts = new Dictionary<string, Func<BodyguardLoadout>>
        {
            { "Tank", BodyguardLoadout.PresetTank },
            { "Assassin", BodyguardLoadout.PresetAssassin },
            { "Specialist", BodyguardLoadout.PresetSpecialist },
            { "Brawler", BodyguardLoadout.PresetBrawler }
        };

        private readonly ObjectPool _pool = new ObjectPool();
        private readonly NativeMenu _mainMenu = new NativeMenu("PedSelector", "Bodyguards");
        private readonly List<NativeMenu> _menus = new List<NativeMenu>();
        private readonly List<BodyguardPed> _guards = new List<BodyguardPed>();
        /// <summary>
        /// Lets OnTick find each guard's Behavior list item so it can show behavior changes made by
        /// the guard itself.
        /// </summary>
        private readonly Dictionary<BodyguardPed, NativeListItem<BodyguardPed.BehaviorMode>> _behaviorItems = new Dictionary<BodyguardPed, NativeListItem<BodyguardPed.BehaviorMode>>();
        /// <summary>
        /// Only ever grows, so names stay unique after guards die: after guards 1 and 2, a dead
        /// guard 2 does not give its number to the next one, which is "Bodyguard 3".
        /// </summary>
        private int _spawnCount = 0;

        public Main()
        {
            // Must come before any menu is built, because AddMenu reads the menu size and offset
            // from the settings.
            ScriptConfig.Load();

            var spawnItem = new NativeItem("Spawn Bodyguard");
            spawnItem.Activated += (s, e) => SpawnBodyguard();
            _mainMenu.Add(spawnItem);
            AddMenu(_mainMenu);

            Tick += OnTick;
            KeyDown += OnKeyDown;

            if (ScriptConfig.ShowLoadNotification)
                GTA.UI.Notification.PostTicker("PedSelector loaded!", false, true);
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Dead or deleted guards are neither updated nor counted against MaxCount.
            _guards.RemoveAll(g => g.Parent == null || !g.Parent.Exists() || g.Parent.IsDead);

            // The pool runs before the AI, so a menu change made this frame reaches the guard in
            // the same tick.
            _pool.Process();
            foreach (var guard in _guards)
            {
                guard.UpdateAI();
                // The Stealth and Defensive commands set the behavior; the menu shows it.
                _behaviorItems[guard].SelectedItem = guard.CurrentBehavior;
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Compared with the current settings, so a reloaded key works at once.
            if (e.KeyCode == ScriptConfig.OpenMenuKey)
            {
                // Any open menu, including a guard submenu, makes the key close them all; only
                // when none is open does it open the main menu.
                bool anyOpen = _menus.Any(m => m.Visible);
                foreach (var menu in _menus) menu.Visible = false;
                _mainMenu.Visible = !anyOpen;
            }
            else if (e.KeyCode == ScriptConfig.ReloadConfigKey)
            {
                ScriptConfig.Load();
                // Only menu size and offset are reapplied; health, follow distance and hate flags
                // were copied into each guard at spawn, so new values reach only guards spawned
                // later.
                foreach (var menu in _menus) ApplyMenuSettings(menu);
            }
        }

        /// <summary>
        /// Every menu must pass through here, or the open key, config reload and pool would not
        /// reach it.
        /// </summary>
        private void AddMenu(NativeMenu menu)
        {
            ApplyMenuSettings(menu);
            _menus.Add(menu);
            _pool.Add(menu);
        }

        private static void ApplyMenuSettings(NativeMenu menu)
        {
            menu.MaxItems = ScriptConfig.MenuMaxItems;
            menu.Offset = new PointF(ScriptConfig.MenuOffsetX, ScriptConfig.MenuOffsetY);
        }

        private void SpawnBodyguard()
        {
            // Counts only guards still alive at the last tick, because OnTick prunes the list;
            // with a limit of 3 and one guard just killed, a new spawn is allowed after the next
            // tick.
            if (_guards.Count >= ScriptConfig.BodyguardMaxCount)
            {
                GTA.UI.Notification.PostTicker("~r~Bodyguard limit reached (" + ScriptConfig.BodyguardMaxCount + ").", false, true);
                return;
            }

            try
            {
                Ped player = Game.Player.Character;
                var model = new Model(GuardPedData.ModelName);
                // A failed request ends the spawn before any ped exists and before the spawn
                // counter moves.
                if (!model.Request(ScriptConfig.ModelRequestTimeout))
                {
                    GTA.UI.Notification.PostTicker("~r~Could not load model " + GuardPedData.ModelName + ".", false, true);
                    return;
                }

                // X is to the player's right and Y ahead along the player's heading, so a side
                // offset of 1 and a forward offset of 2 put the guard 1 unit right and 2 ahead.
                Vector3 position = player.GetOffsetPosition(new Vector3(ScriptConfig.SpawnSideOffset, ScriptConfig.SpawnForwardOffset, 0f));
                Ped ped = World.CreatePed(model, position, player.Heading);
                model.MarkAsNoLongerNeeded();
                // A null ped ends the spawn without a notification.
                if (ped == null) return;

                var guard = new BodyguardPed(ped, new BodyguardAbility[]
                {
                    new BodyguardSuperSpeed(ped) { Speed = ScriptConfig.SuperSpeedValue },
                    new BodyguardSuperStrength(ped) { Strength = ScriptConfig.SuperStrengthValue }
                });
                // The counter is raised first, so the first guard is "Bodyguard 1".
                guard.CustomName = "Bodyguard " + (++_spawnCount);
                guard.FollowDistance = ScriptConfig.BodyguardFollowDistance;
                // The cast drops the fraction, so a configured 250.9 gives 250 for both values.
                ped.MaxHealth = (int)ScriptConfig.BodyguardDefaultHealth;
                ped.Health = (int)ScriptConfig.BodyguardDefaultHealth;
                guard.WeaponDamageMultiplier = ScriptConfig.BodyguardDamageMultiplier;
                guard.TacticalRetreatHealthThreshold = ScriptConfig.BodyguardRetreatHealthThreshold;
                guard.HateCops = ScriptConfig.DefaultHateCops;
                guard.HateGangs = ScriptConfig.DefaultHateGangs;
                guard.HateMerryweather = ScriptConfig.DefaultHateMerryweather;
                guard.HateFIB = ScriptConfig.DefaultHateFIB;
                guard.UsePlayerRelGroup = ScriptConfig.BodyguardUsePlayerRelGroup;
                guard.ApplyRelationships();

                _guards.Add(guard);
                AddGuardMenu(guard);
            }
            catch { }
        }

        private void AddGuardMenu(BodyguardPed guard)
        {
            var menu = new NativeMenu(guard.CustomName, GuardSubtitle(guard));
            // Each list starts at the guard's current value, and its callback writes the choice
            // straight back into the guard.
            AddList(menu, "Command", guard.CurrentCommand, v => guard.CurrentCommand = v);
            var behavior = AddList(menu, "Behavior", guard.CurrentBehavior, v => guard.CurrentBehavior = v);
            _behaviorItems[guard] = behavior;
            var difficulty = AddList(menu, "Difficulty", guard.CurrentDifficulty, v => guard.CurrentDifficulty = v);

            var loadout = new NativeListItem<string>("Loadout", Loadouts.Keys.ToArray());
            loadout.Activated += (s, e) =>
            {
                // Looks up the builder for the chosen name and calls it, so each application gets
                // a new loadout object.
                guard.ApplyLoadout(Loadouts[loadout.SelectedItem]());
                // A loadout brings its own behavior and difficulty.
                behavior.SelectedItem = guard.CurrentBehavior;
                difficulty.SelectedItem = guard.CurrentDifficulty;
            };
            menu.Add(loadout);

            AddCheckbox(menu, "Hate Cops", guard.HateCops, v => guard.HateCops = v);
            AddCheckbox(menu, "Hate Gangs", guard.HateGangs, v => guard.HateGangs = v);
            AddCheckbox(menu, "Hate Merryweather", guard.HateMerryweather, v => guard.HateMerryweather = v);
            AddCheckbox(menu, "Hate FIB", guard.HateFIB, v => guard.HateFIB = v);

            // Both callbacks replace any earlier ones and rebuild the subtitle, so level and kill
            // count stay current.
            guard.OnLevelUp = level => menu.Subtitle = GuardSubtitle(guard);
            guard.OnKillConfirmed = () => menu.Subtitle = GuardSubtitle(guard);

            _mainMenu.AddSubMenu(menu);
            AddMenu(menu);
        }

        /// <summary>
        /// A level 2 guard with 5 kills gives "Level 2 | Kills 5".
        /// </summary>
        private static string GuardSubtitle(BodyguardPed guard) =>
            "Level " + guard.Level + " | Kills " + guard.KillCount;

        private static NativeListItem<T> AddList<T>(NativeMenu menu, string title, T current, Action<T> set)
        {
            // T must be an enum: its values, in declared order, become the list entries, and any
            // other type fails at the cast.
            var item = new NativeListItem<T>(title, (T[])Enum.GetValues(typeof(T)));
            item.SelectedItem = current;
            // Reads SelectedItem after the change, so set gets the value now shown.
            item.ItemChanged += (s, e) => set(item.SelectedItem);
            menu.Add(item);
            return item;
        }

        private static void AddCheckbox(NativeMenu menu, string title, bool current, Action<bool> set)
        {
            var item = new NativeCheckboxItem(title, current);
            item.CheckboxChanged += (s, e) => set(item.Checked);
            menu.Add(item);
        }
    }
}
