/*
 * Exception carrying only a message, visible only within this assembly.
 */
using System;

namespace Obmevia.Updating
{
    internal class UpdateException : Exception
    {
        public UpdateException(string message) : base(message)
        {
        }
    }
}
