/*
 * Wraps one property as an ISerializeProperty: its name, readability, writability, type and a
 * getter and setter held as delegates, so callers read and write values through GetValue and
 * SetValue rather than through the PropertyInfo.
 */
using System;
using System.Reflection;
using Obmevia.Reflection;

namespace Obmevia.Serialization
{
    public sealed class SerializeProperty : ISerializeProperty
    {
        /// <summary>
        /// Takes readability, writability and type from the PropertyInfo and gets both delegates
        /// from MemberDelegator, then forwards to the explicit constructor. The given name is
        /// stored as passed, even when it differs from the property's own name.
        /// </summary>
        public SerializeProperty(string name, PropertyInfo property) : this(name,
                                                                             property.CanRead,
                                                                             property.CanWrite,
                                                                             property.PropertyType,
                                                                             MemberDelegator.PropertyGetter(property),
                                                                             MemberDelegator.PropertySetter(property))
        {
        }

        /// <summary>
        /// Stores every value as given, with no checks. CanRead and CanWrite are not consulted by
        /// GetValue or SetValue, which just invoke the stored delegates.
        /// </summary>
        public SerializeProperty(string name,
                                 bool canRead,
                                 bool canWrite,
                                 Type propertyType,
                                 Func<object, object?> getter,
                                 Action<object, object?> setter)
        {
            this._name = name;
            this._canRead = canRead;
            this._canWrite = canWrite;
            this._propertyType = propertyType;
            this._getter = getter;
            this._setter = setter;
        }

        public string Name => this._name;

        public bool CanRead => this._canRead;

        public bool CanWrite => this._canWrite;

        public Type PropertyType => this._propertyType;

        public object? GetValue(object target) => this._getter(target);

        public void SetValue(object target, object? value) => this._setter(target, value);

        private readonly string _name;
        private readonly bool _canRead;
        private readonly bool _canWrite;
        private readonly Type _propertyType;
        private readonly Func<object, object?> _getter;
        private readonly Action<object, object?> _setter;
    }
}
