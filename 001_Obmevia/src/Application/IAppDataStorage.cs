/*
 * Contract that supplies the root folder path for application data; AppDataStorage implements it.
 */
namespace Obmevia.Application
{
	public interface IAppDataStorage
	{
		string GetRootFolder();
	}
}
