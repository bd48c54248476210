/*
 * Produces text codes made of prefix, formatted local time, generator id, zero-padded serial
 * number and suffix. Next numbers the codes within one formatted time value from 1 upward, under a
 * lock. When the serial width is used up, it waits until the formatted time changes. The
 * constructor validates and copies the config and fixes the local-time offset once.
 */
using System;
using System.Globalization;

namespace Obmevia.Sequences
{
    public class SnowflakeCodeConfig
    {
        public string Prefix { get; set; }
        public string TimeFormat { get; set; }
        public string GeneratorId { get; set; }
        public int SerialNoLength { get; set; }
        public string Suffix { get; set; }
    }

    public class SnowflakeCodeGenerator
    {
        private readonly SnowflakeCodeConfig _config;
        private readonly string _sequenceFormat;

        private readonly TimeSpan _timeDiff;

        private readonly int _maxSequence;
        private readonly object _lockee = new object();

        private int _sequence;
        private string _time;

        public SnowflakeCodeGenerator(SnowflakeCodeConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (config.TimeFormat == null || config.TimeFormat == "")
            {
                throw new ArgumentException("TimeFormat should be provided.");
            }

            // The two fixed dates differ in every field, so a format that renders both the same
            // contains no time component, and every code would get the same time text.
            var d1 = new DateTime(2000, 1, 2, 3, 4, 5, 6);
            var d2 = new DateTime(2020, 5, 6, 7, 8, 9, 10);

            var s1 = d1.ToString(config.TimeFormat, CultureInfo.InvariantCulture);
            var s2 = d2.ToString(config.TimeFormat, CultureInfo.InvariantCulture);

            if (s1 == s2)
            {
                throw new ArgumentException("Invalid TimeFormat");
            }

            // The upper bound is 9 because 999999999 still fits in an int; ten 9s would overflow
            // int.Parse below.
            if (config.SerialNoLength < 1 || config.SerialNoLength > 9)
            {
                throw new ArgumentOutOfRangeException(nameof(config.SerialNoLength));
            }

            // The config is copied so later changes to the caller's object do not affect this
            // generator.
            _config = new SnowflakeCodeConfig
            {
                Prefix = config.Prefix,
                TimeFormat = config.TimeFormat,
                GeneratorId = config.GeneratorId,
                SerialNoLength = config.SerialNoLength,
                Suffix = config.Suffix,
            };

            var time = DateTime.Now;
            var utcTime = time.ToUniversalTime();
            // The local offset is captured once, so a later change of the machine's offset, such
            // as a daylight-saving switch, is not picked up.
            _timeDiff = time - utcTime;

            _maxSequence = int.Parse(new string('9', _config.SerialNoLength));
            // For example, length 3 gives a maximum of 999 and the format "d3", so serial 7 prints
            // as "007".
            _sequenceFormat = "d" + _config.SerialNoLength.ToString("d");
        }

        public string Next()
        {
            string time;
            int sequence;

            lock (_lockee)
            {
                time = Time();

                if (time == _time)
                {
                    // Serials start at 1 for each new time value, and _sequence holds the next one
                    // to hand out.
                    sequence = _sequence++;
                    if (sequence > _maxSequence)
                    {
                        // Spins while holding the lock until the formatted time changes, so every
                        // caller waits; with a coarse TimeFormat the wait lasts until the smallest
                        // unit it shows rolls over.
                        while (time == _time)
                        {
                            time = Time();
                        }

                        sequence = 1;
                        _sequence = 2;
                        _time = time;
                    }
                }
                else
                {
                    sequence = 1;
                    _sequence = 2;
                    _time = time;
                }
            }

            // Builds the code outside the lock, since it needs only the local time and sequence
            // values.
            return MakeCode(time, sequence);
        }

        private string MakeCode(string time, int sequence)
        {
            // A null Prefix, GeneratorId or Suffix concatenates as empty text.
            return _config.Prefix + time + _config.GeneratorId + sequence.ToString(_sequenceFormat) + _config.Suffix;
        }

        private string Time()
        {
            var utcNow = DateTime.UtcNow;

            var local = utcNow + _timeDiff;

            return local.ToString(_config.TimeFormat);
        }
    }
}
