/*
 * Holds a root folder path, plus a process-wide instance slot that stays null until SetInstance is
 * called; SetInstance replaces whatever was stored.
 */
namespace Obmevia.Application
{
	public class AppDataStorage : IAppDataStorage
	{
		public AppDataStorage(string rootFolder)
		{
			_rootFolder = rootFolder;
		}

		private readonly string _rootFolder;

		public string GetRootFolder() => _rootFolder;

		private static IAppDataStorage _instance;

		public static IAppDataStorage Instance => _instance;

		public static void SetInstance(IAppDataStorage value)
		{
			_instance = value;
		}
	}
}
