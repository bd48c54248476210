/*
 * Copies every non-static field, private and inherited ones included, from one object into another
 * by compiling one copy delegate per type and caching it under a lock. Writable fields are
 * assigned in a compiled expression block, and read-only fields are added as reflection calls to
 * the same multicast delegate. Copy<T> uses the static type T, so a derived object passed as a
 * base T gets only the base fields copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Obmevia.Reflection
{
    public static class FieldCopier
    {
        /// <summary>
        /// Keyed by the type passed to Copy, not by the runtime type of the objects.
        /// </summary>
        private static readonly Dictionary<Type, Action<object, object>> _cache = new Dictionary<Type, Action<object, object>>();

        public static void Copy<T>(T source, T dest)
        {
            Copy(source, dest, typeof(T));
        }

        public static void Copy(object source, object dest, Type type)
        {
            var func = GetCopyAction(type);
            func(source, dest);
        }

        private static Action<object, object> GetCopyAction(Type type)
        {
            // The build runs inside the lock, so each type is compiled only once even when threads
            // race.
            lock (_cache)
            {
                if (!_cache.TryGetValue(type, out var func))
                {
                    func = BuildCopier(type);
                    _cache[type] = func;
                }

                return func;
            }
        }

        private static Action<object, object> BuildCopier(Type type)
        {
            var sourceParameter = Expression.Parameter(typeof(object), "source");
            var destParameter = Expression.Parameter(typeof(object), "dest");
            // Both objects must convert to type, or the delegate throws InvalidCastException when
            // it is invoked.
            var sourceVariable = Expression.Convert(sourceParameter, type);
            var destVariable = Expression.Convert(destParameter, type);

            var list = new List<Expression>();
            var readOnlyFields = new List<FieldInfo>();
            foreach (var field in GetFields(type))
            {
                // Expression trees cannot assign init-only fields, so these go through
                // FieldInfo.SetValue instead.
                if (field.IsInitOnly)
                {
                    readOnlyFields.Add(field);
                    continue;
                }

                var dest = Expression.Field(destVariable, field);
                var source = Expression.Field(sourceVariable, field);
                var expression = Expression.Assign(dest, source);
                list.Add(expression);
            }

            var func = Expression.Lambda<Action<object, object>>(Expression.Block(list.DefaultIfEmpty(Expression.Empty())), sourceParameter, destParameter).Compile();
            if (readOnlyFields.Count > 0)
            {
                foreach (var field in readOnlyFields)
                {
                    Action<object, object> action = (s, d) =>
                    {
                        field.SetValue(d, field.GetValue(s));
                    };
                    // Combining delegates runs the compiled assignments first, then each read-only
                    // field in the order it was found.
                    func += action;
                }
            }

            return func;
        }

        private static IEnumerable<FieldInfo> GetFields(Type type)
        {
            // DeclaredFields includes private members at each level, which would be hidden
            // from a lookup on the derived type. Walking up the chain collects derived fields
            // before base ones.
            return type.SelfAndBaseTypes().SelectMany(x => x.DeclaredFields.Where(f => !f.IsStatic));
        }
    }
}
