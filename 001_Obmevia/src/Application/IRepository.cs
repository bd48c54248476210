/*
 * Asynchronous create, modify, delete and find operations for entities identified by a key of type
 * TKey.
 */
using System.Threading.Tasks;

namespace Obmevia.Application
{
	public interface IRepository<TEntity, TKey>
	{
		Task Create(TEntity entity);

		Task Modify(TEntity entity);

		Task Delete(TKey key);

		Task<TEntity> Find(TKey key);
	}
}
