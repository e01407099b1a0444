// Stand-in for the script hook's GTA.Native (Hash, InputArgument, Function): the natives that
// PedSelector calls, answered from the stand-in world. Any other native is accepted and does nothing.
using System;
using System.Linq;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        GET_PLAYER_GROUP, GET_PLAYER_WANTED_LEVEL, GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, HAS_ANIM_SET_LOADED,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, HAS_ENTITY_CLEAR_LOS_TO_ENTITY, IS_PED_GROUP_MEMBER,
        IS_PED_SHOOTING, IS_VEHICLE_SEAT_FREE, REQUEST_ANIM_SET, RESET_PED_MOVEMENT_CLIPSET, SET_CURRENT_PED_WEAPON,
        SET_PED_ACCURACY, SET_PED_AS_GROUP_MEMBER, SET_PED_CAN_SWITCH_WEAPON, SET_PED_COMBAT_ABILITY,
        SET_PED_COMBAT_ATTRIBUTES, SET_PED_COMBAT_MOVEMENT, SET_PED_COMBAT_RANGE, SET_PED_FLEE_ATTRIBUTES,
        SET_PED_HEARING_RANGE, SET_PED_KEEP_TASK, SET_PED_MOVEMENT_CLIPSET, SET_PED_SEEING_RANGE,
        SET_PED_TO_RAGDOLL, SET_PED_VISUAL_FIELD_CENTER_ANGLE, SET_PED_VISUAL_FIELD_PERIPHERAL_RANGE,
        SET_RELATIONSHIP_BETWEEN_GROUPS, TASK_COMBAT_PED, TASK_ENTER_VEHICLE, TASK_FOLLOW_NAV_MESH_TO_COORD,
        TASK_FOLLOW_TO_OFFSET_OF_ENTITY, TASK_LEAVE_VEHICLE, TASK_STAND_STILL, TASK_WARP_PED_INTO_VEHICLE
    }

    public sealed class InputArgument
    {
        internal readonly object Value;

        private InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) => Run(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments) =>
            (T)Convert.ChangeType(Run(hash, arguments), typeof(T));

        private static object Run(Hash hash, InputArgument[] arguments)
        {
            object[] args = arguments.Select(a => a.Value).ToArray();
            Entity first = args.Length > 0 && args[0] is int handle ? World.Find(handle) : null;
            Entity second = args.Length > 1 && args[1] is int other ? World.Find(other) : null;
            var ped = first as Ped;
            var vehicle = first as Vehicle;

            // A task replaces the ped's last one, so a ped stays in combat only while fighting.
            if (ped != null && hash.ToString().StartsWith("TASK_"))
            {
                ped.LastTask = hash.ToString();
                ped.LastTaskArguments = args;
                ped.CombatTarget = hash == Hash.TASK_COMBAT_PED ? second as Ped : null;
            }

            switch (hash)
            {
                case Hash.GET_PLAYER_GROUP:
                    // Returns the player ped's handle as the group id; in the game this native
                    // gives a separate group number, not a ped handle.
                    return Game.Player.Character.Handle;
                case Hash.SET_PED_AS_GROUP_MEMBER:
                    if (ped != null) ped.Group = (int)args[1];
                    break;
                case Hash.IS_PED_GROUP_MEMBER:
                    return ped != null && ped.Group == (int)args[1];
                case Hash.GET_PLAYER_WANTED_LEVEL:
                    return Game.Player.WantedLevel;
                case Hash.IS_PED_SHOOTING:
                    return ped != null && ped.IsShooting;
                // The stand-in world has no obstacles and keeps no damage sources.
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY:
                    return first != null && second != null;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY:
                    return false;
                case Hash.IS_VEHICLE_SEAT_FREE:
                    return vehicle != null && vehicle.IsSeatFree((int)args[1]);
                case Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS:
                    return vehicle != null ? vehicle.PassengerCapacity : 0;
                case Hash.TASK_WARP_PED_INTO_VEHICLE:
                    if (ped != null && second is Vehicle car) car.Seat(ped, (int)args[2]);
                    break;
                case Hash.TASK_LEAVE_VEHICLE:
                    if (ped != null) Vehicle.Unseat(ped);
                    break;
                case Hash.SET_CURRENT_PED_WEAPON:
                    ped?.Weapons.Select((WeaponHash)(uint)args[1]);
                    break;
                case Hash.SET_PED_ACCURACY:
                    if (ped != null) ped.Accuracy = (int)args[1];
                    break;
                // A requested clip set streams in by the next frame; only a loaded one can be set.
                case Hash.REQUEST_ANIM_SET:
                    Host.RequestedAnimSets.Add((string)args[0]);
                    break;
                case Hash.HAS_ANIM_SET_LOADED:
                    return Host.LoadedAnimSets.Contains((string)args[0]);
                case Hash.SET_PED_MOVEMENT_CLIPSET:
                    if (ped != null && Host.LoadedAnimSets.Contains((string)args[1])) ped.MovementClipset = (string)args[1];
                    break;
                case Hash.RESET_PED_MOVEMENT_CLIPSET:
                    if (ped != null) ped.MovementClipset = null;
                    break;
            }
            return 0;
        }
    }
}
