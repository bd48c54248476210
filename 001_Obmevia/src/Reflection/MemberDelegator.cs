/*
 * Turns reflection metadata into compiled delegates that take the target and values as object and
 * cast them to the declared types inside the expression tree. Property getters and setters have
 * their own signatures, while constructors, methods and fields share the CommonFunc and
 * CommonAction shapes of a target plus an object array. Nothing is cached here: every call
 * compiles a new delegate, so callers should keep the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Obmevia.Reflection
{
    public static class MemberDelegator
    {
        public static Func<object, object> PropertyGetter(PropertyInfo property)
        {
            // Returns null instead of throwing for a write-only property or one without a
            // declaring type, so callers must check the result.
            if (property.DeclaringType == null || !property.CanRead) return null;

            var target = Expression.Parameter(typeof(object), "x");
            var castTarget = property.GetMethod.IsStatic ? null : Expression.Convert(target, property.DeclaringType);
            var value = Expression.Property(castTarget, property);

            // The final conversion boxes value-type results so that every property fits
            // Func<object, object>.
            var lambda = Expression.Lambda<Func<object, object>>(Expression.Convert(value, typeof(object)), target);

            return lambda.Compile();
        }

        public static Action<object, object> PropertySetter(PropertyInfo property)
        {
            if (property.DeclaringType == null || !property.CanWrite) return null;

            var target = Expression.Parameter(typeof(object), "x");
            var value = Expression.Parameter(typeof(object), "value");
            var setMethod = property.SetMethod;
            var castTarget = setMethod.IsStatic ? null : Expression.Convert(target, property.DeclaringType);
            // Unboxing null into a value-type property throws NullReferenceException when the
            // setter runs.
            var castValue = Expression.Convert(value, property.PropertyType);

            var body = Expression.Call(castTarget, setMethod, castValue);

            var lambda = Expression.Lambda<Action<object, object>>(body, target, value);

            return lambda.Compile();
        }

        public static CommonFunc CreateFunc(ConstructorInfo constructor)
        {
            // The target is never read; it exists only so that constructors share the CommonFunc
            // signature, which lets callers pass null.
            var target = Expression.Parameter(typeof(object), "target");
            var arguments = Expression.Parameter(typeof(object[]), "arguments");
            var argumentExpressions = CreateParameterExpressions(constructor.GetParameters(), arguments);

            var lambda = Expression.Lambda<CommonFunc>(Expression.Convert(Expression.New(constructor, argumentExpressions), typeof(object)), target, arguments);
            return lambda.Compile();
        }

        public static CommonFunc CreateFunc(MethodInfo method)
        {
            var target = Expression.Parameter(typeof(object), "target");
            // Expression.Call and Expression.Field require a null instance for static members, so
            // the target argument is then ignored.
            var castTarget = method.IsStatic ? null : Expression.Convert(target, method.DeclaringType);

            var arguments = Expression.Parameter(typeof(object[]), "arguments");
            var argumentExpressions = CreateParameterExpressions(method.GetParameters(), arguments);

            var lambda = Expression.Lambda<CommonFunc>(Expression.Convert(Expression.Call(castTarget, method, argumentExpressions), typeof(object)), target, arguments);
            return lambda.Compile();
        }

        public static CommonFunc CreateFunc(FieldInfo field)
        {
            var target = Expression.Parameter(typeof(object), "target");
            var castTarget = field.IsStatic ? null : Expression.Convert(target, field.DeclaringType);

            var fieldExpression = Expression.Field(castTarget, field);
            // A new, unused arguments parameter is created only to match CommonFunc, and the field
            // read ignores whatever array is passed.
            var lambda = Expression.Lambda<CommonFunc>(Expression.Convert(fieldExpression, typeof(object)), target, Expression.Parameter(typeof(object[]), "arguments"));
            return lambda.Compile();
        }

        public static CommonAction CreateAction(this MethodInfo method)
        {
            var target = Expression.Parameter(typeof(object), "target");
            var castTarget = method.IsStatic ? null : Expression.Convert(target, method.DeclaringType);

            var arguments = Expression.Parameter(typeof(object[]), "arguments");
            var argumentExpressions = CreateParameterExpressions(method.GetParameters(), arguments);

            var lambda = Expression.Lambda<CommonAction>(Expression.Call(castTarget, method, argumentExpressions), target, arguments);
            return lambda.Compile();
        }

        public static CommonAction CreateAction(FieldInfo field)
        {
            var target = Expression.Parameter(typeof(object), "target");
            var castTarget = field.IsStatic ? null : Expression.Convert(target, field.DeclaringType);

            var arguments = Expression.Parameter(typeof(object[]), "arguments");
            // The new value is taken from arguments[0], so the array needs at least one element;
            // any extra elements are ignored.
            var argument = Expression.ArrayIndex(arguments, Expression.Constant(0));

            var fieldExpression = Expression.Field(castTarget, field);
            var assignExpression = Expression.Assign(fieldExpression, Expression.Convert(argument, field.FieldType));

            var lambda = Expression.Lambda<CommonAction>(assignExpression, target, arguments);
            return lambda.Compile();
        }

        /// <summary>
        /// Maps parameter i to arguments[i] cast to its declared type: for (int a, string b) and
        /// {5, "x"}, it yields (int)arguments[0] and (string)arguments[1]. A shorter array throws
        /// IndexOutOfRangeException, and surplus elements in a longer one are ignored.
        /// </summary>
        private static Expression[] CreateParameterExpressions(IEnumerable<ParameterInfo> parameters, Expression argumentsParameter) =>
            parameters.Select((parameter, index) => Expression.Convert(Expression.ArrayIndex(argumentsParameter, Expression.Constant(index)), parameter.ParameterType)).ToArray();
    }
}
