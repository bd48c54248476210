/*
 * Copies chosen readable, writable, non-static property values between two objects of one type. It
 * does this by compiling a lambda that casts both arguments and assigns each property in turn.
 * Factory methods fix the name list, and the constructor sorts it so that equal name sets give
 * equal copiers. Copy fetches or builds the compiled delegate in a locked static dictionary keyed
 * by copier equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;


namespace Obmevia.Reflection;

public sealed class PropertyCopier : IEquatable<PropertyCopier>
{

    #region Factory methods

    public static PropertyCopier Create(Type type)
    {
        return new PropertyCopier(type, GetPropertyNames(type).ToArray());
    }

    public static PropertyCopier CreatePartial(Type type, params string[] properties)
    {
        return new PropertyCopier(type, properties.ToArray());
    }

    public static PropertyCopier CreateExclude(Type type, params string[] excludedProperties)
    {
        // Except also drops repeated names, so each property is assigned at most once.
        return new PropertyCopier(type,
            GetPropertyNames(type).Except(excludedProperties).ToArray());
    }

    #endregion

    #region Copy

    public void Copy(object source, object dest)
    {
        // Only the first call for a given type and name set compiles; later calls reuse the cached
        // delegate, even from separately created copiers.
        var copy = GetCopyAction(this);
        copy(source, dest);
    }

    #endregion

    #region Copier building

    static IEnumerable<string> GetPropertyNames(Type type)
    {
        return type.GetTypeInfo()
            .GetAllProperties(MemberInfoTypes.Instance)
            .Where(x => x.CanRead && x.CanWrite)
            .Where(x => !x.GetMethod.IsStatic)
            .Select(x => x.Name);
    }

    IEnumerable<PropertyInfo> GetProperties()
    {
        return _type.GetTypeInfo()
            .GetAllProperties(MemberInfoTypes.Instance)
            .Where(x => x.CanRead && x.CanWrite)
            .Where(x => !x.GetMethod.IsStatic)
            .Where(x => _properties.Contains(x.Name));
    }

    Action<object, object> BuildCopier()
    {
        var source = Expression.Parameter(typeof(object), "source");
        var dest = Expression.Parameter(typeof(object), "dest");

        // Both casts run at copy time, so an argument that is not assignable to _type throws
        // InvalidCastException.
        var sourceCoverted = Expression.Convert(source, _type);
        var destConverted = Expression.Convert(dest, _type);

        var body = new List<Expression>();
        foreach (var property in GetProperties())
        {
            //destConverted.<property> = sourceConverted.<property>
            var destValue = Expression.Property(destConverted, property);
            var sourceValue = Expression.Property(sourceCoverted, property);
            Expression copy = Expression.Assign(destValue, sourceValue);
            body.Add(copy);
        }

        var block = Expression.Block(body.DefaultIfEmpty(Expression.Empty()));
        var lambda = Expression.Lambda<Action<object, object>>(block, source, dest);
        return lambda.Compile();
    }

    static Action<object, object> GetCopyAction(PropertyCopier copier)
    {
        // The lock covers lookup and build together, so concurrent first calls compile the
        // delegate only once.
        lock (_cache)
        {
            if (!_cache.TryGetValue(copier, out var action))
            {
                action = copier.BuildCopier();
                _cache[copier] = action;
            }

            return action;
        }
    }

    #endregion

    #region Constructors

    readonly Type _type;
    readonly string[] _properties;

    PropertyCopier(Type type, string[] properties)
    {
        _type = type;
        _properties = properties;
        // Ordinal sorting makes ["B","A"] and ["A","B"] equal cache keys, which lets Equals
        // compare element by element.
        Array.Sort(_properties, StringComparer.Ordinal);
    }

    #endregion

    #region Cache

    static readonly Dictionary<PropertyCopier, Action<object, object>> _cache = new();

    #endregion

    #region Equals, GetHashCode

    public bool Equals(PropertyCopier other)
    {
        if (other == null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (_type != other._type) return false;
        if (_properties.Length != other._properties.Length) return false;

        // Both arrays are sorted and equally long, so pairwise comparison decides equality; for
        // example ["A","B"] against ["A","C"] fails at the second pair.
        return _properties.Zip(other._properties, (l, r) => string.Equals(l, r, StringComparison.Ordinal)).All(x => x);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as PropertyCopier);
    }

    public override int GetHashCode()
    {
        if (_properties == null) return 0;
        var hash = _type.GetHashCode();
        foreach (var property in _properties)
            hash = unchecked(hash * 31 + (property?.GetHashCode() ?? 0));
        return hash;
    }

    #endregion
}
