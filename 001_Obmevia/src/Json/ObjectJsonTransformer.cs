/*
 * Converts arbitrary .NET objects into a JsonValue tree and builds objects back from such trees.
 * ParseObject hands the value to an Extractor and BuildObject hands the data to a Builder; each
 * tries a fixed chain of strategies and keeps the first non-null result. Nested values recurse
 * through the transformer's public ParseObject and BuildObject, so every child passes through the
 * whole chain and the same registry. Per-type TypeHandler instances come from a cache that may be
 * static and shared. Delegates for collection Add methods are cached statically and keyed by
 * concrete collection type, so all instances share them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Obmevia.Collections;
using Obmevia.Reflection;
using Obmevia.Serialization;

namespace Obmevia.Json
{
	/// <summary>
	/// Entry point for both directions; instances are only obtained through Create, and one
	/// instance carries the null policy, factory, handler cache and parser registry used by every
	/// recursive call it makes.
	/// </summary>
	public class ObjectJsonTransformer
	{
		/// <summary>
		/// Handler cache shared by every instance that uses SerializeTypeFactory.Instance and
		/// passes no cache of its own.
		/// </summary>
		static readonly ConcurrentDictionary<Type, TypeHandler> _defaultCache = new ConcurrentDictionary<Type, TypeHandler>();
		/// <summary>
		/// A stored null means the type has no usable one-argument Add, so later lookups return
		/// null at once instead of scanning methods again.
		/// </summary>
		static readonly ConcurrentDictionary<Type, Action<object, object>> _listAddMethods = new ConcurrentDictionary<Type, Action<object, object>>();
		/// <summary>
		/// Same idea as the list cache, for two-argument Add methods; the map is shared by the
		/// array-form and object-form dictionary builders.
		/// </summary>
		static readonly ConcurrentDictionary<Type, Action<object, object, object>> _dictionaryAddMethods = new ConcurrentDictionary<Type, Action<object, object, object>>();

		private readonly ConcurrentDictionary<Type, TypeHandler> _cache;
		/// <summary>
		/// When true, null property values and null dictionary values are left out during
		/// extraction; dictionary keys are never filtered.
		/// </summary>
		private readonly bool _ignoreNulls;
		private readonly ISerializeTypeFactory _factory;

		/// <summary>
		/// Looked up by exact runtime or target type, so a subclass of a registered type does not
		/// match its base type's parser; entries can be added or replaced per instance.
		/// </summary>
		public readonly Dictionary<Type, IObjectParser> Registry;

		private ObjectJsonTransformer(bool ignoreNulls, ISerializeTypeFactory factory, ConcurrentDictionary<Type, TypeHandler> cache)
		{
			_ignoreNulls = ignoreNulls;
			// A null factory falls back to the singleton, which in turn decides which cache is
			// chosen on the next lines.
			_factory = factory ?? SerializeTypeFactory.Instance;
			Registry = new Dictionary<Type, IObjectParser>();
			// The static cache is used only with the default factory, because handlers are keyed
			// by type alone and one built by another factory would otherwise be returned to
			// instances that never asked for it.
			_cache = cache ?? (_factory == SerializeTypeFactory.Instance ? _defaultCache :  new ConcurrentDictionary<Type, TypeHandler>());
			// ToDictionary makes a fresh copy, so changing one instance's Registry leaves
			// DefaultParsers and other instances untouched.
			Registry = DefaultParsers.ToDictionary(x => x.Key, x => x.Value);
		}

		public static ObjectJsonTransformer Create(bool ignoreNulls = false, ISerializeTypeFactory factory = null, ConcurrentDictionary<Type, TypeHandler> cache = null)
		{
			return new ObjectJsonTransformer(ignoreNulls, factory, cache);
		}

		private TypeHandler GetTypeHandler(Type type)
		{
			// The handler is built at most once per type for each cache, then reused by every
			// later extraction and build of that type.
			return _cache.GetOrAdd(type, t => new TypeHandler(_factory.Create(type)));
		}

		/// <summary>
		/// Every JsonValue subclass maps to the same parser, so values that are already JSON go
		/// through the registry instead of being reflected over as plain objects.
		/// </summary>
		public static readonly Dictionary<Type, IObjectParser> DefaultParsers = new Dictionary<Type, IObjectParser>
		                                                            {
		                                                                    { typeof(string), StringParser.Default },
		                                                                    { typeof(bool), BoolParser.Default },
		                                                                    { typeof(char), CharParser.Default },
		                                                                    { typeof(decimal), DecimalParser.Default },
		                                                                    { typeof(float), SingleParser.Default },
		                                                                    { typeof(double), DoubleParser.Default },
		                                                                    { typeof(long), Int64Parser.Default },
		                                                                    { typeof(ulong), Uint64Parser.Default },
		                                                                    { typeof(int), Int32Parser.Default },
		                                                                    { typeof(uint), Uint32Parser.Default },
		                                                                    { typeof(short), Int16Parser.Default },
		                                                                    { typeof(ushort), Uint16Parser.Default },
		                                                                    { typeof(byte), ByteParser.Default },
		                                                                    { typeof(byte[]), ByteArrayParser.Default },
		                                                                    { typeof(DateTime), DateTimeParser.Default },
		                                                                    { typeof(TimeSpan), TimeSpanParser.Default },
		                                                                    { typeof(Guid), GuidParser.Default },
		                                                                    { typeof(Uri), UriParser.Default },
		                                                                    { typeof(System.Text.Encoding), EncodingParser.Default },
		                                                                    { typeof(Version), VersionParser.Default },
		                                                                    { typeof(System.Collections.Specialized.NameValueCollection), NameValueCollectionParser.Default },

		                                                                    //special
		                                                                    { typeof(JsonValue), JsonValueParser.Default },
		                                                                    { typeof(JsonObject), JsonValueParser.Default },
		                                                                    { typeof(JsonArray), JsonValueParser.Default },
		                                                                    { typeof(JsonString), JsonValueParser.Default },
		                                                                    { typeof(JsonNumber), JsonValueParser.Default },
		                                                                    { typeof(JsonTrue), JsonValueParser.Default },
		                                                                    { typeof(JsonFalse), JsonValueParser.Default },
		                                                                    { typeof(JsonNull), JsonValueParser.Default },
		                                                            };

		public JsonValue ParseObject(object obj)
		{
			// Handled here because Extractor.Extract calls GetType on its target, which cannot be
			// done on null.
			if (obj == null)
				return JsonValue.Null();

			var extractor = new Extractor(obj, this);
			return extractor.Extract();
		}

		public T BuildObject<T>(JsonValue data)
		{
			// Build turns JsonNull and unmatched data into the type's default value, so this cast
			// receives that value rather than a strategy result.
			return (T)BuildObject(data, typeof(T));
		}

		public object BuildObject(JsonValue data, Type type)
		{
			var builder = new Builder(data, this);
			return builder.Build(type);
		}

		/// <summary>
		/// Holds one object being converted; it is created fresh for each ParseObject call,
		/// including every nested one.
		/// </summary>
		class Extractor
		{
			private readonly object _target;
			private readonly ObjectJsonTransformer _transformer;
			public Extractor(object target, ObjectJsonTransformer transformer)
			{
				_target = target;
				_transformer = transformer;
			}

			public JsonValue Extract()
			{
				var type = _target.GetType();

				// Order matters: string and byte[] are registered, so they never reach the
				// enumerable branches; lists come before dictionaries; the generic dictionary
				// check runs before the non-generic one; and plain property extraction is the last
				// resort.
				return TryRegisteredParsers(type)
				       ?? TryFake(type)
				       ?? TryEnum(type)
				       ?? TryArray()
				       ?? TryList()
				       ?? TryDictionary_Generic(type)
				       ?? TryDictionary()
				       ?? TryEnumerable()
				       ?? ExtractObject(type);
			}

			private JsonValue TryRegisteredParsers(Type type)
			{
				IObjectParser p;
				if (!_transformer.Registry.TryGetValue(type, out p))
					return null;

				// The parser gets a callback into the transformer so any values it contains are
				// extracted with the same settings.
				return p.ParseObject(_target, obj => _transformer.ParseObject(obj));
			}

			private JsonValue TryFake(Type type)
			{
				object fake;
				// The handler may supply a substitute to serialize in place of the target; false
				// means none, and the chain moves on.
				if (!_transformer.GetTypeHandler(type).TryGetSerializeFake(_target, out fake))
					return null;

				// The substitute goes back through the whole chain, while a null substitute
				// becomes JSON null.
				if (fake != null)
					return _transformer.ParseObject(fake);

				return JsonValue.Null();
			}

			private JsonValue TryEnum(Type type)
			{
				if (type == null || !type.GetTypeInfo().IsEnum)
					return null;

				// Enum values are written as text from ToString, for example a flags combination
				// becomes its comma-separated names.
				return JsonValue.String(_target.ToString());
			}

			private JsonValue TryArray()
			{
				// Because of array covariance this matches any reference-type array such as
				// string[], while value-type arrays such as int[] are caught later as IList.
				var arr = _target as object[];
				if (arr != null)
					return JsonValue.Array(arr.Select(t => _transformer.ParseObject(t)));

				return null;
			}

			private JsonValue TryList()
			{
				var list = _target as IList;
				if (list != null)
					return JsonValue.Array(list.Cast<object>().Select(item => _transformer.ParseObject(item)));

				return null;
			}

			private JsonValue TryDictionary()
			{
				// Handles non-generic dictionaries whose runtime type has no IDictionary<,>
				// interface, since generic ones were taken by the previous step.
				var d = _target as IDictionary;
				if (d != null)
				{
					var keyValuePairs = (
							            from DictionaryEntry x in d
							            where !_transformer._ignoreNulls || x.Value != null
							            select new KeyValuePair<JsonValue, JsonValue>(_transformer.ParseObject(x.Key),
							                   _transformer.ParseObject(x.Value))).ToList();

					// Keys go through the full chain, so an int key becomes a number and forces
					// the array form, while string and enum keys become strings and allow the
					// object form; an empty dictionary passes All and becomes an empty object.
					if (keyValuePairs.All(x => x.Key is JsonString))
					{
						//might throw ArgumentException when there are duplicated keys
						try
						{
							return JsonValue.Object(keyValuePairs
							                       .Select(x => new JsonPair((string)x.Key.DirectValue, x.Value))
							                       .ToList());
						}
						catch (ArgumentException)
						{
						}
					}

					// Each entry is written as an object with members Key and Value; the Builder's
					// array-form dictionary path reads this shape back.
					return JsonValue.Array(keyValuePairs
					                      .Select(x => JsonValue.Object(new List<JsonPair>(2) { new JsonPair("Key", x.Key), new JsonPair("Value", x.Value) }))
					                      .ToList());
				}

				return null;
			}

			private JsonValue TryDictionary_Generic(Type type)
			{
				// The interface is found by name and then checked against IDictionary<,>, so an
				// unrelated interface with the same name is rejected.
				var di = type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == "IDictionary`2");
				if (di != null && di.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				{
					var keyValuePairs = new List<KeyValuePair<JsonValue, JsonValue>>();
					PropertyInfo pk = null, pv = null;
					// The pairs are read through the non-generic enumerator, and Key and Value
					// properties are looked up by reflection once on the first element's runtime
					// type and reused for the rest.
					var d = (IEnumerable)_target;
					foreach (var pair in d)
					{
						if (pv == null)
							pv = pair.GetType().GetTypeInfo().GetDeclaredProperty("Value");

						var val = pv.GetValue(pair, null);
						// The value is read before the key so that skipped entries never need the
						// key property at all.
						if (val == null && _transformer._ignoreNulls)
							continue;

						if (pk == null)
							pk = pair.GetType().GetTypeInfo().GetDeclaredProperty("Key");

						var key = pk.GetValue(pair, null);

						var jk = _transformer.ParseObject(key);
						var jv = _transformer.ParseObject(val);
						keyValuePairs.Add(new KeyValuePair<JsonValue, JsonValue>(jk, jv));
					}

					// Same rule as the non-generic path: the object form is used only when every
					// key extracted to a JSON string.
					if (keyValuePairs.All(x => x.Key is JsonString))
					{
						//might throw ArgumentException when there are duplicated keys
						try
						{
							return JsonValue.Object(keyValuePairs
							                       .Select(x => new JsonPair((string)x.Key.DirectValue, x.Value))
							                       .ToList());
						}
						catch (ArgumentException)
						{
						}
					}

					return JsonValue.Array(keyValuePairs.Select(x => JsonValue.Object(new List<JsonPair>(2)
					                                                                  {
					                                                                          new JsonPair("Key", x.Key),
					                                                                          new JsonPair("Value", x.Value),
					                                                                  }))
					                                    .ToList());
				}

				return null;
			}

			private JsonValue TryEnumerable()
			{
				var enumerable = _target as IEnumerable;
				if (enumerable != null)
					return JsonValue.Array(enumerable.Cast<object>().Select(e => _transformer.ParseObject(e)));

				return null;
			}

			private JsonValue ExtractObject(Type type)
			{
				var jo = JsonValue.Object(null);
				// The handler decides which properties exist and under which member names they are
				// written.
				var handler = _transformer.GetTypeHandler(type);
				foreach (var property in handler.Properties)
				{
					var sp = property.Value;
					// Properties that cannot be read are left out of the output.
					if (!sp.CanRead)
						continue;

					var val = sp.GetValue(_target);
					// Under _ignoreNulls a null value leaves no member at all, rather than a JSON
					// null.
					if (val == null && _transformer._ignoreNulls)
						continue;

					jo.Add(property.Key, _transformer.ParseObject(val));
				}

				return jo;
			}
		}

		/// <summary>
		/// Holds one JSON value to turn into a requested type; every nested value gets its own
		/// Builder through BuildObjectOfType.
		/// </summary>
		class Builder
		{
			private readonly JsonValue _data;
			private readonly ObjectJsonTransformer _transformer;
			public Builder(JsonValue data, ObjectJsonTransformer transformer)
			{
				_data = data;
				_transformer = transformer;
			}

			public object Build(Type type)
			{
				// JsonNull short-circuits to the type's default before any strategy runs, so a
				// null never reaches the parsers.
				if (_data is JsonNull)
					return type.GetDefaultValue();

				// A strategy returning null counts as no match and the next one runs; a target of
				// type object receives the raw DirectValue of the JSON node.
				var r = TryParsers(type)
				        ?? (type == typeof(object) ? _data.DirectValue : null)
				        ?? TryNullable(type)
				        ?? TryEnum(type)
				        ?? TryConstructor(type)
				        ?? TryArray(type)
				        ?? TryObject(type);

				// Data no strategy accepts, such as a JSON string built as a List<int>, ends as
				// the type's default instead of raising an error.
				if (r == null)
					r = type.GetDefaultValue();

				return r;
			}

			private object TryConstructor(Type type)
			{
				object o;
				// The handler may build the instance straight from the data, using
				// BuildObjectOfType for the values it needs; this runs before the array and object
				// strategies, so it takes precedence over them.
				if (_transformer.GetTypeHandler(type).TryBuildInstance(_data, BuildObjectOfType, out o))
					return o;

				return null;
			}

			private object TryObject(Type type)
			{
				var obj = _data as JsonObject;
				if (obj != null)
				{
					// KeyValuePair comes first, then generic and non-generic dictionaries, and
					// plain property mapping is the fallback.
					return TryObject_KeyValuePair(obj, type)
					       ?? TryObject_Dictionary_Generic(obj, type)
					       ?? TryObject_Dictionary(obj, type)
					       ?? TryObject_Object(obj, type);
				}

				return null;
			}

			private object TryParsers(Type type)
			{
				IObjectParser p;
				if (!_transformer.Registry.TryGetValue(type, out p))
					return null;

				// The callback lets a parser build nested values with this transformer's registry.
				return p.BuildObject(_data, (data, t) => _transformer.BuildObject(data, t));
			}

			private object TryNullable(Type type)
			{
				//Nullable<T>
				if (type.GetTypeInfo().IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					// The underlying type is built instead; a boxed T is accepted wherever T? is
					// expected, for example int? with the number 5 yields a boxed 5.
					var t = type.GenericTypeArguments[0];
					return this.BuildObjectOfType(this._data, t);
				}

				return null;
			}

			private object TryEnum(Type type)
			{
				if (type.GetTypeInfo().IsEnum)
				{
					// Parsing ignores case and also accepts numeric text, so both "red" and "2"
					// are read; a name the enum does not define makes Enum.Parse throw.
					return Enum.Parse(type, Convert.ToString(_data.DirectValue), true);
				}

				return null;
			}

			private object TryArray(Type type)
			{
				var a = _data as JsonArray;
				if (a != null)
				{
					// CLR arrays come first, then generic dictionaries stored as Key/Value arrays,
					// then generic enumerables, and last the non-generic collections.
					var r = TryArray_Array(a, type)
					        ?? TryArray_Dictionary(a, type)
					        ?? TryArray_Array_List(a, type)
					        ?? TryArray_Array_ArrayList(a, type);

					if (r != null)
						return r;
				}

				return null;
			}

			private object TryArray_Array(JsonArray array, Type type)
			{
				if (type.IsArray)
				{
					// The array length is taken from the JSON element count, and each element is
					// built as the array's element type.
					var ret = Array.CreateInstance(type.GetElementType(), array.Count);
					ReadOnlyCollection<JsonValue> elements = array.Elements;
					Type et = type.GetElementType();
					for (int i = 0; i < elements.Count; i++)
					{
						object o = BuildObjectOfType(elements[i], et);
						ret.SetValue(o, i);
					}

					return ret;
				}

				return null;
			}

			/// <summary>
			/// Reads the Key/Value array form the Extractor writes when a dictionary's keys are not
			/// all strings.
			/// </summary>
			private object TryArray_Dictionary(JsonArray array, Type type)
			{
				var info = type.GetTypeInfo();
				var di = type.Name == "IDictionary`2" ? type : info.ImplementedInterfaces.FirstOrDefault(x => x.Name == "IDictionary`2");
				if (di == null || !di.GetTypeInfo().IsGenericType || di.GetGenericTypeDefinition() != typeof(IDictionary<,>))
					return null;

				//IDictionary<,>
				var targs = di.GenericTypeArguments;

				//choose the specific type for interface IDictionary<,>
				var rtype = info.IsAbstract || info.IsInterface ? typeof(Dictionary<,>).MakeGenericType(targs) : type;

				object dictionary = this.CreateInstance(rtype);

				// The first Add with two parameters that accept the key and value types is chosen;
				// for Dictionary<string,int> that is Add(string,int).
				var setValue = _dictionaryAddMethods.GetOrAdd(rtype, t =>
				                                                     {
				                                                             var x = t.GetTypeInfo().GetAllMethods(MemberInfoTypes.Instance).FirstOrDefault(m =>
				                                                                                                                                            {
				                                                                                                                                                    if (m.Name != "Add")
				                                                                                                                                                            return false;

				                                                                                                                                                    var ps = m.GetParameters();
				                                                                                                                                                    if (ps.Length != 2)
				                                                                                                                                                            return false;

				                                                                                                                                                    return ps[0].ParameterType.GetTypeInfo().IsAssignableFrom(targs[0].GetTypeInfo()) &&
				                                                                                                                                                           ps[1].ParameterType.GetTypeInfo().IsAssignableFrom(targs[1].GetTypeInfo());
				                                                                                                                                            });

				                                                             if (x == null)
					                                                             return null;

				                                                             var temp = x.CreateAction();
				                                                             return (target, key, value) => temp(target, key, value);
				                                                     });

				if (setValue == null)
					return null;

				// Every element is cast to JsonObject, so an element of any other kind throws
				// InvalidCastException.
				foreach (JsonObject obj in array.Elements)
				{
					object key = null;
					object value = null;

					// Members are sorted by name so that Key comes before Value whatever their
					// order in the data, for example {"Value":3,"Key":"a"} reads key "a" and value
					// 3; an element with fewer than two members makes First throw.
					var pair = obj.Members.OrderBy(x => x.Key).First();
					if (pair.Key == "Key")
						key = BuildObjectOfType(pair.Value, targs[0]);
					else
						value = BuildObjectOfType(pair.Value, targs[1]);

					// Only the first two members in sorted order are read; any further members are
					// ignored.
					var pair2 = obj.Members.OrderBy(x => x.Key).Skip(1).First();

					if (pair2.Key == "Value")
						value = BuildObjectOfType(pair2.Value, targs[1]);
					else
						key = BuildObjectOfType(pair2.Value, targs[0]);

					setValue(dictionary, key, value);
				}

				return dictionary;
			}

			private object TryArray_Array_List(JsonArray array, Type type)
			{
				var info = type.GetTypeInfo();
				// IEnumerable<T> itself is accepted directly, and other types are matched through
				// the interfaces they implement.
				var ienm = info.IsGenericType && info.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type : info.ImplementedInterfaces.SingleOrDefault(x => x.Name == "IEnumerable`1");
				if (ienm != null)
				{
					var tElement = ienm.GenericTypeArguments[0];

					// Abstract or interface targets become List<T>, while a concrete type is built
					// as itself.
					Type resultType = info.IsAbstract || info.IsInterface ? typeof(List<>).MakeGenericType(tElement) : type;

					var  method = _listAddMethods.GetOrAdd(resultType, t =>
						                                                   {
						                                                           var a = t.GetTypeInfo().GetAllMethods(MemberInfoTypes.Instance).FirstOrDefault(x =>
						                                                                                                                                          {
						                                                                                                                                                  if (x.Name != "Add")
						                                                                                                                                                          return false;

						                                                                                                                                                  var ps = x.GetParameters();
						                                                                                                                                                  if (ps.Length != 1)
						                                                                                                                                                          return false;

						                                                                                                                                                  // A matching Add has exactly one parameter that
						                                                                                                                                                  // accepts T.
						                                                                                                                                                  return ps[0].ParameterType.GetTypeInfo().IsAssignableFrom(tElement.GetTypeInfo());
						                                                                                                                                          });

						                                                           if (a == null)
							                                                           return null;

						                                                           var temp = a.CreateAction();
						                                                           return (target, value) => temp(target, value);
						                                                   });

					if (method == null)
						return null;

					// The instance is created only after a suitable Add is found, so an
					// unsupported type falls through without being constructed.
					var resultList = this.CreateInstance(resultType);

					foreach (var ele in array.Elements)
					{
						// Each element is built as the element type through the full chain before
						// it is added.
						var value = this.BuildObjectOfType(ele, tElement);
						method(resultList, value);
					}

					return resultList;
				}

				return null;
			}

			private object TryArray_Array_ArrayList(JsonArray array, Type type)
			{
				var enumerableInterface = type == typeof(IEnumerable) ? type : type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == "IEnumerable");
				if (enumerableInterface != null)
				{
					// A non-generic dictionary written as Key/Value pairs, or a non-generic list, is built as its own type.
					if (typeof(IDictionary).IsAssignableFrom(type))
					{
						// Entries are added with the raw DirectValue of Key and Value, so no typed
						// conversion takes place.
						var dictionary = (IDictionary)CreateInstance(type.GetTypeInfo().IsInterface ? typeof(Hashmap) : type);
						foreach (JsonObject pair in array.Elements)
							dictionary.Add(pair.Member("Key").DirectValue, pair.Member("Value").DirectValue);
						return dictionary;
					}

					// An IList target is filled in place, using ArrayList when the target is an
					// interface; any other IEnumerable gets an Obmevia Collection holding the raw
					// values.
					var list = typeof(IList).IsAssignableFrom(type) ? (IList)CreateInstance(type.GetTypeInfo().IsInterface ? typeof(ArrayList) : type) : null;
					var collection = new Obmevia.Collections.Collection();
					foreach (var e in array.Elements)
					{
						if (list != null)
							list.Add(e.DirectValue);
						else
							collection.Add(e.DirectValue);
					}

					return list ?? (object)collection;
				}

				return null;
			}

			private object TryObject_KeyValuePair(JsonObject obj, Type type)
			{
				//KeyValuePair<,>
				if (type.GetTypeInfo().IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
				{
					var ta = type.GenericTypeArguments;
					// The first declared constructor is the one taking key and value.
					var  ctor = type.GetTypeInfo().DeclaredConstructors.First();
					object k = null, v = null;
					foreach (var pair in obj.Members)
					{
						// Any member not named Key is treated as the value; with several such
						// members the last one wins.
						if (pair.Key == "Key")
							k = this.BuildObjectOfType(pair.Value, ta[0]);
						else
							v = this.BuildObjectOfType(pair.Value, ta[1]);
					}

					return ctor.Invoke(new[] { k, v });
				}

				return null;
			}

			private object TryObject_Dictionary_Generic(JsonObject obj, Type type)
			{
				//Dictionary<,>
				var di = type.Name == "IDictionary`2" ? type : type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == "IDictionary`2");
				// Matches IDictionary<,> itself or any type that implements it; the object form
				// the Extractor writes comes back here.
				if (di != null && di.GetTypeInfo().IsGenericType && di.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				{
					var targs = di.GenericTypeArguments;

					var rtype = type;
					// Only interfaces are swapped for Dictionary<,> here, while abstract classes
					// are passed to CreateInstance as they are.
					if (rtype.GetTypeInfo().IsInterface)
						rtype = typeof(Dictionary<,>).MakeGenericType(targs);
					object dictionary = this.CreateInstance(rtype);

					var setValue = _dictionaryAddMethods.GetOrAdd(rtype, t =>
						                                                     {
						                                                             var x = t.GetTypeInfo().GetAllMethods(MemberInfoTypes.Instance)
						                                                                      .FirstOrDefault(m =>
						                                                                                      {
							                                                                                      if (m.Name != "Add")
								                                                                                      return false;

							                                                                                      var ps = m.GetParameters();
							                                                                                      if (ps.Length != 2)
								                                                                                      return false;

							                                                                                      return ps[0].ParameterType.GetTypeInfo().IsAssignableFrom(targs[0].GetTypeInfo()) &&
							                                                                                             ps[1].ParameterType.GetTypeInfo().IsAssignableFrom(targs[1].GetTypeInfo());
						                                                                                      });

						                                                             if (x == null)
							                                                             return null;

						                                                             var temp = x.CreateAction();
						                                                             return (target, key, value) => temp(target, key, value);
						                                                     });

					if (setValue == null)
						return null;

					foreach (var pair in obj.Members)
					{
						// Each member name is wrapped as a JSON string and built through the full
						// chain, so the key type must be buildable from a string; enum keys, for
						// example, go through Enum.Parse.
						var key = BuildObjectOfType(JsonValue.String(pair.Key), targs[0]);
						var value = BuildObjectOfType(pair.Value, targs[1]);
						setValue(dictionary, key, value);
					}

					return dictionary;
				}

				return null;
			}

			private object TryObject_Dictionary(JsonObject obj, Type type)
			{
				//Dictionary
				if (type == typeof(IDictionary) || type.GetTypeInfo().ImplementedInterfaces.Contains(typeof(IDictionary)))
				{
					var dt = type;
					if (dt.GetTypeInfo().IsInterface)
						dt = typeof(Hashmap);

					var dictionary = (IDictionary)this.CreateInstance(dt);
					foreach (var pair in obj.Members)
					{
						dictionary.Add(pair.Key, pair.Value.DirectValue);
					}

					return dictionary;
				}

				return null;
			}

			private object TryObject_Object(JsonObject obj, Type type)
			{
				// The instance is created first, and members then set properties on it one by one.
				var r = CreateInstance(type);

				var members = obj.Members;
				var propertyDictionary = _transformer.GetTypeHandler(type).Properties;
				foreach (var pair in members)
				{
					var k = pair.Key;
					ISerializeProperty p;
					// Members with no matching property, or whose property cannot be written, are
					// skipped, so properties missing from the data keep whatever values creation
					// gave them.
					if (!propertyDictionary.TryGetValue(k, out p) || !p.CanWrite)
						continue;

					// The value is built as the property's declared type, which lets nested
					// objects and collections recurse.
					var o = BuildObjectOfType(pair.Value, p.PropertyType);
					p.SetValue(r, o);
				}

				return r;
			}

			private object CreateInstance(Type t)
			{
				// The handler's creation path is tried first, and Activator.CreateInstance is the
				// fallback, which needs a public parameterless constructor.
				var o = _transformer.GetTypeHandler(t).TryCreateInstance();
				if (o != null)
					return o;

				return Activator.CreateInstance(t);
			}

			private object BuildObjectOfType(JsonValue data, Type type)
			{
				// Routes back through the transformer so each nested value gets Build's JsonNull
				// handling and the whole strategy chain.
				return _transformer.BuildObject(data, type);
			}
		}
	}

	/// <summary>
	/// Registered for string in DefaultParsers; it converts in both directions with no use of the
	/// recursion callbacks.
	/// </summary>
	sealed class StringParser : IObjectParser
	{
		internal static readonly StringParser Default = new StringParser();

		public JsonValue ParseObject(object o, ParseObject parse)
		{
			return JsonValue.String((string)o);
		}

		public object BuildObject(JsonValue v, BuildObject build)
		{
			// A non-string JSON value, such as a number, is returned as the text produced by its
			// ToString instead of failing.
			var r = v as JsonString;
			if (r == null)
				return v.ToString();

			return r.DirectValue;
		}
	}
}
