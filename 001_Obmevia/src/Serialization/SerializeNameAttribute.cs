/*
 * Decides the name a member or type gets when serialized: either a fixed name given to the
 * constructor, or the original name converted from an object identifier style to a serialized one.
 * Each style can start from a KnownIdentifierStyle passed to the constructor and be adjusted
 * through optional case, separator, prefix and postfix properties. Changing any of those
 * properties clears a flag, so GetObjectStyle or GetSerializedStyle rebuilds and caches its
 * CodeIdentifierStyle the next time GetSerializeName needs it.
 */
using Obmevia.Coding;
using System;
using Obmevia.Common;
using Obmevia.Text;

namespace Obmevia.Serialization
{
    /// <summary>
    /// 可用于属性与参数的序列化名称格式化指定。
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct,
        AllowMultiple = false, Inherited = true)]
    public sealed class SerializeNameAttribute : Attribute
    {
        /// <summary>
        /// Set only by the string constructor, which rejects null and empty; the other constructors
        /// leave it null, which sends GetSerializeName to the style conversion.
        /// </summary>
        private readonly string _name;
        #region 对象

        #region style

        /// <summary>
        /// Readonly and set only by the KnownIdentifierStyle constructor; when present it is the
        /// base that the Object* properties adjust.
        /// </summary>
        private readonly KnownIdentifierStyle? _objectKnownStyle;

        private char? _objectSeperator;

        private CharCase? _objectFirstChar;

        private CharCase? _objectWordFirstChar;

        private CharCase? _objectNormalChar;

        private string _objectPrefix;

        private string _objectPostfix;

        /// <summary>
        /// The two fields work as a cache: once the flag is true, _objectStyle is reused even when
        /// it is null, and null means no object style was configured.
        /// </summary>
        private bool _objectStyleGenerated;
        private CodeIdentifierStyle _objectStyle;

        #endregion

        /// <summary>
        /// 指定对象的命名格式。
        /// </summary>
        public CharCase? ObjectFirstChar
        {
            get => _objectFirstChar;
            set
            {
                // The comparison keeps the cached style when a property is set to its current
                // value; any real change forces a rebuild.
                if (_objectFirstChar != value)
                {
                    _objectFirstChar = value;
                    _objectStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定对象的命名格式。
        /// </summary>
        public CharCase? ObjectWordFirstChar
        {
            get => _objectWordFirstChar;
            set
            {
                if (_objectWordFirstChar != value)
                {
                    _objectWordFirstChar = value;
                    _objectStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定对象的命名格式。
        /// </summary>
        public CharCase? ObjectNormalChar
        {
            get => _objectNormalChar;
            set
            {
                if (_objectNormalChar != value)
                {
                    _objectNormalChar = value;
                    _objectStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定对象的命名格式。
        /// </summary>
        public char? ObjectSeperator
        {
            get => _objectSeperator;
            set
            {
                if (_objectSeperator != value)
                {
                    _objectSeperator = value;
                    _objectStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定对象的命名格式。
        /// </summary>
        public string ObjectPrefix
        {
            get => _objectPrefix;
            set
            {
                if (_objectPrefix != value)
                {
                    _objectPrefix = value;
                    _objectStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定对象的命名格式。
        /// </summary>
        public string ObjectPostfix
        {
            get => _objectPostfix;
            set
            {
                if (_objectPostfix != value)
                {
                    _objectPostfix = value;
                    _objectStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// Builds the object-side style on first use after a change, from the known style and the
        /// Object* properties, and caches it until one of them changes again.
        /// </summary>
        private CodeIdentifierStyle GetObjectStyle()
        {
            if (!_objectStyleGenerated)
            {
                CodeIdentifierStyle result = null;
                if (_objectKnownStyle.HasValue)
                {
                    result = CodeIdentifierStyle.Known(_objectKnownStyle.Value);
                }

                // When no Object* property is set, the result is the known style alone, or null if
                // the constructor gave none.
                if ((ObjectFirstChar.HasValue)
                    || (ObjectWordFirstChar.HasValue)
                    || (ObjectNormalChar.HasValue)
                    || (ObjectSeperator.HasValue)
                    || (ObjectPrefix != null)
                    || (ObjectPostfix != null)
                )
                {
                    // With no known style, the adjustments apply to a default CodeIdentifierStyle.
                    // Each With call's return value replaces result, in this fixed order.
                    result = result ?? new CodeIdentifierStyle();
                    if (ObjectFirstChar.HasValue)
                    {
                        result = result.WithFirstChar(ObjectFirstChar.Value);
                    }
                    if (ObjectWordFirstChar.HasValue)
                    {
                        result = result.WithWordFirstChar(ObjectWordFirstChar.Value);
                    }
                    if (ObjectNormalChar.HasValue)
                    {
                        result = result.WithNormalChar(ObjectNormalChar.Value);
                    }
                    if (ObjectSeperator.HasValue)
                    {
                        result = result.WithSeperator(ObjectSeperator.Value);
                    }
                    if (ObjectPrefix != null)
                    {
                        result = result.WithPrefix(ObjectPrefix);
                    }
                    if (ObjectPostfix != null)
                    {
                        result = result.WithPostfix(ObjectPostfix);
                    }
                }

                // Stored even when null, so later calls skip the rebuild until a setter clears the
                // flag.
                _objectStyle = result;
                _objectStyleGenerated = true;
            }

            return _objectStyle;
        }

        #endregion

        #region 序列化

        #region style

        /// <summary>
        /// Set only by the KnownIdentifierStyle constructor; unlike the object side, a missing
        /// serialized style gets no default, and names then pass through unchanged.
        /// </summary>
        private readonly KnownIdentifierStyle? _serializedKnownStyle;

        private char? _serializedSeperator;

        private CharCase? _serializedFirstChar;

        private CharCase? _serializedWordFirstChar;

        private CharCase? _serializedNormalChar;

        private string _serializedPrefix;

        private string _serializedPostfix;

        /// <summary>
        /// Same cache pair as the object side, cleared by the Serialized* setters.
        /// </summary>
        private bool _serializedStyleGenerated;
        private CodeIdentifierStyle _serializedStyle;

        #endregion

        /// <summary>
        /// 指定序列化后的命名格式。
        /// </summary>
        public CharCase? SerializedFirstChar
        {
            get => _serializedFirstChar;
            set
            {
                // Clearing the flag is what lets the next GetSerializeName see the new value,
                // instead of the previously cached style.
                if (_serializedFirstChar != value)
                {
                    _serializedFirstChar = value;
                    _serializedStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定序列化后的命名格式。
        /// </summary>
        public CharCase? SerializedWordFirstChar
        {
            get => _serializedWordFirstChar;
            set
            {
                if (_serializedWordFirstChar != value)
                {
                    _serializedWordFirstChar = value;
                    _serializedStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定序列化后的命名格式。
        /// </summary>
        public CharCase? SerializedNormalChar
        {
            get => _serializedNormalChar;
            set
            {
                if (_serializedNormalChar != value)
                {
                    _serializedNormalChar = value;
                    _serializedStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定序列化后的命名格式。
        /// </summary>
        public char? SerializedSeperator
        {
            get => _serializedSeperator;
            set
            {
                if (_serializedSeperator != value)
                {
                    _serializedSeperator = value;
                    _serializedStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定序列化后的命名格式。
        /// </summary>
        public string SerializedPrefix
        {
            get => _serializedPrefix;
            set
            {
                if (_serializedPrefix != value)
                {
                    _serializedPrefix = value;
                    _serializedStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// 指定序列化后的命名格式。
        /// </summary>
        public string SerializedPostfix
        {
            get => _serializedPostfix;
            set
            {
                if (_serializedPostfix != value)
                {
                    _serializedPostfix = value;
                    _serializedStyleGenerated = false;
                }
            }
        }

        /// <summary>
        /// Builds the serialized-side style the same way as GetObjectStyle; a null result here
        /// makes GetSerializeName return the original name.
        /// </summary>
        private CodeIdentifierStyle GetSerializedStyle()
        {
            if (!_serializedStyleGenerated)
            {
                CodeIdentifierStyle result = null;
                if (_serializedKnownStyle.HasValue)
                {
                    result = CodeIdentifierStyle.Known(_serializedKnownStyle.Value);
                }

                if ((SerializedFirstChar.HasValue)
                    || (SerializedWordFirstChar.HasValue)
                    || (SerializedNormalChar.HasValue)
                    || (SerializedSeperator.HasValue)
                    || (SerializedPrefix != null)
                    || (SerializedPostfix != null)
                )
                {
                    // Serialized* properties set without a known style still produce a style,
                    // built on a default CodeIdentifierStyle.
                    result = result ?? new CodeIdentifierStyle();
                    if (SerializedFirstChar.HasValue)
                    {
                        result = result.WithFirstChar(SerializedFirstChar.Value);
                    } 
                    if (SerializedWordFirstChar.HasValue)
                    {
                        result = result.WithWordFirstChar(SerializedWordFirstChar.Value);
                    }
                    if (SerializedNormalChar.HasValue)
                    {
                        result = result.WithNormalChar(SerializedNormalChar.Value);
                    }
                    if (SerializedSeperator.HasValue)
                    {
                        result = result.WithSeperator(SerializedSeperator.Value);
                    }
                    if (SerializedPrefix != null)
                    {
                        result = result.WithPrefix(SerializedPrefix);
                    }
                    if (SerializedPostfix != null)
                    {
                        result = result.WithPostfix(SerializedPostfix);
                    }
                }

                _serializedStyle = result;
                _serializedStyleGenerated = true;
            }

            return _serializedStyle;
        }

        #endregion

        /// <summary>
        /// 使用指定的名称初始化特性实例。
        /// </summary>
        /// <param name="name">序列化后的名称（值、元素名称或属性名称）。如果序列化时可选择输出对象名称，则该属性指定的名称将被忽略。</param>
        /// <exception cref="ArgumentNullException">name 是 null。</exception>
        /// <exception cref="ArgumentEmptyException">name 长度为 0 。</exception>
        public SerializeNameAttribute(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (name.Length == 0)
            {
                throw new ArgumentEmptyException(nameof(name));
            }

            // This form fixes the output name, and GetSerializeName then ignores every style
            // property.
            _name = name;
        }

        /// <summary>
        /// 使用指定的名称初始化特性实例。
        /// </summary>
        /// <param name="serializedStyle">序列化后的名称的格式。</param>
        /// <param name="objectStyle">对象的名称的格式。</param>
        public SerializeNameAttribute(KnownIdentifierStyle serializedStyle, KnownIdentifierStyle objectStyle = KnownIdentifierStyle.PascalCase)
        {
            // objectStyle describes how names are written in code and defaults to PascalCase;
            // serializedStyle describes the form they take after serialization.
            _serializedKnownStyle = serializedStyle;
            _objectKnownStyle = objectStyle;
        }

        /// <summary>
        /// 使用指定的名称初始化特性实例。
        /// </summary>
        public SerializeNameAttribute()
        {
        }

        /// <summary>
        /// 获取序列化的名称（值、元素名称或属性名称）。
        /// </summary>
        public string GetSerializeName(string originalName)
        {
            // A fixed name takes precedence over all style settings.
            if (_name.NotNullNorEmpty())
            {
                return _name;
            }
            else
            {
                // Falls back to PascalCase when neither a known object style nor any Object*
                // property was given, for example with the parameterless constructor and only
                // Serialized* properties set.
                var objectStyle = GetObjectStyle() ?? CodeIdentifierStyle.Known(KnownIdentifierStyle.PascalCase);
                var serializedStyle = GetSerializedStyle();
                // Conversion needs both styles; with no serialized style configured, the original
                // name comes back unchanged.
                if (objectStyle != null && serializedStyle != null)
                {
                    // For example, with the enum constructor given only serializedStyle,
                    // originalName is converted from PascalCase into that serialized style.
                    return CodeIdentifierStyle.Convert(originalName, objectStyle, serializedStyle);
                }

                return originalName;
            }
        }
    }
}
