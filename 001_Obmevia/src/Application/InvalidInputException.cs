/*
 * ServiceException for bad input: the message gets a fixed prefix, the default error id is -101,
 * and it is always marked EndUserFriendly.
 */
namespace Obmevia.Application
{
	public class InvalidInputException : ServiceException
	{
		public InvalidInputException(string message) : this(message, -101) { }

		public InvalidInputException(string message, int errorId) : base($"输入有误：{message}", errorId) 
		{
			EndUserFriendly = true;
		}
	}
}
