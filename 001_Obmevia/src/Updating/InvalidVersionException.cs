/*
 * Exception for a rejected update; its message names the product, the current version and the new
 * one.
 */
using System;

namespace Obmevia.Updating
{
    /// 版本降级异常
    public class InvalidVersionException : Exception
    {
        public InvalidVersionException(string product, Version currentVersion, Version newVersion) : base("Can't update product " + product + " from version " + currentVersion + " to " + newVersion)
        {
        }
    }
}
