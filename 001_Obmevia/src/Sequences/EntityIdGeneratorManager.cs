/*
 * Creates one SnowflakeIdGenerator per entity type on first request. It packs a 4-bit machine id
 * and a 6-bit type id into the generator's 10-bit id, so different machine and type pairs get
 * different generator ids.
 */
using System;

namespace Obmevia.Sequences
{
    public class MachineId
    {
        public const int Bits = 4;
        /// <summary>
        /// 4 bits allow machine ids 0 to 15.
        /// </summary>
        public const int MaxValue = (1 << Bits) - 1;

        public MachineId(int value)
        {
            if (value > MaxValue || value < 0)
                throw new ArgumentOutOfRangeException($"machineId 应在 0 ~ {MaxValue} 之间");
            Value = value;
        }

        public int Value { get; }
    }

    public class EntityIdGeneratorManager : IEntityIdGeneratorFactory
    {
        public const int TypeBits = 6;
        public const uint MaxTypeId = (1u << TypeBits) - 1;

        private readonly int _machineId;

        /// <summary>
        /// 64 slots, one for each type id from 0 to MaxTypeId.
        /// </summary>
        private readonly SnowflakeIdGenerator[] _generators = new SnowflakeIdGenerator[64];

        public EntityIdGeneratorManager(MachineId machineId)
        {
            _machineId = machineId.Value;
        }

        public SnowflakeIdGenerator GetGenerator(int entityType)
        {
            if (entityType > MaxTypeId || entityType < 0)
                throw new ArgumentOutOfRangeException($"entityType 应在 0 ~ {MaxTypeId} 之间");

            var result = _generators[entityType];
            // The first read is done without the lock; the second read under the lock keeps two
            // threads from both creating a generator for the same type.
            if (result == null)
            {
                lock (_generators)
                {
                    result = _generators[entityType];
                    if (result == null)
                    {
                        // The machine id takes the low 4 bits and the type the next 6. Machine 3
                        // with type 5 gives 3 | 80 = 83, and the largest pair, 15 | 1008, gives
                        // 1023, the highest id SnowflakeIdGenerator accepts.
                        result = new SnowflakeIdGenerator(_machineId | (entityType << MachineId.Bits));
                        _generators[entityType] = result;
                    }
                }
            }

            return result;
        }
    }
}
