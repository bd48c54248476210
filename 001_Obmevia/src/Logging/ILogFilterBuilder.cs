/*
 * Produces a built filter; out TFilter lets a builder of a derived filter stand in where a builder
 * of LogFilter is expected.
 */
using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
    public interface ILogFilterBuilder<out TFilter>
        where TFilter: LogFilter
    {
        TFilter Build();
    }
}
