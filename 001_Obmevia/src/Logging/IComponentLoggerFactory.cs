using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
	/// <summary>
	/// 具有应用程序组件意识的<see cref="ILoggerFactory"/>。用于有针对性地获取符合应用程序约定的<see cref="ILogger"/>。
	/// </summary>
	public interface IComponentLoggerFactory : ILoggerFactory
	{
		/// <summary>
		/// 应用程序组件的名称。
		/// </summary>
		string ComponentName { get; }
	}
}
