/*
 * Carries a message and an optional inner exception for a failed software update.
 */
using System;

namespace Obmevia.Updating
{
    public class UpdateFailedException : Exception
    {
        public UpdateFailedException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
