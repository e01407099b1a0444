/*
 * Turns a bodyguard's melee weapon into a knockback attack on nearby hostile peds. Each Update
 * pass is throttled by a cooldown on game time. It then checks that the current weapon is in the
 * melee list and scans peds within 3.5 units. Every living enemy in range is pushed away and
 * upward, loses health and is ragdolled. Exceptions are caught at each level, so one bad target or
 * native call does not stop the rest.
 */
using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace PedSelector
{
    public class BodyguardSuperStrength : BodyguardAbility
    {
        private static readonly WeaponHash[] MeleeHashes = new[]
        {
            WeaponHash.Unarmed,
            WeaponHash.Knife,
            WeaponHash.Bat,
            WeaponHash.Machete,
            WeaponHash.Hatchet,
            WeaponHash.Dagger,
            WeaponHash.Wrench,
            WeaponHash.BattleAxe,
            WeaponHash.PoolCue,
            WeaponHash.SwitchBlade
        };

        public float Strength = 14f;
        /// <summary>
        /// Holds the GameTime of the last hit; it starts at 0, so the first pass is not held back
        /// once game time passes the cooldown.
        /// </summary>
        private int _lastSwingTick = 0;
        private const int SWING_COOLDOWN = 8;

        public BodyguardSuperStrength(Ped ped) : base(ped) { }

        public override void Update()
        {
            try
            {
                if (_ped == null || !_ped.Exists() || _ped.IsDead) return;
                // The cooldown is 8 × 16 = 128 milliseconds of game time between hitting passes.
                if (Game.GameTime - _lastSwingTick < SWING_COOLDOWN * 16) return;

                WeaponHash wh;
                // If the current weapon cannot be read, the pass simply ends without hitting
                // anything.
                try { wh = _ped.Weapons.Current.Hash; }
                catch { return; }

                bool isMelee = Array.IndexOf(MeleeHashes, wh) >= 0;
                if (!isMelee) return;

                var nearby = World.GetNearbyPeds(_ped.Position, 3.5f);
                if (nearby == null || nearby.Length == 0) return;

                foreach (var target in nearby)
                {
                    if (target == null || !target.Exists() || target.IsDead) continue;
                    if (target == _ped) continue;

                    try
                    {
                        bool isEnemy = _ped.IsInCombatAgainst(target) || target.IsEnemy;
                        if (!isEnemy) continue;

                        var direction = target.Position - _ped.Position;
                        var distance  = direction.Length();
                        // Near-zero distances are skipped so that Normalize is never run on a zero
                        // vector; the 3.5 limit repeats the search radius.
                        if (distance < 0.01f || distance > 3.5f) continue;

                        direction.Normalize();
                        // With the default Strength of 14, the target gets a push of 35 along the
                        // direction away from the bodyguard plus 8.4 upward.
                        var force   = direction * (Strength * 2.5f) + Vector3.WorldUp * (Strength * 0.6f);
                        // Damage is Strength × 1.2, truncated, with a floor of 8: Strength 14
                        // gives 16, while Strength 5 gives 6, which is raised to 8.
                        int dmg     = Math.Max(8, (int)(Strength * 1.2f));

                        target.ApplyForce(force, Vector3.Zero, ForceType.MaxForceRot2);
                        target.Health -= dmg;

                        try { Function.Call(Hash.SET_PED_TO_RAGDOLL, target.Handle, 600, 800, 0, true, true, false); }
                        catch { }

                        // The loop is not broken after a hit, so every enemy in range on this pass
                        // is hit before the cooldown starts.
                        _lastSwingTick = Game.GameTime;
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
