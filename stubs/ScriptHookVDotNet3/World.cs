// Stand-in for the script hook's entities and world (namespace GTA): a tiny world state with only
// the members that PedSelector calls. It has no engine: peds move only where the host puts them,
// and a task is kept, not carried out, except where the natives in Native.cs say otherwise.
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    // Cop, Swat and Army carry their game numbers; other types are given by number.
    public enum PedType { Cop = 6, Swat = 27, Army = 29 }

    public enum ForceType { MaxForceRot2 = 3 }

    public enum WeaponHash : uint
    {
        Unarmed, Knife, Bat, Machete, Hatchet, Dagger, Wrench, BattleAxe, PoolCue, SwitchBlade,
        Pistol, CombatPistol, APPistol, Pistol50, SNSPistol, HeavyPistol, VintagePistol,
        SMG, AssaultSMG, CombatPDW, AssaultRifle, CarbineRifle, SpecialCarbine, BullpupRifle,
        MG, CombatMG, PumpShotgun, AssaultShotgun, BullpupShotgun, HeavyShotgun,
        SniperRifle, HeavySniper, MarksmanRifle
    }

    // No blips exist here: AttachedBlip is always null.
    public sealed class Blip { }

    public struct RelationshipGroup
    {
        public RelationshipGroup(int hash) { Hash = hash; }

        public int Hash { get; }

        public static bool operator ==(RelationshipGroup a, RelationshipGroup b) => a.Hash == b.Hash;
        public static bool operator !=(RelationshipGroup a, RelationshipGroup b) => a.Hash != b.Hash;
        public override bool Equals(object obj) => obj is RelationshipGroup other && other.Hash == Hash;
        public override int GetHashCode() => Hash;
    }

    public struct Model
    {
        private readonly string _name;

        public Model(string name) { _name = name; }

        // A named model streams in at once; with no time to wait, or no name, the request fails.
        public bool Request(int timeout) => !string.IsNullOrEmpty(_name) && timeout > 0;

        public void MarkAsNoLongerNeeded() { }

        public override string ToString() => _name ?? "";
    }

    public sealed class Weapon
    {
        internal Weapon(WeaponHash hash) { Hash = hash; }

        public WeaponHash Hash { get; }
    }

    public sealed class WeaponCollection
    {
        private readonly List<WeaponHash> _weapons = new List<WeaponHash>();

        public Weapon Current { get; private set; } = new Weapon(WeaponHash.Unarmed);

        public bool HasWeapon(WeaponHash hash) => hash == WeaponHash.Unarmed || _weapons.Contains(hash);

        public void Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            if (!_weapons.Contains(hash)) _weapons.Add(hash);
            if (equipNow) Select(hash);
        }

        public void RemoveAll()
        {
            _weapons.Clear();
            Current = new Weapon(WeaponHash.Unarmed);
        }

        internal void Select(WeaponHash hash)
        {
            if (HasWeapon(hash)) Current = new Weapon(hash);
        }
    }

    public abstract class Entity
    {
        internal Entity(Model model, Vector3 position)
        {
            Handle = World.Add(this);
            Model = model;
            Position = position;
            MaxHealth = Health = 200;
        }

        public int Handle { get; }
        public Model Model { get; }
        public Vector3 Position { get; set; }
        // Degrees; 0 faces +Y (forward) with +X to the right.
        public float Heading { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead => Health <= 0;
        public Blip AttachedBlip => null;
        // What the forces applied so far add up to, for an entity of unit mass.
        public Vector3 Velocity { get; private set; }

        public bool Exists() => World.Find(Handle) != null;

        public void ApplyForce(Vector3 direction, Vector3 rotation, ForceType forceType) => Velocity += direction;

        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            double rad = Heading * System.Math.PI / 180.0;
            float sin = (float)System.Math.Sin(rad), cos = (float)System.Math.Cos(rad);
            var right = new Vector3(cos, sin, 0f);
            var forward = new Vector3(-sin, cos, 0f);
            return Position + right * offset.X + forward * offset.Y + Vector3.WorldUp * offset.Z;
        }

        // Two wrappers of one handle are the same entity.
        public static bool operator ==(Entity a, Entity b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public override bool Equals(object obj) => obj is Entity other && other.Handle == Handle;
        public override int GetHashCode() => Handle;
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, PedType pedType) : base(model, position)
        {
            PedType = pedType;
        }

        public PedType PedType { get; }
        public RelationshipGroup RelationshipGroup { get; set; }
        public WeaponCollection Weapons { get; } = new WeaponCollection();
        public int Armor { get; set; }
        public bool IsEnemy { get; set; }
        public bool IsShooting { get; set; }
        public bool IsFalling { get; set; }
        public bool IsRagdoll { get; set; }
        public bool IsGettingUp { get; set; }
        public bool IsSwimming { get; set; }
        public bool IsClimbing { get; set; }
        public Vehicle CurrentVehicle { get; internal set; }
        public bool IsOnFoot => CurrentVehicle == null;
        public bool IsInVehicle() => CurrentVehicle != null;
        public bool IsInCombatAgainst(Ped target) => CombatTarget != null && CombatTarget == target;

        // What the natives in Native.cs keep of the ped, for the host and the tests to read.
        public Ped CombatTarget { get; internal set; }
        public int SeatIndex { get; internal set; }
        public int Group { get; internal set; } = -1;
        public int Accuracy { get; internal set; }
        public string MovementClipset { get; internal set; }
        public string LastTask { get; internal set; }
        public object[] LastTaskArguments { get; internal set; } = new object[0];
    }

    public sealed class Vehicle : Entity
    {
        // Index 0 is the driver seat (-1); passenger seat n is index n + 1.
        private readonly Ped[] _seats;

        internal Vehicle(Model model, Vector3 position, int passengerSeats) : base(model, position)
        {
            _seats = new Ped[passengerSeats + 1];
        }

        public int PassengerCapacity => _seats.Length - 1;

        public bool IsSeatFree(int seat) => seat >= -1 && seat < PassengerCapacity && _seats[seat + 1] == null;

        internal bool Seat(Ped ped, int seat)
        {
            if (!IsSeatFree(seat)) return false;
            Unseat(ped);
            _seats[seat + 1] = ped;
            ped.CurrentVehicle = this;
            ped.SeatIndex = seat;
            ped.Position = Position;
            return true;
        }

        internal static void Unseat(Ped ped)
        {
            Vehicle vehicle = ped.CurrentVehicle;
            if (vehicle == null) return;
            vehicle._seats[ped.SeatIndex + 1] = null;
            ped.CurrentVehicle = null;
        }
    }

    public static class World
    {
        private static readonly Dictionary<int, Entity> Entities = new Dictionary<int, Entity>();
        // Handles are never reused, so a wrapper of a cleared entity stops existing for good.
        private static int _lastHandle = 0;

        internal static int Add(Entity entity)
        {
            Entities[++_lastHandle] = entity;
            return _lastHandle;
        }

        internal static Entity Find(int handle) => Entities.TryGetValue(handle, out Entity entity) ? entity : null;

        internal static IEnumerable<Entity> All => Entities.Values;

        internal static void Clear() => Entities.Clear();

        public static Ped[] GetNearbyPeds(Vector3 position, float radius) =>
            Entities.Values.OfType<Ped>().Where(p => p.Position.DistanceTo(position) <= radius).ToArray();

        public static RelationshipGroup AddRelationshipGroup(string name)
        {
            // A stable hash of the name, so the same name gives the same group.
            int hash = 17;
            foreach (char c in name) hash = hash * 31 + char.ToUpperInvariant(c);
            return new RelationshipGroup(hash);
        }

        // A new ped is a civilian (type 4) in the default group, not the player's.
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f) =>
            new Ped(model, position, (PedType)4) { Heading = heading };
    }
}
