/*
 * Exercises BodyguardPed and BodyguardSuperStrength directly, without Main or the menu. Guard puts
 * a BodyguardPed on a new ped at (2, 3), applies its relationships and drives it 46 ticks. Drive
 * then pairs one world frame with one UpdateAI call, so every tick count in these tests counts
 * such pairs. The super strength test instead advances bare frames and calls Update by hand.
 */
using System.Linq;
using GTA;
using Xunit;

namespace PedSelector.Tests
{
    // Rules whose results the world does not show, on a guard driven as Main's tick drives it.
    public class BodyguardRulesTests : HostTest
    {
        private static BodyguardPed Guard(out Ped ped)
        {
            ped = AddPed("s_m_m_highsec_01", 2f, 3f);
            var guard = new BodyguardPed(ped, null);
            guard.ApplyRelationships();
            Drive(guard, 46);
            return guard;
        }

        private static void Drive(BodyguardPed guard, int ticks)
        {
            // Frame comes first and UpdateAI second, so the guard reads the state that frame left.
            for (int i = 0; i < ticks; i++) { Host.Frame(); guard.UpdateAI(); }
        }

        [Fact]
        public void Kills_GiveXp_AndRookieUnlocksOnTheFifth()
        {
            BodyguardPed guard = Guard(out _);
            BodyguardAchievement rookie = guard.Achievements.Single(a => a.Title == "Rookie");
            // Killed in the first 80 ticks, before its health was ever read: not a confirmed kill.
            Ped early = AddPed("g_m_y_lost_01", 2f, 20f);
            Host.Attack(early);
            Drive(guard, 40);
            early.Health = 0;
            Drive(guard, 40);
            // Each attacker fights for 120 ticks before it dies, long enough for its health to
            // have been read, and one more tick lets the guard see the death.
            for (int kill = 0; kill < 5; kill++)
            {
                Assert.False(rookie.Unlocked);
                Ped attacker = AddPed("g_m_y_lost_01", 2f, 20f);
                Host.Attack(attacker);
                Drive(guard, 120);
                attacker.Health = 0;
                Drive(guard, 1);
            }

            Assert.True(rookie.Unlocked);
            // The early kill counts for nothing, so these five confirmed kills alone make up the
            // 250 XP and the rise to level 2.
            Assert.Equal(250, guard.ExperiencePoints);
            Assert.Equal(2, guard.Level);
        }

        [Fact]
        public void Injury_BelowAThirdOfHealth_ClearsAfter600Ticks()
        {
            BodyguardPed guard = Guard(out Ped ped);
            // A quarter of MaxHealth is below the one-third line, and 30 ticks are enough for the
            // guard to mark the injury.
            ped.Health = ped.MaxHealth / 4;
            Drive(guard, 30);
            Assert.True(guard.HasInjury);

            ped.Health = ped.MaxHealth;
            // Full health does not clear the injury at once: it lasts through 590 ticks and is
            // gone within 20 more, which fits the 600 in the test's name.
            Drive(guard, 590);
            Assert.True(guard.HasInjury);
            Drive(guard, 20);
            Assert.False(guard.HasInjury);
        }

        [Fact]
        public void TierPrimary_IsGivenEvery300Ticks_UnlessALoadoutIsSet()
        {
            BodyguardPed guard = Guard(out Ped ped);
            // Tier 3 gives SpecialCarbine within one 300-tick period.
            guard.WeaponTier = 3;
            Drive(guard, 300);
            Assert.True(ped.Weapons.HasWeapon(WeaponHash.SpecialCarbine));

            // Once a loadout is applied, raising the tier to 5 no longer adds MarksmanRifle over a
            // full period.
            guard.ApplyLoadout(BodyguardLoadout.PresetTank());
            guard.WeaponTier = 5;
            Drive(guard, 300);
            Assert.False(ped.Weapons.HasWeapon(WeaponHash.MarksmanRifle));
        }

        [Fact]
        public void SuperStrength_DealsAtLeastEight_WaitsOutItsCooldown_AndIgnoresFirearms()
        {
            Ped guard = AddPed("s_m_m_highsec_01", 20f, 0f);
            Ped enemy = AddPed("g_m_y_lost_01", 21f, 0f);
            enemy.IsEnemy = true;
            // The enemy stands one unit from the guard and IsEnemy marks it as a target; at
            // Strength 5 each strike takes 8 off its 200 health.
            var strength = new BodyguardSuperStrength(guard) { Strength = 5f };

            Frames(8);
            strength.Update();
            Assert.Equal(192, enemy.Health);
            // Seven frames after the first strike are too few; the eighth lets the second strike
            // land, taking 192 to 184.
            Frames(7);
            strength.Update();
            Assert.Equal(192, enemy.Health);
            Frames(1);
            strength.Update();
            Assert.Equal(184, enemy.Health);

            // With a pistol drawn, no strike lands even after eight frames.
            guard.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            Frames(8);
            strength.Update();
            Assert.Equal(184, enemy.Health);
        }
    }
}
