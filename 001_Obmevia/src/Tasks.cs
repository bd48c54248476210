/*
 * Shared completed tasks for common results; Completed is the same object as True, and Empty
 * carries a fresh non-null object, unlike Null.
 */
using System.Threading.Tasks;

namespace Obmevia
{
    public static class Tasks
    {
        public static readonly Task<bool> True = Task.FromResult(true);
        public static readonly Task<bool> False = Task.FromResult(false);
        public static readonly Task<int> Zero = Task.FromResult(0);
        public static readonly Task<object> Null = Task.FromResult<object>(null);
        public static readonly Task<object> Empty = Task.FromResult(new object());
        public static readonly Task Completed = True;
    }
}
