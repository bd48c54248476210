/*
 * Synchronous form of the sequence contracts, plus a factory that returns a SnowflakeIdGenerator
 * for an integer entity type.
 */
namespace Obmevia.Sequences
{
	public interface ISequenceManager
	{
		ISequenceGenerator Get(string name);
	}

	public interface ISequenceGenerator
	{
		int Next();

		int[] Next(int count);
	}

	public interface IEntityIdGeneratorFactory
	{
		SnowflakeIdGenerator GetGenerator(int entityType);
	}
}
