/*
 * Drives one AI bodyguard ped alongside the player. The constructor sets class bonuses, weapons,
 * combat attributes and health on the wrapped ped, and UpdateAI is meant to be called once per
 * game tick. After a 45-tick start delay, each call runs abilities and bookkeeping: armor regen,
 * injury recovery, kill tracking and callouts. At most once per task interval it then chooses a
 * single engine task from the squad command, the best threat found by FindBestThreat and the
 * player's vehicle state. The helpers share tick counters, the stored target and _lastState, which
 * feeds voice lines and the vehicle-entry retry.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;

namespace PedSelector
{
    /// <summary>
    /// Stats, meters and callbacks are public so other code can read and change them. The private
    /// fields below hold per-tick timing and targeting state that UpdateAI and its helpers keep.
    /// </summary>
    public class BodyguardPed
    {
        /// <summary>
        /// Chooses how ExecuteAdvancedCombat engages. Defensive keeps distance, Stealth flanks when
        /// it lacks line of sight, and Aggressive and Assault fight directly and skip tactical
        /// retreat. Passive only keeps UpdateAI's default command path from starting a fight.
        /// </summary>
        public enum BehaviorMode
        {
            Aggressive,
            Defensive,
            Stealth,
            Passive,
            Assault
        }

        /// <summary>
        /// Squad order checked first on each task pass of UpdateAI. Hold, Stealth and Attack have
        /// their own branches. Defensive forces the Defensive behavior and Spread draws a side
        /// offset, and then both share the default threat-or-follow path with Follow.
        /// </summary>
        public enum CommandMode
        {
            Follow,
            Attack,
            Defensive,
            Spread,
            Stealth,
            Hold
        }

        /// <summary>
        /// Sets the threat search radius in FindBestThreat (80, 110, 140 and 180 m from Easy to
        /// Elite) and shifts the task interval in GetTaskInterval.
        /// </summary>
        public enum Difficulty
        {
            Easy,
            Normal,
            Hard,
            Elite
        }

        /// <summary>
        /// Kind of the last task issued, kept in _lastState. It picks the voice line set and lets
        /// HandleVehicleFollow count consecutive entry attempts. Entering is left only when another
        /// helper writes a different state.
        /// </summary>
        private enum GuardState
        {
            Idle,
            Following,
            Entering,
            InVehicle,
            Fighting,
            Retreating
        }

        /// <summary>
        /// One generator shared by every instance, used for voice lines, flank side, side-step side
        /// and spread side.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// UpdateVoiceCallouts picks a set by index: 0 while Fighting, 1 while Retreating, 2 for
        /// every other state. The tilde codes are inline formatting tags for the notification
        /// ticker.
        /// </summary>
        private static readonly string[][] VoiceLines = new string[][]
        {
            new string[] { "Contact! Engaging!", "Target spotted!", "Moving in!", "Suppressing target!", "I've got them!", "Covering you!", "Enemy in sight!", "Taking the shot!" },
            new string[] { "~r~Falling back!", "~r~Need to reposition!", "~r~Heavy fire!", "~r~Regrouping!" },
            new string[] { "~w~Right behind you.", "~w~Area looks clear.", "~w~Moving with you.", "~w~Holding formation." }
        };

        /// <summary>
        /// The engine ped this wrapper controls, set once in the constructor. Its handle is what
        /// every native call acts on.
        /// </summary>
        public GTA.Ped Parent { get; }
        /// <summary>
        /// Null when Parent is null, otherwise whatever blip the engine has attached to the ped.
        /// </summary>
        public GTA.Blip CurrentBlip => Parent != null ? Parent.AttachedBlip : null;

        /// <summary>
        /// The Brawler class bonus multiplies it by 1.2 and each level-up adds 0.03. ApplyLoadout
        /// replaces it outright with the loadout's DamageMultiplier.
        /// </summary>
        public float WeaponDamageMultiplier { get; set; } = 1.0f;
        public BehaviorMode CurrentBehavior { get; set; } = BehaviorMode.Aggressive;
        public Difficulty CurrentDifficulty { get; set; } = Difficulty.Normal;
        public string CustomName { get; set; } = "Bodyguard";
        /// <summary>
        /// Metres from the player that FollowPlayer treats as close enough to stand still. The
        /// bands 4 m and 15 m beyond it raise the follow speed. The Stealth command lifts it to at
        /// least 2.5.
        /// </summary>
        public float FollowDistance { get; set; } = 4.0f;

        /// <summary>
        /// Each confirmed kill adds 3, capped at 100. BondLevel and MoraleMeter follow the same
        /// pattern with 2 and 1.5.
        /// </summary>
        public float LoyaltyMeter { get; set; } = 50.0f;
        public int ExperiencePoints { get; set; } = 0;
        /// <summary>
        /// A level-up needs Level × 200 total ExperiencePoints. XP only grows here, so the
        /// thresholds are cumulative: 200 for level 2, then 400 for level 3.
        /// </summary>
        public int Level { get; set; } = 1;
        /// <summary>
        /// These multipliers start at 1.0, InitializeClassBonuses scales them by class, and each
        /// level-up adds to them. ReactionTimeMultiplier shortens the task interval,
        /// AccuracyMultiplier scales accuracy in ApplyBaseStats, and DurabilityMultiplier scales
        /// max health.
        /// </summary>
        public float ReactionTimeMultiplier { get; set; } = 1.0f;
        public float AccuracyMultiplier { get; set; } = 1.0f;
        public float DurabilityMultiplier { get; set; } = 1.0f;
        /// <summary>
        /// Raised by UpdateKillTracking for the target stored by UpdateAI's default path. The
        /// Rookie and Killer achievements compare it.
        /// </summary>
        public int KillCount { get; set; } = 0;

        // Tactical retreat flag — set when health drops low in combat
        public bool IsTacticalRetreating { get; set; } = false;
        // Retreat threshold: only retreat when this low
        public float TacticalRetreatHealthThreshold { get; set; } = 0.20f;

        // Advanced stats
        public int TotalDamageDealt { get; set; } = 0;
        /// <summary>
        /// CheckAchievements compares HeadshotCount, AccuracyPercentage and CombatSessionsWon
        /// against unlock values. AccuracyPercentage is checked against 80, so it is read on a 0 to
        /// 100 scale.
        /// </summary>
        public int TotalDamageTaken { get; set; } = 0;
        public int HeadshotCount { get; set; } = 0;
        public float AccuracyPercentage { get; set; } = 0f;
        public int ShotsFired { get; set; } = 0;
        public int ShotsHit { get; set; } = 0;
        public int CombatSessionsWon { get; set; } = 0;
        public int DeathCount { get; set; } = 0;

        // Class, armor, perks and loadouts
        public BodyguardClass CurrentClass { get; set; } = BodyguardClass.Tank;
        /// <summary>
        /// GetMaxArmor turns this into the armor value that sets starting armor and caps
        /// regeneration.
        /// </summary>
        public ArmorTier CurrentArmor { get; set; } = ArmorTier.Medium;
        /// <summary>
        /// InitializePerks fills this from the class at construction. ApplyLoadout changes the
        /// class without rebuilding it.
        /// </summary>
        public List<BodyguardPerk> UnlockedPerks { get; set; } = new List<BodyguardPerk>();
        public List<BodyguardLoadout> SavedLoadouts { get; set; } = new List<BodyguardLoadout>();
        /// <summary>
        /// Null until ApplyLoadout runs. While it is null, weapons come from WeaponTier and
        /// UpdateWeaponTierEquip keeps handing out the tier primary. Once set, the slot resolvers
        /// return the loadout's weapons directly.
        /// </summary>
        public BodyguardLoadout CurrentLoadout { get; set; } = null;
        public float MoraleMeter { get; set; } = 50.0f;
        public float BondLevel { get; set; } = 0.0f;
        public string Personality { get; set; } = "Neutral";
        /// <summary>
        /// Stamped with local time whenever UpdateAI's default path finds a threat.
        /// </summary>
        public DateTime LastCombatTime { get; set; } = DateTime.Now;
        public int MissionsCompleted { get; set; } = 0;

        // Injuries & Recovery
        public bool HasInjury { get; set; } = false;
        /// <summary>
        /// HasInjury is set by UpdatePedDurability below 35% health and cleared by UpdateRecovery
        /// once RecoveryTicks reaches RecoveryNeeded.
        /// </summary>
        public string InjuryType { get; set; } = "None";
        public int RecoveryTicks { get; set; } = 0;
        public int RecoveryNeeded { get; set; } = 0;

        // Weapon tiering
        public int WeaponTier { get; set; } = 1;
        /// <summary>
        /// WeaponTier picks the primary through GetPrimaryForTier. AddUnlockedWeapon keeps this
        /// list free of duplicates, and its order matters because the slot resolvers return the
        /// first entry of each category.
        /// </summary>
        public List<WeaponHash> UnlockedWeapons { get; set; } = new List<WeaponHash>();

        // Achievements
        public List<BodyguardAchievement> Achievements { get; set; } = new List<BodyguardAchievement>();

        // Total play time
        public int TotalPlayTime { get; set; } = 0;

        // Rivalry
        public BodyguardPed RivalBodyguard { get; set; } = null;
        /// <summary>
        /// The callout most recently chosen by UpdateVoiceCallouts.
        /// </summary>
        public string LastDialogue { get; set; } = "";

        // Home base tracking (fixed position only)
        public Vector3 HomeBaseLocation { get; set; } = Vector3.Zero;

        // Detailed hostility preferences only
        public bool HateCops { get; set; } = false;
        /// <summary>
        /// Each flag makes FindBestThreat treat peds of that kind as hostile even when they are not
        /// attacking. Hated cops count within 120 m of the player, gang PedTypes within 100 m, and
        /// Merryweather or FIB model names within 120 m.
        /// </summary>
        public bool HateGangs { get; set; } = false;
        public bool HateMerryweather { get; set; } = false;
        public bool HateFIB { get; set; } = false;

        // Relationship group: false = own group, true = player's group (default)
        public bool UsePlayerRelGroup { get; set; } = true;

        // Kill confirm callback
        public Action OnKillConfirmed { get; set; } = null;
        // Level-up callback so the UI can refresh in real-time
        public Action<int> OnLevelUp { get; set; } = null;

        // AI aggression slider
        public float AIAggressionSlider { get; set; } = 0.75f;
        public float AICautionSlider { get; set; } = 0.35f;

        // Squad command mode
        public CommandMode CurrentCommand { get; set; } = CommandMode.Follow;
        /// <summary>
        /// Offset passed to TaskFollowToOffset when following or retreating. The Spread command
        /// overwrites it on each task pass with a random side. GetProtectPosition falls back to it
        /// when enemy and player share a spot.
        /// </summary>
        public Vector3 FormationOffset { get; set; } = Vector3.Zero;

        /// <summary>
        /// Counts UpdateAI calls after the start delay. Every interval check below compares against
        /// it.
        /// </summary>
        private int _tickCounter = 0;
        /// <summary>
        /// Starts far below zero so the first counted tick passes the interval check and issues a
        /// task at once.
        /// </summary>
        private int _lastTaskTick = -999;
        private int _lastVoiceLineTick = 0;
        /// <summary>
        /// Starts at 0, so kill tracking stays idle for the first 80 counted ticks as well as after
        /// each kill.
        /// </summary>
        private int _lastKillTick = 0;
        private int _lastStatTick = 0;
        /// <summary>
        /// Number of UpdateAI calls skipped entirely after construction before any logic runs.
        /// </summary>
        private int _initDelay = 45;
        /// <summary>
        /// Only the default command path in UpdateAI stores a target here. Attack, Hold and Stealth
        /// commands fight without it, so UpdateKillTracking does not count their kills.
        /// </summary>
        private Ped _currentTargetEnemy = null;
        /// <summary>
        /// 0 means no health has been sampled yet for the current target.
        /// </summary>
        private int _lastTargetHealth = 0;
        private GuardState _lastState = GuardState.Idle;
        /// <summary>
        /// After this many consecutive enter-vehicle tasks, HandleVehicleFollow warps the guard
        /// into the seat.
        /// </summary>
        private const int MAX_ENTER_ATTEMPTS = 5;
        /// <summary>
        /// Beyond this distance from the player's vehicle, the guard runs toward it instead of
        /// trying to enter.
        /// </summary>
        private const float MAX_ENTER_DIST = 25f;
        /// <summary>
        /// Ticks between callouts.
        /// </summary>
        private const int VOICE_LINE_INTERVAL = 260;
        /// <summary>
        /// Ticks after a confirmed kill before UpdateKillTracking samples health again.
        /// </summary>
        private const int KILL_COOLDOWN = 80;
        private int _enterAttempts = 0;
        private int _enterStartTick = 0;
        /// <summary>
        /// Updated on every counted tick by RunAbilities. The constructor turns null into an empty
        /// array.
        /// </summary>
        private readonly BodyguardAbility[] _abilities;

        /// <summary>
        /// The call order matters. Class bonuses must set DurabilityMultiplier before
        /// ApplyBaseStats scales health, and ApplyCombatAttributes reads CurrentClass. Both
        /// CurrentClass and CurrentLoadout still hold their defaults here, so a new guard gets Tank
        /// perks, Tank bonuses and tier-1 weapons, giving 250 × 1.6 = 400 health, accuracy 65 and
        /// 100 armor. Relationships are not set up here: ApplyRelationships has to be called
        /// separately.
        /// </summary>
        public BodyguardPed(GTA.Ped ped, BodyguardAbility[] abilities)
        {
            Parent = ped;
            _abilities = abilities ?? new BodyguardAbility[0];
            InitializePerks();
            InitializeAchievements();
            InitializeWeapons();
            InitializeClassBonuses();
            ApplyCombatAttributes();
            ApplyBaseStats();
        }

        /// <summary>
        /// Puts the guard either into the player's relationship group or into a new per-ped group
        /// tied to the player's group in both directions and to itself. It then joins the player's
        /// ped group and clears IsEnemy. The outer catch swallows any error, so a failure partway
        /// leaves the earlier steps applied.
        /// </summary>
        public void ApplyRelationships()
        {
            if (Parent == null || !Parent.Exists()) return;
            try
            {
                int playerGroup = Game.Player.Character.RelationshipGroup.Hash;
                if (UsePlayerRelGroup)
                {
                    // Same group as player — engine never treats as enemy
                    Parent.RelationshipGroup = Game.Player.Character.RelationshipGroup;
                    // Explicitly set companion both directions
                    Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS,
                        0, playerGroup, playerGroup);
                }
                else
                {
                    // The name includes the ped handle, so each guard that uses its own group gets
                    // a distinct one. The three calls pass the same relationship value as the
                    // player branch.
                    var rel = World.AddRelationshipGroup("BODYGUARD_" + Parent.Handle);
                    Parent.RelationshipGroup = rel;
                    Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, rel.Hash, playerGroup);
                    Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, playerGroup, rel.Hash);
                    Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, rel.Hash, rel.Hash);
                }
                // Add to the player's group and make sure the ped-level IS_ENEMY flag is false
                try {
                    // This has its own try so that a failure joining the player's group still lets
                    // IsEnemy be cleared below.
                    int playerIdx = Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player.Handle);
                    Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, Parent.Handle, playerIdx);
                } catch { }
                Parent.IsEnemy = false;
            }
            catch { }
        }

        /// <summary>
        /// Alias for UpdateAI. Abilities run inside it through RunAbilities.
        /// </summary>
        public void UpdateAbilities()
        {
            UpdateAI();
        }

        /// <summary>
        /// Per-tick driver. Upkeep helpers run on every counted tick, while the task choice below
        /// is throttled by GetTaskInterval so engine tasks are not reissued each frame. Upkeep runs
        /// before the player check, so armor regen, recovery and kill tracking go on even while the
        /// player is dead or missing.
        /// </summary>
        public void UpdateAI()
        {
            if (Parent == null || !Parent.Exists() || Parent.IsDead) return;
            // The delay counts down before _tickCounter starts, so the first 45 calls do nothing
            // at all.
            if (_initDelay > 0) { _initDelay--; return; }

            _tickCounter++;
            TotalPlayTime++;

            RunAbilities();
            UpdateArmorRegen();
            UpdateRecovery();
            UpdateKillTracking();
            UpdateWeaponTierEquip();
            UpdateVoiceCallouts();
            UpdatePedDurability();

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead) return;

            // With the constructor's Tank bonus the interval is 35, so a fresh task is chosen
            // about every 35 calls.
            int taskInterval = GetTaskInterval();
            if (_tickCounter - _lastTaskTick < taskInterval) return;
            _lastTaskTick = _tickCounter;

            // Hold and Stealth return before the behavior checks below, so Passive behavior does
            // not stop them from fighting.
            if (CurrentCommand == CommandMode.Hold)
            {
                HoldPosition(player);
                return;
            }

            if (CurrentCommand == CommandMode.Stealth)
            {
                HandleStealth(player);
                return;
            }

            if (CurrentCommand == CommandMode.Attack)
            {
                // Attack falls back to following, into the player's vehicle too, when there is no
                // threat. It bypasses Passive behavior and the vehicle exit.
                Ped cmdEnemy = FindBestThreat(player);
                // The retreat check inside ExecuteAdvancedCombat still applies here.
                if (cmdEnemy != null)
                {
                    ExecuteAdvancedCombat(player, cmdEnemy);
                    return;
                }
                if (player.IsInVehicle()) HandleVehicleFollow(player);
                else FollowPlayer(player);
                return;
            }

            // This overwrites CurrentBehavior on every task pass, so the Defensive command wins
            // over any other behavior. A Stealth behavior left by the Stealth command stays after
            // switching to Follow, since nothing else in this class resets it apart from this line
            // and ApplyLoadout.
            if (CurrentCommand == CommandMode.Defensive)
                CurrentBehavior = BehaviorMode.Defensive;
            // A new random side is drawn here on each pass and FollowPlayer draws again, so the
            // guard can switch sides between passes.
            if (CurrentCommand == CommandMode.Spread)
                FormationOffset = GetSpreadOffset();

            Ped enemy = FindBestThreat(player);
            // With Passive behavior the guard falls through to the follow branches even when a
            // threat is in range.
            if (enemy != null && enemy.Exists() && !enemy.IsDead
                && CurrentBehavior != BehaviorMode.Passive)
            {
                // COMBAT ON SIGHT
                LastCombatTime = DateTime.Now;
                _currentTargetEnemy = enemy;
                // Getting out uses up this pass, and combat starts on a later pass once the guard
                // is on foot. With Stealth behavior the guard stays seated and combat tasks are
                // issued from the vehicle.
                if (Parent.IsInVehicle() && CurrentBehavior != BehaviorMode.Stealth)
                {
                    LeaveVehicle();
                }
                else
                {
                    ExecuteAdvancedCombat(player, enemy);
                }
            }
            else if (IsTacticalRetreating)
            {
                // IsTacticalRetreating is refreshed only inside ExecuteAdvancedCombat. After a
                // fight it keeps its last value, and the guard keeps following until the next
                // combat pass re-evaluates it.
                FollowPlayer(player);
            }
            else if (player.IsInVehicle())
            {
                HandleVehicleFollow(player);
            }
            else
            {
                // Reset while on foot, so a later vehicle entry counts its attempts from zero.
                _enterAttempts = 0;
                FollowPlayer(player);
            }
        }

        /// <summary>
        /// Adds one perk for the current class. It is called only from the constructor, so the list
        /// reflects the starting class.
        /// </summary>
        private void InitializePerks()
        {
            switch (CurrentClass)
            {
                case BodyguardClass.Tank:
                    UnlockedPerks.Add(new BodyguardPerk("Iron Skin", "Reduces damage taken by 20%") { HealthBonus = 0.20f });
                    break;
                case BodyguardClass.Assassin:
                    UnlockedPerks.Add(new BodyguardPerk("Quick Draw", "10% faster reactions") { SpeedBonus = 0.10f });
                    break;
                case BodyguardClass.Support:
                    UnlockedPerks.Add(new BodyguardPerk("Field Medic", "Improved survivability") { HealthBonus = 0.10f });
                    break;
                case BodyguardClass.Specialist:
                    UnlockedPerks.Add(new BodyguardPerk("Precision", "20% better accuracy") { AccuracyBonus = 0.20f });
                    break;
                case BodyguardClass.Brawler:
                    UnlockedPerks.Add(new BodyguardPerk("Bloodthirsty", "Damage increases through combat") { DamageBonus = 0.15f });
                    break;
            }
        }

        /// <summary>
        /// The unlock value means something different for each title. CheckAchievements matches by
        /// Title string, so renaming a title here also means changing its case there.
        /// </summary>
        private void InitializeAchievements()
        {
            Achievements.Add(new BodyguardAchievement("Rookie", "First 5 kills", 5));
            Achievements.Add(new BodyguardAchievement("Killer", "100 kills", 100));
            Achievements.Add(new BodyguardAchievement("Veteran", "Level 20", 20));
            Achievements.Add(new BodyguardAchievement("Legendary", "Level 50", 50));
            Achievements.Add(new BodyguardAchievement("Untouchable", "Complete mission without dying", 1));
            Achievements.Add(new BodyguardAchievement("Sharpshooter", "80% accuracy", 80));
            Achievements.Add(new BodyguardAchievement("Headhunter", "50 headshots", 50));
            Achievements.Add(new BodyguardAchievement("Loyal", "100% bond level", 100));
        }

        /// <summary>
        /// Rebuilds UnlockedWeapons from the loadout's three slots, or, without a loadout, from
        /// combat pistol, tier primary and knife. It gives each missing weapon with 9999 ammo and
        /// then equips the primary. Weapons the ped already owns keep their ammo. In the
        /// constructor CurrentLoadout is still null, so the tier branch is the one taken.
        /// </summary>
        private void InitializeWeapons()
        {
            if (Parent == null || !Parent.Exists()) return;

            UnlockedWeapons.Clear();

            if (CurrentLoadout != null)
            {
                AddUnlockedWeapon(CurrentLoadout.Weapon);
                AddUnlockedWeapon(CurrentLoadout.Sidearm);
                AddUnlockedWeapon(CurrentLoadout.MeleeWeapon);

                foreach (var weapon in UnlockedWeapons)
                {
                    try
                    {
                        if (!Parent.Weapons.HasWeapon(weapon))
                            Parent.Weapons.Give(weapon, 9999, false, false);
                    }
                    catch { }
                }

                TrySetCurrentWeapon(CurrentLoadout.Weapon);
            }
            else
            {
                AddUnlockedWeapon(WeaponHash.CombatPistol);
                AddUnlockedWeapon(GetPrimaryForTier(WeaponTier));
                AddUnlockedWeapon(WeaponHash.Knife);

                foreach (var weapon in UnlockedWeapons)
                {
                    try
                    {
                        if (!Parent.Weapons.HasWeapon(weapon))
                            Parent.Weapons.Give(weapon, 9999, false, false);
                    }
                    catch { }
                }

                TrySetCurrentWeapon(GetPrimaryForTier(WeaponTier));
            }
        }

        /// <summary>
        /// Reconfigures an existing guard from a loadout: class and its bonuses, combat attributes,
        /// armor tier, behavior, difficulty, weapons, accuracy, health and damage multiplier. Null
        /// loadouts and missing peds are ignored.
        /// </summary>
        public void ApplyLoadout(BodyguardLoadout loadout)
        {
            if (loadout == null || Parent == null || !Parent.Exists()) return;

            CurrentLoadout = loadout;
            // The old class's bonuses and combat attributes give way to the new class's. What
            // level-ups added to the multipliers stays.
            float reaction = ReactionTimeMultiplier, accuracy = AccuracyMultiplier, durability = DurabilityMultiplier;
            // Example, a level-2 Tank becoming Specialist. The saved values are reaction 0.90,
            // accuracy 1.05 and durability 1.64. Recomputing Tank alone gives 0.85, 1.0 and 1.6,
            // which leaves level gains of 0.05, 0.05 and 0.04. Specialist alone gives 1.1, 1.4 and
            // 1.0, so the results are 1.15, 1.45 and 1.04.
            ReactionTimeMultiplier = AccuracyMultiplier = DurabilityMultiplier = 1.0f;
            InitializeClassBonuses();
            reaction -= ReactionTimeMultiplier; accuracy -= AccuracyMultiplier; durability -= DurabilityMultiplier;
            ReactionTimeMultiplier = AccuracyMultiplier = DurabilityMultiplier = 1.0f;
            // Assigned only after the old class's bonuses have been subtracted. Assigning it
            // earlier would subtract the new class's bonuses instead.
            CurrentClass = loadout.Class;
            InitializeClassBonuses();
            ReactionTimeMultiplier += reaction; AccuracyMultiplier += accuracy; DurabilityMultiplier += durability;
            ApplyCombatAttributes();
            CurrentArmor = loadout.Armor;
            CurrentBehavior = loadout.Behavior;
            CurrentDifficulty = loadout.Difficulty;

            // Cleared before giving, so weapons from the previous loadout or tier do not stay on
            // the ped.
            try { Parent.Weapons.RemoveAll(); } catch { }

            UnlockedWeapons.Clear();
            AddUnlockedWeapon(loadout.Weapon);
            AddUnlockedWeapon(loadout.Sidearm);
            AddUnlockedWeapon(loadout.MeleeWeapon);

            foreach (var weapon in UnlockedWeapons)
            {
                try
                {
                    if (!Parent.Weapons.HasWeapon(weapon))
                        Parent.Weapons.Give(weapon, 9999, false, false);
                }
                catch { }
            }

            TrySetCurrentWeapon(loadout.Weapon);

            try
            {
                // Here the loadout accuracy is only clamped to 15–100. ApplyBaseStats also
                // multiplies it by AccuracyMultiplier.
                int acc = Math.Max(15, Math.Min(100, loadout.Accuracy));
                Function.Call(Hash.SET_PED_ACCURACY, Parent.Handle, acc);

                // Health uses the new DurabilityMultiplier, so a loadout Health of 250 at 1.6
                // gives 400. Max and current health are set together, which means applying a
                // loadout heals the guard fully, and armor refills to the new tier's maximum.
                int finalHealth = (int)(loadout.Health * DurabilityMultiplier);
                Parent.MaxHealth = finalHealth;
                Parent.Health = finalHealth;
                
                Parent.Armor = GetMaxArmor();
            }
            catch { }

            // Set last, so it replaces whatever the Brawler bonus and level-ups had made of
            // WeaponDamageMultiplier.
            WeaponDamageMultiplier = loadout.DamageMultiplier;
        }

        /// <summary>
        /// Multiplies the current multipliers instead of setting them, so calling it twice stacks
        /// the bonus. ApplyLoadout resets them to 1.0 around its calls for that reason. Support
        /// changes durability only, and Brawler changes weapon damage only.
        /// </summary>
        public void InitializeClassBonuses()
        {
            switch (CurrentClass)
            {
                case BodyguardClass.Tank:
                    DurabilityMultiplier *= 1.6f;
                    ReactionTimeMultiplier *= 0.85f;
                    break;
                case BodyguardClass.Assassin:
                    ReactionTimeMultiplier *= 1.35f;
                    AccuracyMultiplier *= 1.15f;
                    DurabilityMultiplier *= 0.8f;
                    break;
                case BodyguardClass.Support:
                    DurabilityMultiplier *= 1.15f;
                    break;
                case BodyguardClass.Specialist:
                    AccuracyMultiplier *= 1.4f;
                    ReactionTimeMultiplier *= 1.1f;
                    break;
                case BodyguardClass.Brawler:
                    WeaponDamageMultiplier *= 1.2f;
                    break;
            }
        }

        /// <summary>
        /// Health is 250, or the loadout's Health when larger, times DurabilityMultiplier. Accuracy
        /// is 65, or the loadout's value, times AccuracyMultiplier, truncated and clamped to
        /// 15–100. It is called only from the constructor, where no loadout exists yet.
        /// </summary>
        private void ApplyBaseStats()
        {
            if (Parent == null || !Parent.Exists()) return;

            try
            {
                int baseHealth = 250;
                if (CurrentLoadout != null)
                    baseHealth = Math.Max(baseHealth, (int)CurrentLoadout.Health);
                int health = (int)(baseHealth * DurabilityMultiplier);
                Parent.MaxHealth = health;
                Parent.Health = health;
                Parent.Armor = GetMaxArmor();

                int acc = 65;
                if (CurrentLoadout != null)
                    acc = CurrentLoadout.Accuracy;
                // With AccuracyMultiplier 1.15, 65 becomes 74, while 90 becomes 103 and is clamped
                // to 100.
                acc = Math.Max(15, Math.Min(100, (int)(acc * AccuracyMultiplier)));
                Function.Call(Hash.SET_PED_ACCURACY, Parent.Handle, acc);
            }
            catch { }
        }

        /// <summary>
        /// Sets the ped's combat flags, flee attributes, perception ranges and combat ability, then
        /// per-class movement and range values. Classes not listed get the Tank values. It reads
        /// CurrentClass, so ApplyLoadout calls it again after switching class.
        /// </summary>
        private void ApplyCombatAttributes()
        {
            if (Parent == null || !Parent.Exists()) return;

            try
            {
                int h = Parent.Handle;

                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanUseCover, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanUseVehicles, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanDoDrivebys, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanLeaveVehicle, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanFightArmedWhenUnarmed, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.AlwaysFight, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.IgnoreTrafficWhenDriving, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanCharge, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.UseBlindFire, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.UseProximityFiring, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.DisableBulletReactions, true);

                // Never flee
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, h, 0, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, (int)BodyguardCombatAttribute.CanCharge, false);

                // Sight and hearing
                Function.Call(Hash.SET_PED_SEEING_RANGE, Parent.Handle, 120f);
                Function.Call(Hash.SET_PED_HEARING_RANGE, Parent.Handle, 120f);
                Function.Call(Hash.SET_PED_VISUAL_FIELD_PERIPHERAL_RANGE, Parent.Handle, 100f);
                Function.Call(Hash.SET_PED_VISUAL_FIELD_CENTER_ANGLE, Parent.Handle, 90f);

                // Set combat ability
                Function.Call(Hash.SET_PED_COMBAT_ABILITY, Parent.Handle, 2);

                // Combat movement and range per class
                switch (CurrentClass)
                {
                    case BodyguardClass.Tank:
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Parent.Handle, 2);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, Parent.Handle, 1);
                        break;
                    case BodyguardClass.Assassin:
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Parent.Handle, 3);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, Parent.Handle, 2);
                        break;
                    case BodyguardClass.Support:
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Parent.Handle, 1);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, Parent.Handle, 1);
                        break;
                    case BodyguardClass.Specialist:
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Parent.Handle, 2);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, Parent.Handle, 2);
                        break;
                    case BodyguardClass.Brawler:
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Parent.Handle, 3);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, Parent.Handle, 0);
                        break;
                    default:
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Parent.Handle, 2);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, Parent.Handle, 1);
                        break;
                }

                // Weapon switching by the ped itself is turned off, so the weapon in hand is the
                // one chosen through TrySetCurrentWeapon.
                Function.Call(Hash.SET_PED_KEEP_TASK, Parent.Handle, true);
                Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, Parent.Handle, false);
            }
            catch { }
        }

        /// <summary>
        /// Shared combat step for the default, Attack and Stealth-command paths. It first
        /// re-evaluates tactical retreat, which overrides every behavior, then equips a weapon for
        /// the range and issues one task by behavior. Passive reaches the last branch and fights
        /// like Aggressive when a command path calls this directly.
        /// </summary>
        private void ExecuteAdvancedCombat(Ped player, Ped enemy)
        {
            if (enemy == null || !enemy.Exists() || enemy.IsDead) return;

            UpdateTacticalRetreat();
            if (IsTacticalRetreating) { RetreatToPlayer(player); return; }

            float dist = Parent.Position.DistanceTo(enemy.Position);
            SelectBestWeaponForRange(dist);

            if (CurrentBehavior == BehaviorMode.Defensive)
            {
                // Defensive keeps distance. Under 6 m it backs off 7 m. From 6 to 22 m it moves to
                // 2 m in front of the player toward the enemy, and engages once within 2 m of that
                // spot. Farther out it just engages.
                if (dist < 6f) { TaskGoTo(GetRetreatPosition(enemy.Position, 7f), true, 1200); _lastState = GuardState.Retreating; }
                else if (dist < 22f)
                {
                    Vector3 protect = GetProtectPosition(player, enemy);
                    if (Parent.Position.DistanceTo(protect) > 2f) TaskGoTo(protect, true, 900); else TaskCombat(enemy);
                    _lastState = GuardState.Fighting;
                }
                else { TaskCombat(enemy); _lastState = GuardState.Fighting; }
            }
            else if (CurrentBehavior == BehaviorMode.Stealth)
            {
                // Without line of sight the guard walks, not runs, to a point 8 m to one side of
                // the enemy. The side is drawn at random on every pass.
                if (HasLineOfSight(enemy)) TaskCombat(enemy);
                else TaskGoTo(GetFlankPosition(enemy, 8f), false, 1200);
                _lastState = GuardState.Fighting;
            }
            else if (CurrentBehavior == BehaviorMode.Aggressive || CurrentBehavior == BehaviorMode.Assault)
            {
                TaskCombat(enemy); _lastState = GuardState.Fighting;
            }
            else { TaskCombat(enemy); _lastState = GuardState.Fighting; }
        }

        /// <summary>
        /// Under 2.5 m the melee slot comes first, then primary, then sidearm. Otherwise the order
        /// is primary, sidearm, melee. The last fallback is not checked for ownership, and
        /// TrySetCurrentWeapon ignores it when the ped lacks it, leaving the current weapon in
        /// hand.
        /// </summary>
        private void SelectBestWeaponForRange(float dist)
        {
            WeaponHash loadoutPrimary = ResolveLoadoutPrimary();
            WeaponHash loadoutSidearm = ResolveLoadoutSidearm();
            WeaponHash loadoutMelee = ResolveLoadoutMelee();
            WeaponHash best;
            if (dist < 2.5f) best = HasWeapon(loadoutMelee) ? loadoutMelee : (HasWeapon(loadoutPrimary) ? loadoutPrimary : loadoutSidearm);
            else best = HasWeapon(loadoutPrimary) ? loadoutPrimary : (HasWeapon(loadoutSidearm) ? loadoutSidearm : loadoutMelee);
            TrySetCurrentWeapon(best);
        }

        /// <summary>
        /// Each slot resolver returns the loadout's slot when a loadout is applied. Otherwise it
        /// returns the first UnlockedWeapons entry of its category, or a fixed default: tier
        /// primary, combat pistol or knife.
        /// </summary>
        private WeaponHash ResolveLoadoutPrimary()
        {
            if (CurrentLoadout != null) return CurrentLoadout.Weapon;
            foreach (var w in UnlockedWeapons) if (IsPrimaryCategory(w)) return w;
            return GetPrimaryForTier(WeaponTier);
        }
        private WeaponHash ResolveLoadoutSidearm()
        {
            if (CurrentLoadout != null) return CurrentLoadout.Sidearm;
            foreach (var w in UnlockedWeapons) if (IsSidearmCategory(w)) return w;
            return WeaponHash.CombatPistol;
        }
        private WeaponHash ResolveLoadoutMelee()
        {
            if (CurrentLoadout != null) return CurrentLoadout.MeleeWeapon;
            foreach (var w in UnlockedWeapons) if (IsMeleeCategory(w)) return w;
            return WeaponHash.Knife;
        }

        /// <summary>
        /// Category tables for the resolvers. A weapon outside all three lists is skipped when they
        /// scan UnlockedWeapons.
        /// </summary>
        private static bool IsPrimaryCategory(WeaponHash h)
        {
            switch (h)
            {
                case WeaponHash.SniperRifle:
                case WeaponHash.CombatPDW:
                case WeaponHash.HeavySniper:
                case WeaponHash.PumpShotgun:
                case WeaponHash.SMG:
                case WeaponHash.HeavyShotgun:
                case WeaponHash.BullpupRifle:
                case WeaponHash.CombatMG:
                case WeaponHash.CarbineRifle:
                case WeaponHash.MG:
                case WeaponHash.BullpupShotgun:
                case WeaponHash.AssaultRifle:
                case WeaponHash.SpecialCarbine:
                case WeaponHash.MarksmanRifle:
                case WeaponHash.AssaultShotgun:
                case WeaponHash.AssaultSMG:
                    return true;
            }
            return false;
        }

        private static bool IsSidearmCategory(WeaponHash h)
        {
            switch (h)
            {
                case WeaponHash.VintagePistol:
                case WeaponHash.Pistol:
                case WeaponHash.APPistol:
                case WeaponHash.CombatPistol:
                case WeaponHash.Pistol50:
                case WeaponHash.SNSPistol:
                case WeaponHash.HeavyPistol:
                    return true;
            }
            return false;
        }

        private static bool IsMeleeCategory(WeaponHash h)
        {
            switch (h)
            {
                case WeaponHash.Wrench:
                case WeaponHash.Dagger:
                case WeaponHash.PoolCue:
                case WeaponHash.Bat:
                case WeaponHash.Knife:
                case WeaponHash.BattleAxe:
                case WeaponHash.Machete:
                case WeaponHash.SwitchBlade:
                case WeaponHash.Hatchet:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example with MaxHealth 400 and the default 0.20 threshold. At 70 health the ratio of
        /// 0.175 is below the threshold, so any behavior other than Aggressive or Assault retreats
        /// and may use cover. At 100 health (0.25) retreat ends. The threshold check returns first,
        /// so with a positive threshold any ratio reaching the last lines is also under the 1.8×
        /// level.
        /// </summary>
        private void UpdateTacticalRetreat()
        {
            if (Parent == null || !Parent.Exists()) return;
            try
            {
                // A MaxHealth of 0 is treated as 1 so the division cannot fail.
                float hpRatio = Parent.Health / (float)Math.Max(1, Parent.MaxHealth);
                bool belowThreshold = hpRatio < TacticalRetreatHealthThreshold;
                bool belowCritical = hpRatio < TacticalRetreatHealthThreshold * 1.8f;
                // CanUseCover is switched back off whenever retreat ends. That keeps it from
                // staying set after health recovers.
                if (!belowThreshold) { IsTacticalRetreating = false; Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Parent.Handle, (int)BodyguardCombatAttribute.CanUseCover, false); return; }
                if (CurrentBehavior == BehaviorMode.Aggressive || CurrentBehavior == BehaviorMode.Assault) { IsTacticalRetreating = false; Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Parent.Handle, (int)BodyguardCombatAttribute.CanUseCover, false); return; }
                IsTacticalRetreating = belowCritical;
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Parent.Handle, (int)BodyguardCombatAttribute.CanUseCover, belowCritical);
            }
            catch { }
        }

        /// <summary>
        /// Moves to the formation offset at speed 2 instead of engaging. ExecuteAdvancedCombat
        /// returns right after this, so no combat task is issued on that pass.
        /// </summary>
        private void RetreatToPlayer(Ped player)
        {
            if (player == null || !player.Exists()) return;
            TaskFollowToOffset(player, FormationOffset, 2.0f);
            _lastState = GuardState.Retreating;
        }

        /// <summary>
        /// Scans peds within the difficulty radius of the player and drops dead peds, the player,
        /// the guard and friendly peds. It keeps only hostile ones and returns the lowest-scoring
        /// one, or null. An exception outside the inner checks returns null, so callers treat
        /// errors as no threat.
        /// </summary>
        private Ped FindBestThreat(Ped player)
        {
            if (player == null || !player.Exists()) return null;
            try
            {
                float threatRadius;
                switch (CurrentDifficulty)
                {
                    case Difficulty.Easy: threatRadius = 80f; break;
                    case Difficulty.Hard: threatRadius = 140f; break;
                    case Difficulty.Elite: threatRadius = 180f; break;
                    default: threatRadius = 110f; break;
                }

                // Read once per scan. If the call fails it stays 0, which turns off the
                // wanted-level cop rule.
                int wantedLevel = 0;
                try { wantedLevel = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player.Handle); } catch { }
                Ped[] nearby = World.GetNearbyPeds(player.Position, threatRadius);
                if (nearby == null || nearby.Length == 0) return null;

                Ped best = null; float bestScore = float.MaxValue;
                foreach (var ped in nearby)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead) continue;
                    if (ped.Handle == player.Handle || ped.Handle == Parent.Handle) continue;

                    // EXPLICIT FRIENDLY: player's group, same faction group, or marked companion
                    if (IsExplicitlyFriendly(ped, player)) continue;

                    // THREAT CHECK: must be actively hostile
                    bool isHostile = false;
                    try
                    {
                        // A ped is hostile when it is fighting the player or guard, is shooting,
                        // or has damaged either of them.
                        isHostile = ped.IsInCombatAgainst(player) || ped.IsInCombatAgainst(Parent)
                            || Function.Call<bool>(Hash.IS_PED_SHOOTING, ped.Handle)
                            || Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, player.Handle, ped.Handle, true)
                            || Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, Parent.Handle, ped.Handle, true);

                        // COP CHECK: nearby cops are valid threats when hated or when the player is wanted
                        if (!isHostile)
                        {
                            PedType ptype = ped.PedType;
                            bool isCop = (ptype == PedType.Cop || ptype == PedType.Swat || ptype == PedType.Army);
                            // HateCops takes precedence: hated cops count within 120 m. Otherwise
                            // cops count within 80 m only while the player is wanted. SWAT and
                            // army types are treated as cops here.
                            if (isCop && HateCops)
                            {
                                float distToPlayer = player.Position.DistanceTo(ped.Position);
                                if (distToPlayer < 120f) isHostile = true;
                            }
                            else if (isCop && wantedLevel > 0)
                            {
                                float distToPlayer = player.Position.DistanceTo(ped.Position);
                                if (distToPlayer < 80f) isHostile = true;
                            }

                            // GANG CHECK: only when specifically hated
                            if (!isHostile && HateGangs)
                            {
                                int pedType = (int)ptype;
                                // Gang membership is treated as the PedType integer range 7 to 14
                                // inclusive, after civilians (4, 5) and cops (6).
                                bool isGang = (pedType >= 7 && pedType <= 14);
                                if (isGang)
                                {
                                    float distToPlayer = player.Position.DistanceTo(ped.Position);
                                    if (distToPlayer < 100f) isHostile = true;
                                }
                            }

                            // MERRYWEATHER CHECK
                            if (!isHostile && HateMerryweather)
                            {
                                try
                                {
                                    // Matches on the model's text form, lower-cased so the
                                    // substring test ignores case. Any failure leaves the ped
                                    // non-hostile for this rule.
                                    var name = ped.Model.ToString().ToLower();
                                    if (name.Contains("merrywea") || name.Contains("s_m_m_merry"))
                                    {
                                        float distToPlayer = player.Position.DistanceTo(ped.Position);
                                        if (distToPlayer < 120f) isHostile = true;
                                    }
                                }
                                catch { }
                            }

                            // FIB CHECK
                            if (!isHostile && HateFIB)
                            {
                                try
                                {
                                    var name = ped.Model.ToString().ToLower();
                                    if (name.Contains("fib") || name.Contains("s_m_m_fib"))
                                    {
                                        float distToPlayer = player.Position.DistanceTo(ped.Position);
                                        if (distToPlayer < 120f) isHostile = true;
                                    }
                                }
                                catch { }
                            }
                        }

                         // EMERGENCY: Any ped that IS aggressing player or bodyguard
                        if (!isHostile)
                        {
                            // This last block also accepts peds shooting within 40 m of the
                            // player.
                            float distToPlayer = ped.Position.DistanceTo(player.Position);
                            if (ped.IsInCombatAgainst(player)) isHostile = true;
                            else if (ped.IsInCombatAgainst(Parent)) isHostile = true;
                            else if (ped.IsShooting && distToPlayer < 40f) isHostile = true;
                        }
                    }
                    catch { }

                    if (!isHostile) continue;

                    float dP = player.Position.DistanceTo(ped.Position);
                    float dC = Parent.Position.DistanceTo(ped.Position);
                    // Lower score wins. A ped 20 m from the player and 10 m from the guard scores
                    // 23.5, and fighting the player plus line of sight bring it to −11.5. That
                    // beats a ped 5 m from the player and 8 m from the guard, which scores 7.8
                    // without those bonuses.
                    float score = dP + dC * 0.35f;
                    // Aggressively prioritize active combat threats vs rando civilians
                    if (ped.IsInCombatAgainst(player)) score -= 25f;
                    if (HasLineOfSight(ped)) score -= 10f;
                    try {
                        PedType pt2 = ped.PedType;
                        // Cops get 15 more off only when the wanted level or HateCops makes them
                        // targets.
                        if ((pt2 == PedType.Cop || pt2 == PedType.Swat || pt2 == PedType.Army) && (wantedLevel > 0 || HateCops))
                        { score -= 15f; }
                    } catch { }
                    if (score < bestScore) { bestScore = score; best = ped; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// A ped is friendly when it belongs to the player's ped group or the guard's relationship
        /// group, or to the player's relationship group unless it is a cop, SWAT or army type. When
        /// ApplyRelationships has put the guard in the player's group, the second test already
        /// returns true for every ped of that group, cops included. Errors return false, leaving
        /// the decision to the hostility checks.
        /// </summary>
        private bool IsExplicitlyFriendly(Ped ped, Ped player)
        {
            try
            {
                int playerIdx = Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player.Handle);
                if (Function.Call<bool>(Hash.IS_PED_GROUP_MEMBER, ped.Handle, playerIdx)) return true;
                if (ped.RelationshipGroup == Parent.RelationshipGroup) return true;

                if (ped.RelationshipGroup == player.RelationshipGroup)
                {
                    bool isCop = false;
                    try { PedType pt = ped.PedType; isCop = (pt == PedType.Cop || pt == PedType.Swat || pt == PedType.Army); } catch { }
                    if (!isCop) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same result as IsExplicitlyFriendly.
        /// </summary>
        private bool IsFriendlyPed(Ped ped, Ped player) => IsExplicitlyFriendly(ped, player);

        /// <summary>
        /// Picks a follow speed by distance bands above FollowDistance. With the default 4 m:
        /// beyond 19 m speed 3, beyond 8 m speed 2, beyond 4 m speed 1, otherwise a stand-still
        /// task of 1000.
        /// </summary>
        private void FollowPlayer(Ped player)
        {
            if (player == null || !player.Exists()) return;
            // Getting out uses up this pass, and following resumes on a later one.
            if (Parent.IsInVehicle() && !player.IsInVehicle()) { LeaveVehicle(); return; }

            float distToPlayer = Parent.Position.DistanceTo(player.Position);
            Vector3 followOffset = FormationOffset;
            if (CurrentCommand == CommandMode.Spread)
                followOffset = GetSpreadOffset();

            if (distToPlayer > FollowDistance + 15f)
            {
                TaskFollowToOffset(player, followOffset, 3.0f);
                _lastState = GuardState.Following;
            }
            else if (distToPlayer > FollowDistance + 4f)
            {
                TaskFollowToOffset(player, followOffset, 2.0f);
                _lastState = GuardState.Following;
            }
            else if (distToPlayer > FollowDistance)
            {
                TaskFollowToOffset(player, followOffset, 1.0f);
                _lastState = GuardState.Following;
            }
            else
            {
                TaskStandStill(1000);
                _lastState = GuardState.Idle;
            }
        }

        /// <summary>
        /// Gets the guard into the player's current vehicle in stages. Already seated resets the
        /// attempts. Over 25 m the guard runs toward the vehicle, and with no free seat it runs to
        /// the player. After five consecutive entry tasks it is warped in, and otherwise another
        /// enter task is issued. With a 35-tick interval the warp comes on the sixth pass, 175
        /// ticks after the first try.
        /// </summary>
        private void HandleVehicleFollow(Ped player)
        {
            Vehicle playerVehicle = player.CurrentVehicle;
            if (playerVehicle == null || !playerVehicle.Exists()) return;

            if (Parent.IsInVehicle() && Parent.CurrentVehicle == playerVehicle)
            {
                _enterAttempts = 0;
                _lastState = GuardState.InVehicle;
                return;
            }

            float dist = Parent.Position.DistanceTo(playerVehicle.Position);

            if (dist > MAX_ENTER_DIST)
            {
                _enterAttempts = 0;
                TaskGoTo(playerVehicle.Position, true, 1200);
                _lastState = GuardState.Following;
                return;
            }

            // FindFreeSeat returns −1 for a free driver seat, a passenger index, or −99 when no
            // seat is free or a query fails.
            int seat = FindFreeSeat(playerVehicle);
            if (seat == -99)
            {
                _enterAttempts = 0;
                TaskGoTo(player.Position, true, 1200);
                _lastState = GuardState.Following;
                return;
            }

            // Counts only while _lastState stays Entering. Any other state written in between, for
            // example by combat, restarts the count at the next entry task.
            if (_lastState == GuardState.Entering && _enterAttempts >= MAX_ENTER_ATTEMPTS)
            {
                try { Function.Call(Hash.TASK_WARP_PED_INTO_VEHICLE, Parent.Handle, playerVehicle.Handle, seat); }
                catch { }
                _enterAttempts = 0;
                _lastState = GuardState.InVehicle;
                return;
            }

            try
            {
                Function.Call(Hash.TASK_ENTER_VEHICLE, Parent.Handle, playerVehicle.Handle, -1, seat, 2.0f, 1, 0);
                // A new entry sequence starts when the previous pass was not Entering, and this is
                // where its start tick is recorded.
                if (_lastState != GuardState.Entering) { _enterAttempts = 0; _enterStartTick = _tickCounter; }
                _enterAttempts++;
                _lastState = GuardState.Entering;
            }
            catch { }
        }

        /// <summary>
        /// Fights the best threat from where the guard stands, without the tactical retreat check
        /// or defensive repositioning. With no threat the guard stands still.
        /// </summary>
        private void HoldPosition(Ped player)
        {
            Ped enemy = FindBestThreat(player);
            if (enemy != null && enemy.Exists() && !enemy.IsDead)
            {
                SelectBestWeaponForRange(Parent.Position.DistanceTo(enemy.Position));
                TaskCombat(enemy);
                _lastState = GuardState.Fighting;
            }
            else 
            { 
                TaskStandStill(1200); 
                _lastState = GuardState.Idle; 
            }
        }

        /// <summary>
        /// Forces Stealth behavior and a follow distance of at least 2.5. With a threat,
        /// ExecuteAdvancedCombat takes its Stealth branch unless retreating. Without one the guard
        /// trails at offset (−1.5, −2.5) from the player at speed 1.4, ignoring FormationOffset.
        /// </summary>
        private void HandleStealth(Ped player)
        {
            CurrentBehavior = BehaviorMode.Stealth;
            FollowDistance = Math.Max(2.5f, FollowDistance);
            Ped enemy = FindBestThreat(player);
            if (enemy != null) { ExecuteAdvancedCombat(player, enemy); }
            else
            {
                Vector3 stealthOffset = new Vector3(-1.5f, -2.5f, 0f);
                TaskFollowToOffset(player, stealthOffset, 1.4f);
                _lastState = GuardState.Following;
            }
        }

        /// <summary>
        /// Confirms a kill by sampling the stored target's health on each counted tick. The first
        /// positive reading arms it, and a later reading at or below 0 counts the kill. A kill
        /// gives 50 XP and raises the meters, checks level and achievements, fires OnKillConfirmed,
        /// then clears the target and starts the 80-tick cooldown.
        /// </summary>
        private void UpdateKillTracking()
        {
            if (_tickCounter - _lastKillTick < KILL_COOLDOWN) return;

            // A deleted target clears tracking without counting a kill.
            if (_currentTargetEnemy == null || !_currentTargetEnemy.Exists())
            {
                _currentTargetEnemy = null;
                _lastTargetHealth = 0;
                return;
            }

            try
            {
                int h = _currentTargetEnemy.Health;
                if (_lastTargetHealth == 0 && h > 0) { _lastTargetHealth = h; return; }
                if (h <= 0 && _lastTargetHealth > 0)
                {
                    KillCount++;
                    ExperiencePoints += 50;
                    LoyaltyMeter = Math.Min(100f, LoyaltyMeter + 3f);
                    BondLevel = Math.Min(100f, BondLevel + 2f);
                    MoraleMeter = Math.Min(100f, MoraleMeter + 1.5f);
                    CheckLevelUp();
                    CheckAchievements();
                    try { OnKillConfirmed?.Invoke(); } catch { }
                    _lastKillTick = _tickCounter;
                    _lastTargetHealth = 0;
                    _currentTargetEnemy = null;
                }
                else if (h > 0) _lastTargetHealth = h;
            }
            catch { }
        }

        /// <summary>
        /// Raises at most one level per call even when XP covers several, and the next kill checks
        /// again. At level 1, 200 XP is four kills. Accuracy is recomputed from AccuracyMultiplier
        /// and the new Level: at Level 2 with 1.05 it is 65 + 15 + 2 = 82, capped at 100. Max
        /// health grows by about 5%, and current health gains 35 up to the new max.
        /// </summary>
        private void CheckLevelUp()
        {
            int xpNeeded = Level * 200;
            if (ExperiencePoints < xpNeeded) return;

            Level++;
            ReactionTimeMultiplier += 0.05f;
            AccuracyMultiplier += 0.05f;
            DurabilityMultiplier += 0.04f;
            WeaponDamageMultiplier += 0.03f;
            try
            {
                int acc = Math.Min(100, 65 + (int)(AccuracyMultiplier * 15f) + Level);
                Function.Call(Hash.SET_PED_ACCURACY, Parent.Handle, acc);
                Parent.MaxHealth = Math.Max(Parent.MaxHealth, (int)(Parent.MaxHealth * 1.05f));
                Parent.Health = Math.Min(Parent.MaxHealth, Parent.Health + 35);
            }
            catch { }
            // Fire level-up event so the UI updates instantly
            try { OnLevelUp?.Invoke(Level); } catch { }
            try { GTA.UI.Notification.PostTicker("~b~[" + CustomName + "]~w~ reached ~g~Level " + Level + "~w~!", false, true); } catch { }
        }

        /// <summary>
        /// Runs after each confirmed kill. Entries already unlocked are skipped, and a title
        /// without a case stays locked. Untouchable compares CombatSessionsWon with 1.
        /// </summary>
        private void CheckAchievements()
        {
            foreach (var achievement in Achievements)
            {
                if (achievement == null || achievement.Unlocked) continue;
                bool unlocked = false;
                switch (achievement.Title)
                {
                    case "Rookie": case "Killer": unlocked = KillCount >= achievement.UnlockValue; break;
                    case "Veteran": case "Legendary": unlocked = Level >= achievement.UnlockValue; break;
                    case "Sharpshooter": unlocked = AccuracyPercentage >= achievement.UnlockValue; break;
                    case "Headhunter": unlocked = HeadshotCount >= achievement.UnlockValue; break;
                    case "Loyal": unlocked = BondLevel >= achievement.UnlockValue; break;
                    case "Untouchable": unlocked = CombatSessionsWon >= achievement.UnlockValue; break;
                }
                if (unlocked) achievement.Unlocked = true;
            }
        }

        /// <summary>
        /// Adds 2 armor every 120 ticks up to the tier maximum, so refilling 100 from empty takes
        /// 50 steps, or 6000 ticks. ArmorTier.None has a max of 0 and never regenerates.
        /// </summary>
        private void UpdateArmorRegen()
        {
            if (_tickCounter % 120 != 0) return;
            if (Parent == null || !Parent.Exists()) return;
            try
            {
                int maxArmor = GetMaxArmor();
                if (maxArmor > 0 && Parent.Armor < maxArmor)
                    Parent.Armor = Math.Min(maxArmor, Parent.Armor + 2);
            }
            catch { }
        }

        /// <summary>
        /// Counts ticks while injured and clears the injury once RecoveryTicks reaches
        /// RecoveryNeeded, which takes 600 ticks with the value UpdatePedDurability sets. An injury
        /// with RecoveryNeeded 0 never clears here.
        /// </summary>
        private void UpdateRecovery()
        {
            if (!HasInjury) return;
            RecoveryTicks++;
            if (RecoveryTicks >= RecoveryNeeded && RecoveryNeeded > 0)
            {
                HasInjury = false; InjuryType = "None"; RecoveryTicks = 0; RecoveryNeeded = 0;
            }
        }

        /// <summary>
        /// Every 300 ticks without a loadout, gives the primary for the current WeaponTier when
        /// missing. A WeaponTier changed from outside is picked up within 300 ticks.
        /// </summary>
        private void UpdateWeaponTierEquip()
        {
            if (CurrentLoadout != null) return;
            if (_tickCounter % 300 != 0) return;
            WeaponHash newPrimary = GetPrimaryForTier(WeaponTier);
            AddUnlockedWeapon(newPrimary);
            try { if (!Parent.Weapons.HasWeapon(newPrimary)) Parent.Weapons.Give(newPrimary, 9999, false, false); } catch { }
        }

        /// <summary>
        /// Every 30 ticks, flags an injury when health is below 35% of max, which is under 140 for
        /// MaxHealth 400. An existing injury is not restarted.
        /// </summary>
        private void UpdatePedDurability()
        {
            if (_tickCounter - _lastStatTick < 30) return;
            _lastStatTick = _tickCounter;
            if (Parent == null || !Parent.Exists()) return;
            try
            {
                if (Parent.Health < (int)(Parent.MaxHealth * 0.35f) && !HasInjury)
                {
                    HasInjury = true; InjuryType = "Combat Injury"; RecoveryNeeded = 600; RecoveryTicks = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// The timer advances before the stealth check, so a stealth guard skips its slot instead
        /// of speaking the moment it leaves stealth. The line set follows _lastState from the most
        /// recent task pass.
        /// </summary>
        private void UpdateVoiceCallouts()
        {
            if (_tickCounter - _lastVoiceLineTick < VOICE_LINE_INTERVAL) return;
            _lastVoiceLineTick = _tickCounter;
            if (Parent == null || !Parent.Exists()) return;
            if (CurrentBehavior == BehaviorMode.Stealth) return;
            try
            {
                string[] lines;
                if (_lastState == GuardState.Retreating) lines = VoiceLines[1];
                else if (_lastState == GuardState.Fighting) lines = VoiceLines[0];
                else lines = VoiceLines[2];
                if (lines.Length == 0) return;
                LastDialogue = lines[_rng.Next(lines.Length)];
                GTA.UI.Notification.PostTicker("~b~[" + CustomName + "]~w~ " + LastDialogue, false, true);
            }
            catch { }
        }

        /// <summary>
        /// Each ability's Update runs in its own try, so one ability that throws does not stop the
        /// rest.
        /// </summary>
        private void RunAbilities()
        {
            if (_abilities == null) return;
            foreach (var ability in _abilities)
            {
                if (ability == null) continue;
                try { ability.Update(); }
                catch { }
            }
        }

        /// <summary>
        /// 30 ticks divided by the reaction multiplier, which is floored at 0.5, then adjusted by
        /// difficulty and kept at 15 or more, so the range is 15 to 68. Tank at 0.85 gives 35, and
        /// Assassin at 1.35 gives 22, or 17 on Elite.
        /// </summary>
        private int GetTaskInterval()
        {
            float reactionFactor = Math.Max(0.5f, ReactionTimeMultiplier);
            int baseInterval = (int)(30f / reactionFactor);
            switch (CurrentDifficulty)
            {
                case Difficulty.Elite: baseInterval -= 5; break;
                case Difficulty.Hard: baseInterval -= 3; break;
                case Difficulty.Easy: baseInterval += 8; break;
            }
            return Math.Max(15, baseInterval);
        }

        /// <summary>
        /// Unknown tiers fall back to the Medium value of 100.
        /// </summary>
        private int GetMaxArmor()
        {
            switch (CurrentArmor)
            {
                case ArmorTier.None: return 0;
                case ArmorTier.Light: return 50;
                case ArmorTier.Medium: return 100;
                case ArmorTier.Heavy: return 150;
                case ArmorTier.Tactical: return 200;
                default: return 100;
            }
        }

        /// <summary>
        /// Tiers outside 1–5 get the carbine rifle, the same weapon as tier 2.
        /// </summary>
        private WeaponHash GetPrimaryForTier(int tier)
        {
            switch (tier)
            {
                case 1: return WeaponHash.AssaultRifle;
                case 2: return WeaponHash.CarbineRifle;
                case 3: return WeaponHash.SpecialCarbine;
                case 4: return WeaponHash.CombatMG;
                case 5: return WeaponHash.MarksmanRifle;
                default: return WeaponHash.CarbineRifle;
            }
        }

        /// <summary>
        /// Keeps UnlockedWeapons free of duplicates while keeping first-added order.
        /// </summary>
        private void AddUnlockedWeapon(WeaponHash weapon)
        {
            if (!UnlockedWeapons.Contains(weapon)) UnlockedWeapons.Add(weapon);
        }

        /// <summary>
        /// Returns false instead of throwing when the ped is gone or the query fails.
        /// </summary>
        private bool HasWeapon(WeaponHash weapon)
        {
            try { return Parent != null && Parent.Exists() && Parent.Weapons.HasWeapon(weapon); }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing when the ped lacks the weapon, so callers can pass a fallback without
        /// checking ownership.
        /// </summary>
        private void TrySetCurrentWeapon(WeaponHash weapon)
        {
            try
            {
                if (Parent != null && Parent.Exists() && Parent.Weapons.HasWeapon(weapon))
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, Parent.Handle, (uint)weapon, true);
            }
            catch { }
        }

        /// <summary>
        /// Any failure counts as no line of sight.
        /// </summary>
        private bool HasLineOfSight(Ped target)
        {
            try { return target != null && target.Exists() && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, Parent.Handle, target.Handle, 17); }
            catch { return false; }
        }

        /// <summary>
        /// A point 2 m from the player toward the enemy, which puts a Defensive guard between them.
        /// When both stand on the same spot the formation point is used.
        /// </summary>
        private Vector3 GetProtectPosition(Ped player, Ped enemy)
        {
            Vector3 dir = enemy.Position - player.Position;
            if (dir.Length() < 0.001f) return player.Position + FormationOffset;
            dir.Normalize();
            return player.Position + dir * 2f;
        }

        /// <summary>
        /// Guard at (0,0) with the threat at (3,0): the direction is (−1,0), so a distance of 7
        /// gives (−7,0). A guard standing on the threat stays put.
        /// </summary>
        private Vector3 GetRetreatPosition(Vector3 threatPos, float distance)
        {
            Vector3 dir = Parent.Position - threatPos;
            if (dir.Length() < 0.001f) return Parent.Position;
            dir.Normalize();
            return Parent.Position + dir * distance;
        }

        /// <summary>
        /// A point radius metres from the enemy, square to the guard-to-enemy line, on a random
        /// side. With the guard at the origin and the enemy at (10,0), radius 8 gives (10,8) or
        /// (10,−8).
        /// </summary>
        private Vector3 GetFlankPosition(Ped enemy, float radius)
        {
            Vector3 dir = enemy.Position - Parent.Position;
            if (dir.Length() < 0.001f) return enemy.Position;
            dir.Normalize();
            Vector3 side = _rng.Next(0, 2) == 0
                ? new Vector3(-dir.Y, dir.X, 0f)
                : new Vector3(dir.Y, -dir.X, 0f);
            return enemy.Position + side * radius;
        }

        /// <summary>
        /// Like GetFlankPosition, but measured from the guard's own position, giving a point radius
        /// metres to one random side of it.
        /// </summary>
        private Vector3 GetSideStepPosition(Ped enemy, float radius)
        {
            Vector3 dir = enemy.Position - Parent.Position;
            if (dir.Length() < 0.001f) return Parent.Position;
            dir.Normalize();
            Vector3 side = new Vector3(-dir.Y, dir.X, 0f);
            if (_rng.Next(0, 2) == 0) side *= -1f;
            return Parent.Position + side * radius;
        }

        /// <summary>
        /// Offset of 3 m to a random side with y of −2.5. Each call can pick a different side.
        /// </summary>
        private Vector3 GetSpreadOffset()
        {
            float sign = (_rng.Next(0, 2) == 0) ? -1f : 1f;
            return new Vector3(sign * 3f, -2.5f, 0f);
        }

        /// <summary>
        /// Does nothing when the guard is on foot.
        /// </summary>
        private void LeaveVehicle()
        {
            try { if (Parent.IsInVehicle()) Function.Call(Hash.TASK_LEAVE_VEHICLE, Parent.Handle, Parent.CurrentVehicle.Handle, 16); }
            catch { }
        }

        /// <summary>
        /// Checks the driver seat first, then passenger indices from 0 to the vehicle's passenger
        /// count minus one. −99 means no seat, including a missing vehicle or a failed call.
        /// </summary>
        private int FindFreeSeat(Vehicle vehicle)
        {
            try
            {
                if (vehicle == null || !vehicle.Exists()) return -99;
                if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, -1, true)) return -1;
                int capacity = Function.Call<int>(Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, vehicle.Handle);
                for (int i = 0; i < capacity; i++)
                {
                    if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, i, true)) return i;
                }
            }
            catch { }
            return -99;
        }

        /// <summary>
        /// Dead or missing targets are ignored, so the guard keeps whatever task it already had.
        /// </summary>
        private void TaskCombat(Ped target)
        {
            if (target == null || !target.Exists() || target.IsDead) return;
            try
            {
                Function.Call(Hash.TASK_COMBAT_PED, Parent.Handle, target.Handle, 0, 16);
            }
            catch { }
        }

        /// <summary>
        /// Used for retreat, protect and flank moves and for reaching the player's vehicle.
        /// Failures are swallowed.
        /// </summary>
        private void TaskGoTo(Vector3 position, bool run, int timeout)
        {
            try
            {
                float speed = run ? 3f : 1f;
                // TASK_FOLLOW_NAV_MESH_TO_COORD: pedHandle, x, y, z, speed(float), timeout(int), stoppingRange(float), persistFollowing(int), heading(float)
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    Parent.Handle,
                    position.X, position.Y, position.Z,
                    speed,   // must be float, not int
                    timeout,
                    0.5f,    // stopping range (float), not int
                    0,
                    -1f);
            }
            catch { }
        }

        /// <summary>
        /// The offset is relative to the target. Formation, spread, stealth and retreat following
        /// all use it, and a missing target is ignored.
        /// </summary>
        private void TaskFollowToOffset(Ped target, Vector3 offset, float speed)
        {
            if (target == null || !target.Exists()) return;
            try
            {
                Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, Parent.Handle, target.Handle, offset.X, offset.Y, offset.Z, speed, -1, 2.5f, true);
            }
            catch { }
        }

        private void TaskStandStill(int duration)
        {
            try { Function.Call(Hash.TASK_STAND_STILL, Parent.Handle, duration); } catch { }
        }
    }
}
