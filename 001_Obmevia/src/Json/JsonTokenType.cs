/*
 * Internal token kinds that a JSON reader can produce; Eof marks the end of the input.
 */
namespace Obmevia.Json
{
	internal enum JsonTokenType
	{
		ObjectBegin,
		ObjectEnd,
		Literal,
		Number,
		PairSeperator,
		ArrayBegin,
		ArrayEnd,
		String,
		ItemSeperator,
		Eof,
	}
}
