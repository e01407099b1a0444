/*
 * Plain data holders for a bodyguard: its ped model name, and a named perk whose five numeric
 * bonuses all start at zero unless set.
 */
namespace PedSelector
{
    public class BodyguardPedData
    {
        public string ModelName { get; set; }

        public BodyguardPedData(string modelName)
        {
            ModelName = modelName;
        }
    }

    public class BodyguardPerk
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Each bonus stays 0 unless assigned after construction, because the constructor only
        /// takes the name and description.
        /// </summary>
        public float AccuracyBonus { get; set; } = 0f;
        public float DamageBonus { get; set; } = 0f;

        public float HealthBonus { get; set; } = 0f;
        public float SpeedBonus { get; set; } = 0f;
        public float StrengthBonus { get; set; } = 0f;

        public BodyguardPerk(string name, string desc)
        {
            Name = name;
            Description = desc;
        }
    }
}
