/*
 * Async named sequences: the manager returns a generator by name, and the generator hands out one
 * number or an array of count numbers.
 */
using System.Threading.Tasks;

namespace Obmevia.Sequences
{
	public interface IAsyncSequenceManager
	{
		Task<IAsyncSequenceGenerator> Get(string name);
	}

	public interface IAsyncSequenceGenerator
	{
		Task<int> Next();

		Task<int[]> Next(int count);
	}
}
