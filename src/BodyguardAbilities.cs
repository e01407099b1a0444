/*
 * Defines three data types for bodyguard peds: an abstract base for per-ped abilities, a loadout
 * describing a bodyguard's class, armor, weapons, stats and behaviour, and an achievement record.
 * A loadout starts from constructor defaults, and each static preset then overrides chosen fields
 * through an object initializer. Ability subclasses share only the ped handed to the base
 * constructor.
 */
using GTA;
using GTA.Math;
using GTA.Native;

namespace PedSelector
{
    // ===== BODYGUARD ABILITY BASE =====
    public abstract class BodyguardAbility
    {
        /// <summary>
        /// Readonly and set once in the constructor, so an ability stays bound to the same ped for
        /// its whole lifetime.
        /// </summary>
        protected readonly GTA.Ped _ped;
        protected BodyguardAbility(GTA.Ped ped) { _ped = ped; }
        /// <summary>
        /// Each concrete ability supplies its own behaviour here; the base keeps no timing or state
        /// of its own.
        /// </summary>
        public abstract void Update();
    }

    // ===== BODYGUARD LOADOUT =====
    public class BodyguardLoadout
    {
        public string Name { get; set; }
        public BodyguardClass Class { get; set; }
        public ArmorTier Armor { get; set; }
        public WeaponHash Weapon { get; set; }
        public WeaponHash Sidearm { get; set; }
        public WeaponHash MeleeWeapon { get; set; }
        public float Health { get; set; }
        public float Speed { get; set; }
        public float Strength { get; set; }
        public BodyguardPed.BehaviorMode Behavior { get; set; }
        public BodyguardPed.Difficulty Difficulty { get; set; }
        public int Accuracy { get; set; }
        public float DamageMultiplier { get; set; }

        /// <summary>
        /// Every property gets a default here, so a loadout built from just a name is complete and
        /// usable as is.
        /// </summary>
        public BodyguardLoadout(string name)
        {
            Name = name;
            Class = BodyguardClass.Tank;
            Armor = ArmorTier.Heavy;
            Weapon = WeaponHash.AssaultRifle;
            Sidearm = WeaponHash.CombatPistol;
            MeleeWeapon = WeaponHash.Knife;
            Health = 600f;
            Speed = 1.0f;
            Strength = 1.0f;
            Behavior = BodyguardPed.BehaviorMode.Aggressive;
            Difficulty = BodyguardPed.Difficulty.Hard;
            Accuracy = 85;
            DamageMultiplier = 1.2f;
        }

        /// <summary>
        /// Object initializers run after the constructor, so a preset's values replace the
        /// defaults. For example, PresetTank ends with Health 800 rather than 600. No preset sets
        /// Speed or Strength, so all four keep the constructor's 1.0.
        /// </summary>
        public static BodyguardLoadout PresetTank() => new BodyguardLoadout("Tank")
        { Class = BodyguardClass.Tank, Armor = ArmorTier.Heavy, Weapon = WeaponHash.CombatMG, Sidearm = WeaponHash.HeavyPistol, MeleeWeapon = WeaponHash.Bat, Health = 800f, Behavior = BodyguardPed.BehaviorMode.Aggressive, Difficulty = BodyguardPed.Difficulty.Hard, Accuracy = 80, DamageMultiplier = 1.3f };
        public static BodyguardLoadout PresetAssassin() => new BodyguardLoadout("Assassin")
        { Class = BodyguardClass.Assassin, Armor = ArmorTier.Light, Weapon = WeaponHash.MarksmanRifle, Sidearm = WeaponHash.SNSPistol, MeleeWeapon = WeaponHash.SwitchBlade, Health = 400f, Behavior = BodyguardPed.BehaviorMode.Assault, Difficulty = BodyguardPed.Difficulty.Elite, Accuracy = 95, DamageMultiplier = 1.5f };
        public static BodyguardLoadout PresetSpecialist() => new BodyguardLoadout("Specialist")
        { Class = BodyguardClass.Specialist, Armor = ArmorTier.Medium, Weapon = WeaponHash.CarbineRifle, Sidearm = WeaponHash.CombatPistol, MeleeWeapon = WeaponHash.Knife, Health = 550f, Behavior = BodyguardPed.BehaviorMode.Aggressive, Difficulty = BodyguardPed.Difficulty.Hard, Accuracy = 90, DamageMultiplier = 1.2f };
        public static BodyguardLoadout PresetBrawler() => new BodyguardLoadout("Brawler")
        { Class = BodyguardClass.Brawler, Armor = ArmorTier.Medium, Weapon = WeaponHash.AssaultShotgun, Sidearm = WeaponHash.Pistol50, MeleeWeapon = WeaponHash.Machete, Health = 650f, Behavior = BodyguardPed.BehaviorMode.Assault, Difficulty = BodyguardPed.Difficulty.Hard, Accuracy = 78, DamageMultiplier = 1.4f };
    }

    // ===== BODYGUARD ACHIEVEMENT SYSTEM =====
    public class BodyguardAchievement
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int UnlockValue { get; set; }
        /// <summary>
        /// Starts false. Nothing in this class compares UnlockValue against anything or sets this
        /// flag itself.
        /// </summary>
        public bool Unlocked { get; set; } = false;
        public BodyguardAchievement(string title, string desc, int value) { Title = title; Description = desc; UnlockValue = value; }
    }
}
