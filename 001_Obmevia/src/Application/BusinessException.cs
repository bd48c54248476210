/*
 * ServiceException that keeps its message as given, with default error id -100; both constructors
 * set EndUserFriendly.
 */
namespace Obmevia.Application
{
	public class BusinessException : ServiceException
	{
		public BusinessException(string message) : this(message, -100) { }

		public BusinessException(string message, int errorId) : base(message, errorId) 
		{
			EndUserFriendly = true;
		}
	}
}
