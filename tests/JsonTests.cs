/*
 * Tests JSON handling at four levels. These are lenient text parsing and writing, the in-memory
 * tree of JsonValue nodes, and mapping objects to and from trees with attribute control. The last
 * is the serialization facade, including XML. The model classes each exercise one attribute:
 * renaming, ignoring, a fake written in place of an object, construction through a static method
 * or constructor, and per-property factories. Many tests round-trip an object through text and
 * back to show that both directions agree.
 */
using Xunit;
using Obmevia.Json;
using Obmevia.Serialization;

namespace Tests
{
    /// <summary>
    /// Enums are written by name; the round-trip test lowercases "DarkGreen" and still reads it
    /// back, so enum names are matched ignoring case.
    /// </summary>
    public enum JsonShade { Red, DarkGreen }

    public class JsonItem
    {
        /// <summary>
        /// Written and read as "full_name"; Secret is skipped both ways, so it comes back null.
        /// </summary>
        [SerializeName("full_name")] public string Name { get; set; }
        [SerializeIgnore] public string Secret { get; set; }
        public JsonShade Shade { get; set; }
        public int? Age { get; set; }
        /// <summary>
        /// A string property given an array receives that array's JSON text, so {Note: [1, 2]}
        /// yields "[1,2]".
        /// </summary>
        public string Note { get; set; }
        public List<int> Scores { get; set; }
        public IEnumerable<string> Words { get; set; }
        public Dictionary<string, double> Tags { get; set; }
        /// <summary>
        /// Int keys are written as an array of Key/Value objects and still rebuild the dictionary,
        /// while the string-keyed Tags is written as a plain object.
        /// </summary>
        public Dictionary<int, string> ById { get; set; }
        public JsonItem Child { get; set; }
    }

    // A fake stands in for the object when written; a static constructor builds it back.
    public class JsonMoney
    {
        public decimal Amount { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// For 2.5 and "EUR" the fake is the text "2.5 EUR", which is all that gets written.
        /// </summary>
        [SerializeFake] static string Fake(JsonMoney m) => m.Amount + " " + m.Currency;

        [SerializeConstructor]
        static JsonMoney Build(string text) => new JsonMoney { Amount = decimal.Parse(text.Split(' ')[0]), Currency = text.Split(' ')[1] };
    }

    public class JsonPoint
    {
        /// <summary>
        /// Parameters bind to JSON members by name, x to X and y to "why" through its
        /// SerializeName, so the private setters need not be used.
        /// </summary>
        [SerializeConstructor]
        public JsonPoint(int x, [SerializeName("why")] int y) { X = x; Y = y; }
        public JsonPoint() { }
        public int X { get; private set; }
        [SerializeName("why")] public int Y { get; private set; }
    }

    public class JsonMemo
    {
        /// <summary>
        /// Text has no setter, and the "body" name lets {body:'bye'} reach this parameter.
        /// </summary>
        [SerializeConstructor]
        public JsonMemo([SerializeName("body")] string text) { Text = text; }
        public string Text { get; }
    }

    /// <summary>
    /// The static factory is given each property. Returning null drops it, here Hidden; otherwise
    /// the name is lowercased, so the output is {"code":"c"}.
    /// </summary>
    [SerializeProperty]
    public class JsonCustomProps
    {
        public string Code { get; set; }
        public string Hidden { get; set; }

        [SerializeProperty]
        static ISerializeProperty Make(System.Reflection.PropertyInfo p) =>
            p.Name == "Hidden" ? null : new SerializeProperty(p.Name.ToLowerInvariant(), p);
    }

    public class JsonTextTests
    {
        [Fact]
        public void FromString_ReadsLenientText()
        {
            // The input mixes lenient forms: comments, single quotes, unquoted keys, hex numbers,
            // an empty array slot and trailing commas.
            var o = (JsonObject)StringJsonTransformer.FromString(
                "// head\n{ a: 'it\\'s', \"b\": 0x1F, c: [1,,2,], // note\n d: -1.5e2, e: true, f: null, g: \"\\u0041\\n\", h: {}, }");
            Assert.Equal(new[] { "a", "b", "c", "d", "e", "f", "g", "h" }, o.Members.Select(x => x.Key));
            Assert.Equal("it's", o.Member("a").DirectValue);
            // All numbers come back as double; 0x1F reads as 31.
            Assert.Equal(31d, o.Member("b").DirectValue);
            // The empty slot in [1,,2,] becomes null and the trailing comma adds nothing.
            Assert.Equal(new object[] { 1d, null, 2d }, ((JsonArray)o.Member("c")).Elements.Select(x => x.DirectValue));
            Assert.Equal(-150d, o.Member("d").DirectValue);
            // true and null parse to shared instances, so Assert.Same holds.
            Assert.Same(JsonValue.True(), o.Member("e"));
            Assert.Same(JsonValue.Null(), o.Member("f"));
            Assert.Equal("A\n", o.Member("g").DirectValue);
            Assert.Equal(0, ((JsonObject)o.Member("h")).Count);
            // A top-level scalar may be followed by a comment.
            Assert.Equal(7d, StringJsonTransformer.FromString("7 // trailing comment").DirectValue);
        }

        [Theory]
        [InlineData("{\n  \"a\": 1,\n  \"b\": :\n}", 3, 8)]
        [InlineData("[1, 2,\n  nope ]", 2, 6)]
        [InlineData("[1,\t}", 1, 5)]
        public void FromString_MalformedText_TellsRowAndColumn(string text, int row, int column)
        {
            var e = Assert.Throws<InvalidJsonFormatException>(() => StringJsonTransformer.FromString(text));
            Assert.Equal((row, column), (e.Location.Row, e.Location.Column));
            Assert.Equal(text, e.SourceText);
            Assert.Contains($"Line: {row}, Column:{column}", e.Message);
        }

        [Fact]
        public void FromString_DuplicateMemberOrEmptyText_Throws()
        {
            // The two keys differ only in quoting and still clash. A null text throws
            // ArgumentNullException, and ThrowsAny also accepts a subtype for the empty text.
            Assert.Throws<ArgumentException>(() => StringJsonTransformer.FromString("{a: 1, 'a': 2}"));
            Assert.Throws<ArgumentNullException>(() => StringJsonTransformer.FromString(null));
            Assert.ThrowsAny<ArgumentException>(() => StringJsonTransformer.FromString(""));
        }

        [Fact]
        public void ToString_WritesPlainAndIndentedText()
        {
            var v = JsonValue.Object(new[]
            {
                new JsonPair("s", JsonValue.String("q\"\\\n\t\u0001é")),
                new JsonPair("n", JsonValue.Array(new JsonValue[] { JsonValue.Number(1.5), JsonValue.False(), JsonValue.Null() })),
            });
            var plain = "{\"s\":\"q\\\"\\\\\\n\\t\\u0001é\",\"n\":[1.5,false,null]}";
            Assert.Equal(plain, StringJsonTransformer.ToString(v));
            Assert.Equal(plain, v.ToString());
            // A pair prints as an unquoted key, a colon and a space, then the value's compact
            // text.
            Assert.Equal("n: [1.5,false,null]", v.Members[1].ToString());
            var nl = Environment.NewLine;
            // Indented output puts each value on its own line one tab deeper than its key, and
            // each array element one level deeper still.
            Assert.Equal($"{{{nl}\t\"n\":{nl}\t\t[{nl}\t\t\t1.5,{nl}\t\t\tfalse,{nl}\t\t\tnull{nl}\t\t]{nl}}}",
                StringJsonTransformer.ToString(JsonValue.Object(v.Members.Skip(1)), true, true));
            // Parsing the indented form gives back the same tree as the compact text.
            Assert.Equal(plain, StringJsonTransformer.FromString(StringJsonTransformer.ToString(v, true, true)).ToString());
        }

        [Fact]
        public void RecoverMalformattedString_GivesStrictJson() =>
            Assert.Equal("{\"a\":\"x\",\"b\":[1,null,255]}",
                JsonSerialization.RecoverMalformattedString("{ a: 'x', // c\n b: [1,,0xff,], }"));
    }

    public class JsonTreeTests
    {
        [Fact]
        public void Tree_BuildsAndQueries()
        {
            var created = 0;
            // The sequence is enumerated once, since created stays at 2, and the same element
            // instance is returned on every access.
            var arr = JsonValue.Array(new[] { 1, 2 }.Select(i => { created++; return (JsonValue)JsonValue.Number(i); }));
            arr.Add(JsonValue.String("x"));
            Assert.Equal(3, arr.Count);
            Assert.Same(arr.Elements[0], arr.Elements[0]);
            Assert.Equal(2, created);

            var inner = JsonValue.Object();
            inner.Add("b", arr);
            inner.Add("c", JsonValue.String("deep"));
            var root = JsonValue.Object(new[] { new JsonPair("z", JsonValue.Number(0)), new JsonPair("a", inner) });
            // Members keep the order they were added, not key order.
            Assert.Equal(new[] { "z", "a" }, root.Members.Select(m => m.Key));
            // Adding a key that exists throws and leaves Count at 2.
            Assert.Throws<ArgumentException>(() => root.Add("a", JsonValue.Null()));
            Assert.Equal(2, root.Count);
            Assert.Same(inner, root.Member("a"));
            // Member lookup is case-sensitive.
            Assert.Null(root.Member("A"));
            // GetValue follows the key path and returns the final node's direct value. A path that
            // runs into a scalar or a missing key gives null rather than throwing.
            Assert.Equal("deep", root.GetValue("a", "c"));
            Assert.Equal(0d, root.GetValue("z"));
            Assert.Null(root.GetValue("z", "c"));
            Assert.Null(root.GetValue("a", "missing"));
        }
    }

    public class JsonObjectTransformerTests
    {
        /// <summary>
        /// Every property except Note is set, so Note shows how a null member is written.
        /// </summary>
        static JsonItem Sample() => new JsonItem
        {
            Name = "Ann", Secret = "s", Shade = JsonShade.DarkGreen, Age = 30, Scores = new List<int> { 1, 2 },
            Words = new[] { "w" }, Tags = new Dictionary<string, double> { ["k"] = 0.5 },
            ById = new Dictionary<int, string> { [7] = "seven" }, Child = new JsonItem { Name = "Kid" },
        };

        [Fact]
        public void ParseObject_BuildObject_RoundTrip()
        {
            var t = ObjectJsonTransformer.Create();
            var tree = (JsonObject)t.ParseObject(Sample());
            Assert.Equal("Ann", tree.Member("full_name").DirectValue);
            Assert.Null(tree.Member("Secret"));
            Assert.Equal("DarkGreen", tree.Member("Shade").DirectValue);
            // A null property is written as the shared null node, not left out.
            Assert.Same(JsonValue.Null(), tree.Member("Note"));
            Assert.Equal("{\"k\":0.5}", tree.Member("Tags").ToString());
            Assert.Equal("[{\"Key\":7,\"Value\":\"seven\"}]", tree.Member("ById").ToString());

            // The tree passes through text with the enum name lowercased before it is rebuilt.
            tree = (JsonObject)StringJsonTransformer.FromString(tree.ToString().Replace("DarkGreen", "darkgreen"));
            var back = t.BuildObject<JsonItem>(tree);
            Assert.Equal(("Ann", null, JsonShade.DarkGreen, 30), (back.Name, back.Secret, back.Shade, back.Age));
            Assert.Equal(new[] { 1, 2 }, back.Scores);
            Assert.Equal(new[] { "w" }, back.Words);
            Assert.Equal(0.5, back.Tags["k"]);
            Assert.Equal("seven", back.ById[7]);
            Assert.Equal("Kid", back.Child.Name);
            Assert.Null(back.Child.Scores);
            Assert.Equal("[1,2]", t.BuildObject<JsonItem>(StringJsonTransformer.FromString("{Note: [1, 2]}")).Note);

            // ignoreNulls leaves null members out at every depth, including the nested Child.
            var lean = (JsonObject)ObjectJsonTransformer.Create(ignoreNulls: true).ParseObject(Sample());
            Assert.Null(lean.Member("Note"));
            Assert.Null(((JsonObject)lean.Member("Child")).Member("Scores"));
        }

        [Fact]
        public void ParseObject_FakeConstructorAndPropertyAttributes()
        {
            var t = ObjectJsonTransformer.Create();
            // The fake also replaces the object inside an array.
            var money = t.ParseObject(new[] { new JsonMoney { Amount = 2.5m, Currency = "EUR" } });
            Assert.Equal("[\"2.5 EUR\"]", money.ToString());
            var m = t.BuildObject<JsonMoney[]>(money)[0];
            Assert.Equal((2.5m, "EUR"), (m.Amount, m.Currency));

            var p = t.ParseObject(new JsonPoint(1, 2));
            Assert.Equal("{\"X\":1,\"why\":2}", p.ToString());
            var q = t.BuildObject<JsonPoint>(p);
            Assert.Equal((1, 2), (q.X, q.Y));
            Assert.Equal("bye", t.BuildObject<JsonMemo>(StringJsonTransformer.FromString("{body:'bye'}")).Text);

            var c = t.ParseObject(new JsonCustomProps { Code = "c", Hidden = "h" });
            Assert.Equal("{\"code\":\"c\"}", c.ToString());
            Assert.Equal("c", t.BuildObject<JsonCustomProps>(c).Code);
        }

        [Fact]
        public void Dictionary_WithClashingKeys_FallsBackToPairs()
        {
            var t = ObjectJsonTransformer.Create();
            // The string "1" and the char '1' would both become key "1", so the whole dictionary
            // falls back to Key/Value pairs.
            var d = new Dictionary<object, int> { ["1"] = 1, ['1'] = 2 };
            Assert.Equal("[{\"Key\":\"1\",\"Value\":1},{\"Key\":\"1\",\"Value\":2}]", t.ParseObject(d).ToString());
            var h = new System.Collections.Hashtable { [JsonShade.Red] = 1 };
            Assert.Equal("{\"Red\":1}", t.ParseObject(h).ToString());
            // The int key 1 comes back as the double 1d because numbers read back as double; the
            // ArrayList's 2 likewise becomes 2d.
            Assert.Equal("a", t.BuildObject<System.Collections.Hashtable>(t.ParseObject(new System.Collections.Hashtable { [1] = "a" }))[1d]);
            Assert.Equal(new System.Collections.ArrayList { "x", 2d }, t.BuildObject<System.Collections.ArrayList>(t.ParseObject(new System.Collections.ArrayList { "x", 2 })));
        }

        [Fact]
        public void Registry_CustomParser_ReplacesDefault()
        {
            var t = ObjectJsonTransformer.Create();
            // The parser is replaced only in this transformer's registry; the fresh transformer
            // below still uses its default date format.
            t.Registry[typeof(DateTime)] = new DateTimeParser("yyyyMMdd");
            var day = new DateTime(2024, 2, 29);
            Assert.Equal("\"20240229\"", t.ParseObject(day).ToString());
            Assert.Equal(day, t.BuildObject<DateTime>(JsonValue.String("20240229")));
            Assert.Equal("\"2024-02-29 00:00:00\"", ObjectJsonTransformer.Create().ParseObject(day).ToString());

            var at = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);
            var secs = new DateTimeOffset(at).ToUnixTimeSeconds();
            // The custom parser also reads Unix seconds as a number, milliseconds as a string, and
            // the /Date(ms)/ form, each giving back the same instant.
            Assert.Equal(at, t.BuildObject<DateTime>(JsonValue.Number(secs)));
            Assert.Equal(at, t.BuildObject<DateTime>(JsonValue.String((secs * 1000).ToString())));
            Assert.Equal(at, t.BuildObject<DateTime>(JsonValue.String($"/Date({secs * 1000})/")));
        }
    }

    public class JsonSerializationTests
    {
        [Fact]
        public void ToString_FromString_RoundTrip()
        {
            var text = JsonSerialization.ToString(new JsonItem { Name = "Bo", Scores = new List<int> { 3 } });
            // The unset enum is written under its default name "Red".
            Assert.StartsWith("{\"full_name\":\"Bo\",\"Shade\":\"Red\",", text);
            var back = JsonSerialization.FromString<JsonItem>(text);
            Assert.Equal(("Bo", 3), (back.Name, back.Scores.Single()));
            Assert.Equal(new[] { 4, 5 }, (int[])JsonSerialization.FromString("[4, 5]", typeof(int[])));
            // Values of an object-typed dictionary keep their JSON kinds: a double for 5 and a
            // string for 'x'.
            Assert.Equal(new Dictionary<string, object> { ["a"] = 5d, ["b"] = "x" }, JsonSerialization.FromString<Dictionary<string, object>>("{a:5, b:'x'}"));

            var s = new JsonSerializer(ObjectJsonTransformer.Create(true), true, true);
            var indented = s.ToString(new JsonPoint(1, 2));
            // The two true flags give the same tab-indented layout as
            // StringJsonTransformer.ToString with both flags set.
            Assert.StartsWith($"{{{Environment.NewLine}\t\"X\":{Environment.NewLine}\t\t1,", indented);
            Assert.Equal(2, s.FromString<JsonPoint>(indented).Y);
            Assert.Throws<ArgumentNullException>(() => s.FromString<JsonPoint>(null));
        }

        [Fact]
        public void Xml_RoundTrip()
        {
            // The strings are chosen to look like other kinds: empty, a number, a bool and null.
            // The round trip must keep all of them as strings.
            var item = new JsonItem { Name = "", Note = "12", Age = 5, Words = new[] { "", "true" }, Child = new JsonItem { Name = "null" } };
            var xml = JsonSerialization.ToXmlString(item);
            var back = JsonSerialization.FromXmlString<JsonItem>(xml);
            Assert.Equal(("", "12", 5, "null"), (back.Name, back.Note, back.Age, back.Child.Name));
            Assert.Equal(new[] { "", "true" }, back.Words);
            Assert.Null(back.Scores);

            var tree = StringJsonTransformer.FromString("[{a: 'x:s', b: [1, null, true, {}], c: {d: false, e: -0.5}}, '', '  ', 2.5, []]");
            Assert.Equal(tree.ToString(), XmlJsonTransformer.FromXmlString(XmlJsonTransformer.ToXmlString(tree, XmlJsonTransformer.ReadableSettings)).ToString());
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // A culture that writes decimals with a comma; the XML still holds 2.5 and reads back,
            // so numbers are written without regard to the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var x = XmlJsonTransformer.ToXmlString(tree);
                Assert.Equal(tree.ToString(), XmlJsonTransformer.FromXmlString(x).ToString());
                Assert.Contains("<number>2.5</number>", x);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            Assert.Throws<InvalidOperationException>(() => XmlJsonTransformer.FromXmlString("<text>1</text>"));
        }
    }
}
