/*
 * Declares three enums for the bodyguard feature: an armour tier scale, a set of combat
 * personality presets, and named combat attribute IDs. None of them holds behaviour; each is a
 * plain value list used elsewhere.
 */
using GTA;
using GTA.Native;
using GTA.UI;

namespace PedSelector
{
    // -----------------------------------------------------------------
    // Combat capability tier.
    // -----------------------------------------------------------------
    public enum ArmorTier
    {
        None,
        Light,
        Medium,
        Heavy,
        Tactical
    }

    // -----------------------------------------------------------------
    // Bodyguard class — combat personality preset.
    // -----------------------------------------------------------------
    public enum BodyguardClass
    {
        Tank,
        Assassin,
        Support,
        Specialist,
        Brawler
    }

    // -----------------------------------------------------------------
    // Combat attribute IDs mapped to SetCombatAttributes parameter-1
    // values.
    // -----------------------------------------------------------------
    public enum BodyguardCombatAttribute
    {
        /// <summary>
        /// Every value here is set explicitly, so declaration order carries no meaning:
        /// IgnoreTrafficWhenDriving (52) is listed after UseProximityFiring (58), and casting a
        /// member to int yields the written number, not its position.
        /// </summary>
        CanUseCover                    = 0,
        CanUseVehicles                 = 1,
        CanDoDrivebys                  = 2,
        CanLeaveVehicle                = 3,
        CanFightArmedWhenUnarmed       = 5,
        UseBlindFire                   = 13,
        CanCharge                      = 17,
        AlwaysFight                    = 46,
        UseProximityFiring             = 58,
        IgnoreTrafficWhenDriving       = 52,
        DisableBulletReactions         = 72
    }
}
