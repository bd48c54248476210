/*
 * Synchronous form of AsyncExpireCache. It returns a cached loader result and reloads it when the
 * load time plus the expiry span is earlier than now, using the same check, lock, recheck order
 * and the same strict comparison.
 */
using System;
using System.Threading;

namespace Obmevia.Application
{
	public class ExpireCache<T>
	{
		public ExpireCache(Func<T> load, TimeSpan expireTime) : this(load, expireTime.Ticks)
		{

		}

		public ExpireCache(Func<T> load, long expireTicks)
		{
			_load = load;
			_expireTicks = expireTicks;
		}

		public TimeSpan ExpireTime => TimeSpan.FromTicks(_expireTicks);

		public DateTime LoadTimeUtc => new DateTime(_loadTime, DateTimeKind.Utc);

		private readonly Func<T> _load;
		private readonly long _expireTicks;

		private T _value;
		private long _loadTime;

		/// <summary>
		/// 获取缓存的值，如果已经过期则重新加载。
		/// </summary>
		/// <param name="force">强制重新加载。</param>
		public T Get(bool force = false)
		{
			long previous = 0;
			long now = 0;
			if (!force)
			{
				previous = Interlocked.Read(ref _loadTime);
				now = DateTime.UtcNow.Ticks;
			}

			if (force || previous + _expireTicks < now)
			{
				// The lock is taken on the _load delegate. The second check inside it lets threads
				// that waited behind a load reuse that result instead of loading again.
				lock (_load)
				{
					if (!force)
					{
						previous = Interlocked.Read(ref _loadTime);
						now = DateTime.UtcNow.Ticks;
					}

					if (force || previous + _expireTicks < now)
					{
						_value = _load();
						_loadTime = DateTime.UtcNow.Ticks;
					}
				}
			}

			return _value;
		}

		public void Reset()
		{
			// The next Get treats a zero load time as expired and reloads.
			_loadTime = 0;
		}

	}
}
