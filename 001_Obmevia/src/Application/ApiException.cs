/*
 * ServiceException for failed interface calls; the message gets a fixed prefix and the default
 * error id is -102.
 */
namespace Obmevia.Application
{
	public class ApiException : ServiceException
	{
		public ApiException(string message) : this(message, -102) { }

		public ApiException(string message, int errorId) : base($"接口调用失败：{message}", errorId) { }
	}
}
