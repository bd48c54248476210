/*
 * Builds 64-bit ids from a 41-bit millisecond count since Epoch, a 10-bit generator id and a
 * 12-bit sequence within each millisecond, leaving the sign bit clear. Timestamps come from one
 * static Stopwatch plus the start time. Dissect splits an id back into its three parts.
 */
using System;
using System.Diagnostics;

namespace Obmevia.Sequences
{
    public class SnowflakeIdGenerator
    {
        #region 常量

        private const int SignBits = 1;
        private const int TimestampBits = 41;
        private const int WorkerIdBits = 10;
        private const int SequenceBits = 12;

        private const int MinGeneratorId = 0;
        private const int MaxGeneratorId = (1 << WorkerIdBits) - 1;

        private const int MinSequence = 0;
        private const int MaxSequence = (1 << SequenceBits) - 1;

        #endregion

        private static readonly DateTime Epoch = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Both fields are shared by all instances: the timestamp is the start offset plus
        /// Stopwatch time, so it only moves forward and ignores wall-clock changes made after the
        /// type is initialised.
        /// </summary>
        private static readonly Stopwatch _watch = Stopwatch.StartNew();
        private static readonly long _startTime = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;

        /// <summary>
        /// 2^41 - 1, which keeps the timestamp to 41 bits.
        /// </summary>
        private const long TimestampMask = 2199023255551;

        private readonly long _generatorIdMask;

        private readonly object _lockee = new object();

        private int _sequence;
        private long _timestamp;

        public SnowflakeIdGenerator(int generatorId)
        {
            if (generatorId < MinGeneratorId || generatorId > MaxGeneratorId)
            {
                throw new ArgumentOutOfRangeException(nameof(generatorId));
            }

            // Stored already shifted past the 12 sequence bits, so MakeId only ORs it in.
            _generatorIdMask = generatorId << SequenceBits;
        }

        public long Next()
        {
            long timestamp, sequence;

            lock (_lockee)
            {
                timestamp = Timestamp();

                if (timestamp == _timestamp)
                {
                    // Allows 4096 ids, 0 to 4095, per millisecond; the next call spins until the
                    // millisecond changes.
                    sequence = _sequence++;
                    if (sequence > MaxSequence)
                    {
                        while (timestamp == _timestamp)
                        {
                            timestamp = Timestamp();
                        }
                        sequence = MinSequence;
                        _sequence = 1;
                        _timestamp = timestamp;
                    }
                }
                else
                {

                    // The first call always takes this branch, because _timestamp starts at 0.
                    sequence = MinSequence;
                    _sequence = 1;
                    _timestamp = timestamp;
                }
            }

            return MakeId(timestamp, sequence);
        }

        private long MakeId(long timestamp, long sequence)
        {
            // For example, timestamp 1000, generator 83 and sequence 5 give (1000 << 22) | (83 <<
            // 12) | 5 = 4194643973.
            return ((timestamp & TimestampMask) << 22) | _generatorIdMask | sequence;
        }

        private long Timestamp()
        {
            return _watch.ElapsedMilliseconds + _startTime;
        }

        public static void Dissect(long id, out DateTime time, out int generatorId, out int sequence)
        {
            // The sign bit is never set, so id >> 22 is exactly the masked millisecond count.
            time = Epoch.AddMilliseconds((id >> 22));
            generatorId = (int)((id >> SequenceBits) & MaxGeneratorId);
            sequence = (int) (id & MaxSequence);
        }
    }
}
