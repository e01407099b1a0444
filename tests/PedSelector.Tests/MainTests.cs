/*
 * Runs Main end to end through HostTest. Each test starts the script with an ini text, spawns
 * guards with the menu keys, moves the player and other peds, and runs frames, mostly in TaskPass
 * steps. It then checks the guard's last recorded task and that task's arguments, its weapons,
 * health and armor, the menu text in Output and the posted tickers. SetGuardItem reaches the
 * guard's submenu, where the printed text and the results show item 0 as the command, item 1 as
 * the behavior, item 3 as the loadout and item 4 as Hate Cops. Tests that start twice call
 * Host.Reset in between.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using Xunit;

namespace PedSelector.Tests
{
    // Each job through Main as the host drives it. A spawned guard stands at (2, 3), the player
    // at the origin; its first task pass has run, and each TaskPass frames hold one more.
    public class MainTests : HostTest
    {
        [Fact]
        public void Start_PostsTheLoadedTicker_AndReloadAppliesTheEditedIni()
        {
            // With ShowLoadNotification false no loaded ticker is posted; after Reset, an empty
            // file brings the ticker back, so it is on by default.
            Start("[Notifications]\nShowLoadNotification = false\n");
            Assert.False(Ticker("PedSelector loaded!"));
            Host.Reset();
            Start();
            Assert.True(Ticker("PedSelector loaded!"));

            // The file is rewritten after Start, so only the reload on F5 can make K the open key
            // and 321 the health; Return then activates the top row, which spawns a guard.
            WriteIni("[Hotkeys]\nOpenMenuKey = K\n[Menu]\nMaxItems = 1\n[Bodyguard]\nDefaultHealth = 321\n");
            Press(Keys.F5, Keys.K, Keys.Return);

            Assert.Equal(321, Guards().Single().MaxHealth);
            // With MaxItems = 1 the printed menu keeps one row, so the spawn row shows and the new
            // guard's row does not.
            Assert.Contains("> Spawn Bodyguard", Output.ToString());
            Assert.DoesNotContain("Bodyguard 1 >>", Output.ToString());
        }

        [Fact]
        public void Spawn_FromTheMenu_MakesAGuardWithTheIniValues()
        {
            Start("[Bodyguard]\nDefaultHealth = 450\n[Spawning]\nSpawnForwardOffset = 4\nSpawnSideOffset = 1\n"
                + "[BodyguardRelationships]\nUsePlayerRelGroup = false\n");
            // At heading 90 the player's forward points along -X and the side offset falls on +Y,
            // so 4 forward and 1 to the side gives (-4, 1, 0).
            Player.Heading = 90f;

            Ped guard = SpawnGuard();

            Assert.True(guard.Position.DistanceTo(new Vector3(-4f, 1f, 0f)) < 0.01f);
            Assert.Equal(450, guard.MaxHealth);
            Assert.Equal(450, guard.Health);
            // With UsePlayerRelGroup = false the guard gets a relationship group of its own, yet
            // it still joins the player's group.
            Assert.NotEqual(Player.RelationshipGroup, guard.RelationshipGroup);
            Assert.Equal(Player.Handle, guard.Group);
            Assert.Contains("Bodyguard 1 >>", Output.ToString());
        }

        [Fact]
        public void Spawn_IsRefusedAtMaxCount_UntilAGuardDies()
        {
            Start("[Bodyguard]\nMaxCount = 1\n");
            Ped first = SpawnGuard();
            // The second spawn is refused with a ticker that names the limit of 1.
            SpawnGuard();
            Assert.Single(Guards());
            Assert.True(Ticker("Bodyguard limit reached (1)"));

            // A dead guard frees its slot, but its ped stays in the world, so Guards() now counts
            // two.
            first.Health = 0;
            SpawnGuard();
            Assert.Equal(2, Guards().Length);
        }

        [Fact]
        public void Spawn_WhenTheModelDoesNotLoad_PostsATickerAndMakesNoGuard()
        {
            // A timeout of zero gives up before the model loads.
            Start("[Spawning]\nModelRequestTimeout = 0\n");
            SpawnGuard();
            Assert.Empty(Guards());
            Assert.True(Ticker("Could not load model s_m_m_highsec_01"));
        }

        [Fact]
        public void Follow_OnFoot_FasterWithDistance_StillWithinFollowDistance()
        {
            Start("[Bodyguard]\nFollowDistance = 10\n");
            Ped guard = SpawnGuard();

            // Distances are measured from the guard at (2, 3): about 27 units gives speed 3, about
            // 17 gives 2 and about 11.2 gives 1, each as argument 5 of the follow task.
            foreach (var (y, speed) in new[] { (30f, 3f), (20f, 2f), (14f, 1f) })
            {
                Player.Position = new Vector3(0f, y, 0f);
                Frames(TaskPass);
                Assert.Equal("TASK_FOLLOW_TO_OFFSET_OF_ENTITY", guard.LastTask);
                Assert.Equal(speed, Arg(guard, 5));
            }

            // At about 9.2 units, inside the FollowDistance of 10, the guard stands still instead.
            Player.Position = new Vector3(0f, 12f, 0f);
            Frames(TaskPass);
            Assert.Equal("TASK_STAND_STILL", guard.LastTask);
        }

        [Fact]
        public void Vehicle_TriesAFreeSeat_IsWarpedAfterFiveTries_AndGetsOutWithThePlayer()
        {
            Start();
            Ped guard = SpawnGuard();
            Vehicle car = Host.AddVehicle("car", Player.Position, 3);
            Host.Seat(Player, car, -1);

            // For five task passes the guard only tries seat 0, given as argument 3 of the enter
            // task, and does not get in.
            Frames(TaskPass * 5);
            Assert.Equal("TASK_ENTER_VEHICLE", guard.LastTask);
            Assert.Equal(0, Arg(guard, 3));
            Assert.False(guard.IsInVehicle());

            // On the sixth pass it is warped straight into seat 0.
            Frames(TaskPass);
            Assert.Equal(car, guard.CurrentVehicle);
            Assert.Equal(0, guard.SeatIndex);

            // Once the player is out, the next pass takes the guard out too.
            Host.Unseat(Player);
            Frames(TaskPass);
            Assert.Equal("TASK_LEAVE_VEHICLE", guard.LastTask);
            Assert.False(guard.IsInVehicle());
        }

        [Fact]
        public void Threat_APedFightingThePlayer_IsEngagedWithTheWeaponForTheRange()
        {
            Start();
            Ped guard = SpawnGuard();
            Ped attacker = AddPed("g_m_y_lost_01", 2f, 20f);
            Host.Attack(attacker);

            // At 17 units the guard meets the attacker with the assault rifle.
            Frames(TaskPass);
            Assert.True(guard.IsInCombatAgainst(attacker));
            Assert.Equal(WeaponHash.AssaultRifle, guard.Weapons.Current.Hash);

            // With the attacker one unit away, the guard switches to the knife.
            attacker.Position = guard.Position + new Vector3(1f, 0f, 0f);
            Frames(TaskPass);
            Assert.Equal(WeaponHash.Knife, guard.Weapons.Current.Hash);
        }

        [Fact]
        public void Threat_FriendlyAndCalmPedsAreLeftAlone()
        {
            Start();
            Ped guard = SpawnGuard();
            // One ped stays calm; the other attacks the player but shares the player's
            // relationship group, and neither draws a fight.
            AddPed("a_m_y_business_01", 5f, 5f);
            Ped friend = AddPed("a_m_y_business_01", 6f, 6f);
            friend.RelationshipGroup = Player.RelationshipGroup;
            Host.Attack(friend);

            Frames(TaskPass);
            Assert.Equal("TASK_STAND_STILL", guard.LastTask);
        }

        [Fact]
        public void Threat_CopsOnlyWhenThePlayerIsWantedOrCopsAreHated()
        {
            Start();
            Ped guard = SpawnGuard();
            // Ped type 6 makes this a cop, and it is left alone while the player has no wanted
            // level.
            Ped cop = AddPed("s_m_y_cop_01", 10f, 10f, 6);
            Frames(TaskPass);
            Assert.False(guard.IsInCombatAgainst(cop));

            // Wanted level 1 makes cops targets, and going back to 0 releases them.
            Game.Player.WantedLevel = 1;
            Frames(TaskPass);
            Assert.True(guard.IsInCombatAgainst(cop));

            Game.Player.WantedLevel = 0;
            Frames(TaskPass);
            Assert.False(guard.IsInCombatAgainst(cop));
            // Activating item 4 turns Hate Cops on, which makes the cop a target with no wanted
            // level.
            SetGuardItem(4, 0, activate: true);
            Frames(TaskPass);
            Assert.True(guard.IsInCombatAgainst(cop));
            Assert.Contains("Hate Cops [x]", Output.ToString());
        }

        [Theory]
        [InlineData("DefaultHateGangs", "g_m_y_lost_01", 7)]
        [InlineData("DefaultHateMerryweather", "s_m_y_merryweather_01", 4)]
        [InlineData("DefaultHateFIB", "s_m_m_fibsec_01", 4)]
        public void Threat_HatedFactionsAreEngaged_ButNotBystanders(string setting, string model, int pedType)
        {
            // Each row runs twice from a fresh reset. The faction ped must be fought only when its
            // setting is true, and the cop and civilian show that with the setting false nothing
            // draws a fight.
            foreach (bool hated in new[] { false, true })
            {
                Host.Reset();
                Start("[BodyguardRelationships]\n" + setting + " = " + hated + "\n");
                Ped guard = SpawnGuard();
                Ped ped = AddPed(model, 10f, 10f, pedType);
                AddPed("s_m_y_cop_01", -5f, 5f, 6);
                AddPed("a_m_y_business_01", 5f, -5f);
                Frames(TaskPass);
                Assert.Equal(hated, guard.IsInCombatAgainst(ped));
                Assert.Equal(hated ? "TASK_COMBAT_PED" : "TASK_STAND_STILL", guard.LastTask);
            }
        }

        [Fact]
        public void Threat_APassiveGuardNeverFights()
        {
            Start();
            Ped guard = SpawnGuard();
            // Three steps right on item 1 set the behavior to Passive.
            SetGuardItem(1, 3);
            Ped attacker = AddPed("g_m_y_lost_01", 2f, 20f);
            Host.Attack(attacker);

            // Two task passes under attack still start no fight.
            Frames(TaskPass * 2);
            Assert.False(guard.IsInCombatAgainst(attacker));
            Assert.Contains("Behavior < Passive >", Output.ToString());
        }

        [Theory]
        [InlineData(1, "TASK_FOLLOW_TO_OFFSET_OF_ENTITY")]
        [InlineData(0, "TASK_COMBAT_PED")]
        public void Retreat_BelowTheThreshold_ButNotWhenAggressive(int behaviorSteps, string task)
        {
            // At 200 health the guard is below half of its default maximum, so the 0.5 threshold
            // is crossed.
            Start("[Bodyguard]\nRetreatHealthThreshold = 0.5\n");
            Ped guard = SpawnGuard();
            // With no step the behavior keeps its starting value and the guard fights on; one step
            // right makes it go back to following the player.
            SetGuardItem(1, behaviorSteps);
            Host.Attack(AddPed("g_m_y_lost_01", 2f, 30f));
            guard.Health = 200;

            Frames(TaskPass);
            Assert.Equal(task, guard.LastTask);
        }

        [Fact]
        public void Command_Hold_StandsStill_AndFightsFromWhereItStands()
        {
            Start();
            Ped guard = SpawnGuard();
            // Five steps on item 0 select Hold, and with the player 40 units away the guard still
            // stands still.
            SetGuardItem(0, 5);
            Player.Position = new Vector3(0f, 40f, 0f);
            Frames(TaskPass);
            Assert.Equal("TASK_STAND_STILL", guard.LastTask);

            Ped attacker = AddPed("g_m_y_lost_01", 2f, 20f);
            Host.Attack(attacker);
            Frames(TaskPass);
            Assert.True(guard.IsInCombatAgainst(attacker));
        }

        [Fact]
        public void Command_Attack_FightsEvenWhenPassive_AndWithNoThreatBoardsThePlayersVehicle()
        {
            Start();
            Ped guard = SpawnGuard();
            // The behavior is set to Passive first, then one step on item 0 selects Attack.
            SetGuardItem(1, 3);
            SetGuardItem(0, 1);
            Host.Seat(Player, Host.AddVehicle("car", Player.Position, 3), -1);
            // With no threat, the Attack command boards the player's car.
            Frames(TaskPass);
            Assert.Equal("TASK_ENTER_VEHICLE", guard.LastTask);

            Ped attacker = AddPed("g_m_y_lost_01", 2f, 20f);
            Host.Attack(attacker);

            // The attacker is fought even though the behavior is Passive.
            Frames(TaskPass);
            Assert.True(guard.IsInCombatAgainst(attacker));
        }

        [Fact]
        public void Command_Stealth_FollowsBehindToTheLeft_AndStaysQuiet()
        {
            Start();
            Ped guard = SpawnGuard();
            // Four steps on item 0 select Stealth.
            SetGuardItem(0, 4);

            Frames(300);
            Assert.Equal("TASK_FOLLOW_TO_OFFSET_OF_ENTITY", guard.LastTask);
            // Arguments 2 to 5 hold 1.5 to the left, 2.5 behind, no height and speed 1.4. Over 300
            // frames no ticker is posted for the guard.
            Assert.Equal(new object[] { -1.5f, -2.5f, 0f, 1.4f }, guard.LastTaskArguments.Skip(2).Take(4));
            Assert.False(Ticker("[Bodyguard 1]"));
        }

        [Fact]
        public void Command_Spread_FollowsAtASideOffset()
        {
            Start();
            Ped guard = SpawnGuard();
            // Three steps select Spread; only the size of the side offset, 3, is fixed, on either
            // side, with the guard 2.5 behind.
            SetGuardItem(0, 3);
            Player.Position = new Vector3(0f, 30f, 0f);

            Frames(TaskPass);
            Assert.Equal(3f, Math.Abs((float)Arg(guard, 2)));
            Assert.Equal(-2.5f, Arg(guard, 3));
        }

        [Fact]
        public void Command_Defensive_BacksAwayFromACloseThreat_AndTheOpenMenuShowsItsBehavior()
        {
            Start();
            Ped guard = SpawnGuard();
            // Two steps select Defensive, and the next presses leave the guard's submenu open so
            // its rows are printed.
            SetGuardItem(0, 2);
            Press(Keys.L, Keys.Down, Keys.Return);
            // The attacker is 3 units from the guard, close enough that the guard backs away,
            // shown as -4 in argument 2 of the nav-mesh move.
            Ped attacker = AddPed("g_m_y_lost_01", 2f, 6f);
            Host.Attack(attacker);

            Frames(TaskPass);
            Assert.Equal("TASK_FOLLOW_NAV_MESH_TO_COORD", guard.LastTask);
            Assert.Equal(-4f, Arg(guard, 2));
            Assert.Contains("Behavior < Defensive >", Output.ToString());

            // Farther out it first steps in front of the player, then fights from there.
            attacker.Position = new Vector3(0f, 15f, 0f);
            Frames(TaskPass);
            Assert.Equal("TASK_FOLLOW_NAV_MESH_TO_COORD", guard.LastTask);
            Assert.Equal(2f, Arg(guard, 2));
            // Placing the guard at the spot in front of the player by hand lets the next pass
            // start the fight.
            guard.Position = new Vector3(0f, 2f, 0f);
            Frames(TaskPass);
            Assert.True(guard.IsInCombatAgainst(attacker));
        }

        [Fact]
        public void Loadout_FromTheMenu_SetsWeaponsHealthArmorAndAccuracy()
        {
            Start();
            Ped guard = SpawnGuard();
            // One step on item 3, then activating it, replaces the weapons and sets 320 health, 50
            // armor, accuracy 95 and the Assault behavior.
            SetGuardItem(3, 1, activate: true);

            Assert.Equal(WeaponHash.MarksmanRifle, guard.Weapons.Current.Hash);
            Assert.True(guard.Weapons.HasWeapon(WeaponHash.SNSPistol) && guard.Weapons.HasWeapon(WeaponHash.SwitchBlade));
            Assert.False(guard.Weapons.HasWeapon(WeaponHash.AssaultRifle));
            Assert.Equal(320, guard.MaxHealth);
            Assert.Equal(50, guard.Armor);
            Assert.Equal(95, guard.Accuracy);
            Assert.Contains("Behavior < Assault >", Output.ToString());
        }

        [Fact]
        public void Progression_EachKillCountsOnce_AndTheFourthLevelsUp()
        {
            Start();
            SpawnGuard();
            // Each attacker fights for 120 frames before it dies, and one frame later the kill
            // counts.
            for (int kill = 1; kill <= 4; kill++)
            {
                Ped attacker = AddPed("g_m_y_lost_01", 2f, 20f);
                Host.Attack(attacker);
                Frames(120);
                attacker.Health = 0;
                Frames(1);
                // After the first kill the guard's submenu is opened and closed without a change,
                // which prints its level line.
                if (kill == 1) SetGuardItem(0, 0);
            }
            Frames(200);

            Assert.Contains("Level 1 | Kills 1", Output.ToString());

            // Single shows that the level-up ticker is posted once and not again in the later
            // frames.
            Assert.Single(Notification.Posted, t => t.Contains("[Bodyguard 1]~w~ reached ~g~Level 2"));
            SetGuardItem(0, 0);
            Assert.Contains("Level 2 | Kills 4", Output.ToString());
        }

        [Fact]
        public void Upkeep_ArmorGainsTwoEvery120Ticks_UpToTheTierCap()
        {
            Start();
            Ped guard = SpawnGuard();
            // From 95, one gain of 2 gives 97, and the next two stop at 100 instead of reaching
            // 101.
            guard.Armor = 95;

            Frames(113);
            Assert.Equal(97, guard.Armor);
            Frames(240);
            Assert.Equal(100, guard.Armor);
        }

        [Fact]
        public void Upkeep_VoiceCalloutsFollowTheGuardsState()
        {
            Start();
            Ped guard = SpawnGuard();
            // With no threat, the latest callout follows the name with "~w~ ~w~"; once the guard
            // is attacked, a capital letter follows instead, so the callout depends on the guard's
            // state.
            Frames(260);
            Assert.StartsWith("~b~[Bodyguard 1]~w~ ~w~", Notification.Posted.Last());

            Host.Attack(AddPed("g_m_y_lost_01", 2f, 20f));
            Frames(260);
            Assert.Matches(@"^~b~\[Bodyguard 1\]~w~ [A-Z]", Notification.Posted.Last());
        }

        [Fact]
        public void SuperSpeed_ClipsetOnFoot_ResetOffFoot()
        {
            Start();
            Ped guard = SpawnGuard();
            // The hurrying clipset is set at spawn, cleared one frame after the guard is seated,
            // and set again within a pass once the guard, following the player on foot, has left
            // the car.
            Assert.Equal("move_m@hurrying@a", guard.MovementClipset);

            Host.Seat(guard, Host.AddVehicle("car", guard.Position, 3), 0);
            Frames(1);
            Assert.Null(guard.MovementClipset);
            Frames(TaskPass);
            Assert.Equal("move_m@hurrying@a", guard.MovementClipset);

            Host.Reset();
            // SuperSpeedValue = 5 gives the jog clipset instead.
            Start("[BodyguardAbilities]\nSuperSpeedValue = 5\n");
            Assert.Equal("move_m@jog", SpawnGuard().MovementClipset);
        }

        [Fact]
        public void SuperStrength_StrikesACloseEnemyWithAMeleeWeapon()
        {
            // The attacker stands one unit from the guard, so within a pass the guard takes the
            // knife. Each strike at strength 20 removes 24 health, and the push sends the attacker
            // along +X, away from the guard, and upward.
            Start("[BodyguardAbilities]\nSuperStrengthValue = 20\n");
            Ped guard = SpawnGuard();
            Ped attacker = AddPed("g_m_y_lost_01", 3f, 3f);
            Host.Attack(attacker);

            Frames(TaskPass);
            Assert.Equal(WeaponHash.Knife, guard.Weapons.Current.Hash);
            Assert.True(attacker.Health < 200);
            Assert.Equal(0, (200 - attacker.Health) % 24);
            Assert.True(attacker.Velocity.X > 0f && attacker.Velocity.Z > 0f);
        }
    }
}
