/*
 * Changes a bodyguard ped's on-foot movement animation set for as long as the ped can walk or run
 * normally. Update is meant to be called repeatedly: the _clipsetApplied flag makes the clipset
 * get set once per on-foot stretch and reset once when the ped leaves that state. All errors
 * inside a pass are swallowed, so a failed native call only skips that pass.
 */
using GTA;
using GTA.Math;
using GTA.Native;

namespace PedSelector
{
    public class BodyguardSuperSpeed : BodyguardAbility
    {
        public float Speed { get; set; } = 10.0f;

        private bool _clipsetApplied = false;
        private const float BLEND_TIME = 0.5f;
        private const string FAST_CLIPSET   = "move_m@jog";
        private const string SPRINT_CLIPSET = "move_m@hurrying@a";

        public BodyguardSuperSpeed(Ped ped) : base(ped) { }

        public override void Update()
        {
            try
            {
                // Clearing the flag here means that if the ped becomes valid again, the clipset is
                // requested and applied afresh instead of being assumed still set.
                if (_ped == null || !_ped.Exists() || _ped.IsDead)
                {
                    _clipsetApplied = false;
                    return;
                }

                // Any one of these states (in a vehicle, falling, ragdoll, getting up, swimming,
                // climbing) counts as not on foot and triggers the reset branch below.
                bool onFoot = _ped.IsOnFoot
                    && !_ped.IsInVehicle()
                    && !_ped.IsFalling
                    && !_ped.IsRagdoll
                    && !_ped.IsGettingUp
                    && !_ped.IsSwimming
                    && !_ped.IsClimbing;

                if (onFoot)
                {
                    if (!_clipsetApplied)
                    {
                        // The default Speed of 10 picks the hurrying set; for example, a Speed of
                        // 8 falls below the threshold and picks the jog set instead.
                        string clipset = Speed >= 10.0f ? SPRINT_CLIPSET : FAST_CLIPSET;
                        // The clipset is requested until it has loaded, and only a loaded one is
                        // set, so the flag stays clear until the call can take effect.
                        Function.Call(Hash.REQUEST_ANIM_SET, clipset);
                        if (Function.Call<bool>(Hash.HAS_ANIM_SET_LOADED, clipset))
                        {
                            Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, _ped.Handle, clipset, BLEND_TIME);
                            _clipsetApplied = true;
                        }
                    }
                }
                else
                {
                    // The reset is only sent if a clipset was actually applied, so it is not
                    // repeated on every pass while the ped stays off foot.
                    if (_clipsetApplied)
                    {
                        Function.Call(Hash.RESET_PED_MOVEMENT_CLIPSET, _ped.Handle, BLEND_TIME);
                        _clipsetApplied = false;
                    }
                }
            }
            catch { }
        }
    }
}
