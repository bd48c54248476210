/*
 * Base exception with a numeric ErrorId, which is -100 unless given, and an EndUserFriendly flag;
 * every constructor ends in the three-argument one.
 */
using System;

namespace Obmevia.Application
{
	public class ServiceException : Exception
	{
		public ServiceException(string message) : this(message, -100) { }

		public ServiceException(string message, int errorId) : this(message, errorId, null) { }
		
		public ServiceException(string message, Exception innerException) : this(message, -100, innerException)
		{
		}

		public ServiceException(string message, int errorId, Exception innerException) : base(message, innerException)
		{
			this.ErrorId = errorId;
		}

		/// <summary>
		/// Sets the flag and returns the same instance, so it can be used inline, as in throw new
		/// ServiceException(msg).Friendly().
		/// </summary>
		public ServiceException Friendly()
		{
			this.EndUserFriendly = true;
			return this;
		}

		public int ErrorId { get; set; }
		public bool EndUserFriendly { get; set; }
	}
}
