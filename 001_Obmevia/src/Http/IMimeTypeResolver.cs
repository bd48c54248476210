/*
 * Maps a file extension to a content type, and a content type back to an extension.
 */
namespace Obmevia.Http
{
	public interface IMimeTypeResolver
	{
		string Resolve(string extension);

		string GetExtension(string contentType);
	}
}
