/*
 * Caches the result of an async loader and reloads it once the load time plus the expiry span is
 * earlier than now. GetAsync checks the age without waiting, then takes a one-slot semaphore and
 * checks again. Concurrent callers that all find the value stale therefore trigger a single load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia.Application
{
	public class AsyncExpireCache<T>
	{
		public AsyncExpireCache(Func<Task<T>> load, TimeSpan expireTime) : this(load, expireTime.Ticks)
		{

		}

		/// <summary>
		/// A SemaphoreSlim is used because a lock cannot be held across the await of the loader.
		/// </summary>
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

		public AsyncExpireCache(Func<Task<T>> load, long expireTicks)
		{
			_load = load;
			_expireTicks = expireTicks;
		}

		public TimeSpan ExpireTime => TimeSpan.FromTicks(_expireTicks);

		public DateTime LoadTimeUtc => new DateTime(_loadTime, DateTimeKind.Utc);

		private readonly Func<Task<T>> _load;
		private readonly long _expireTicks;

		private T _value;
		private long _loadTime;

		/// <summary>
		/// 获取缓存的值，如果已经过期则重新加载。
		/// </summary>
		/// <param name="force">强制重新加载。</param>
		public async Task<T> GetAsync(bool force = false)
		{
			long previous = 0;
			long now = 0;
			if (!force)
			{
				previous = Interlocked.Read(ref _loadTime);
				now = DateTime.UtcNow.Ticks;
			}

			// The comparison is strict. With a load at tick T and a one-minute expiry (600,000,000
			// ticks), a call at exactly T+600,000,000 still gets the cached value. While _loadTime
			// is 0, the first call always loads.
			if (force || previous + _expireTicks < now)
			{
				await _semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					if (!force)
					{
						previous = Interlocked.Read(ref _loadTime);
						now = DateTime.UtcNow.Ticks;
					}

					if (force || previous + _expireTicks < now)
					{
						// If the loader throws, _value and _loadTime keep their old values and the
						// finally block still releases the semaphore.
						_value = await _load().ConfigureAwait(false);
						_loadTime = DateTime.UtcNow.Ticks;
					}
				}
				finally
				{
					_semaphore.Release();
				}
			}

			return _value;
		}

		public void Reset()
		{
			_loadTime = 0;
		}
	}
}
