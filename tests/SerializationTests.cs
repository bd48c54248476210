using Xunit;
using Newtonsoft.Json;
using Obmevia.Coding;
using Obmevia.Serialization;

namespace Tests
{
    [SerializeName(KnownIdentifierStyle.SnakeCase)]
    public class SerializationNamed
    {
        public string FirstName { get; set; }
        [SerializeName(KnownIdentifierStyle.CamelCase)] public int ZipCode { get; set; }
        [SerializeName(KnownIdentifierStyle.KabebCase, KnownIdentifierStyle.SnakeCase)] public int home_town_id { get; set; }
        [SerializeName("x")] public int Renamed { get; set; }
        [SerializeIgnore] public int Skipped { get; set; }
        public int ReadOnly => 1;
        public Action Callback { get; set; }
        public int this[int i] { get => i; set { } }

        [SerializeConstructor]
        static SerializationNamed Make(string firstName, [SerializeName(KnownIdentifierStyle.SnakeCase)] int ZipCode) =>
            new SerializationNamed { FirstName = firstName, ZipCode = ZipCode };
    }

    [JsonConverter(typeof(JsonNetConverter))]
    public class SerializationNetItem
    {
        [SerializeName("n")] public string Name { get; set; }
        public List<int> Values { get; set; }
        public SerializationNetPoint Point { get; set; }
    }

    [JsonConverter(typeof(JsonNetConverter))]
    public class SerializationNetPoint
    {
        [SerializeConstructor]
        public SerializationNetPoint(int x, int y) { X = x; Y = y; }
        public int X { get; private set; }
        public int Y { get; private set; }
    }

    [JsonConverter(typeof(JsonNetConverter))]
    public class SerializationNetSpan
    {
        [SerializeConstructor]
        public SerializationNetSpan(int start, [SerializeName("len")] int length) { Start = start; Length = length; }
        public int Start { get; private set; }
        [SerializeName("len")] public int Length { get; private set; }
    }

    [JsonConverter(typeof(JsonNetConverter))]
    public class SerializationNetBag
    {
        [SerializeConstructor] public SerializationNetBag(IDictionary<string, int> items) { Items = items; }
        public IDictionary<string, int> Items { get; }
    }

    [JsonConverter(typeof(JsonNetConverter))]
    public class SerializationNetTag
    {
        public string Text { get; set; }
        [SerializeFake] static string Fake(SerializationNetTag t) => t.Text;
        [SerializeConstructor] static SerializationNetTag Make(string text) => new SerializationNetTag { Text = text };
    }

    public class SerializationContractTests
    {
        [Fact]
        public void Create_GivesPropertiesAndBuilder()
        {
            var type = SerializeTypeFactory.Instance.Create(typeof(SerializationNamed));
            Assert.Equal(new[] { "first_name", "zipCode", "home-town-id", "x" }, type.Properties.Keys);
            Assert.Equal(new[] { "firstName", "zip_code" }, type.BuildParameters.Keys);
            Assert.Null(type.GetSerializeObject);

            var o = (SerializationNamed)type.BuildObject(new object[] { "Al", 9 });
            Assert.Equal(("Al", 9), (o.FirstName, o.ZipCode));

            Assert.Equal("BigCity", new SerializeNameAttribute().GetSerializeName("BigCity"));
            Assert.Equal("_BigCity", new SerializeNameAttribute { SerializedPrefix = "_" }.GetSerializeName("BigCity"));
            Assert.Equal("BIG_CITY", new SerializeNameAttribute(KnownIdentifierStyle.UpperSnakeCase).GetSerializeName("BigCity"));
            Assert.Equal("_bigCity", new SerializeNameAttribute(KnownIdentifierStyle.CamelCase) { SerializedPrefix = "_" }.GetSerializeName("BigCity"));
            Assert.Equal("BigCity", new SerializeNameAttribute(KnownIdentifierStyle.PascalCase) { ObjectSeperator = '_', ObjectFirstChar = CharCase.Lower, ObjectWordFirstChar = CharCase.Lower }.GetSerializeName("big_city"));
        }
    }

    public class SerializationJsonNetTests
    {
        [Fact]
        public void JsonConvert_WritesAndReadsThroughContract()
        {
            var item = new SerializationNetItem { Name = "a", Values = new List<int> { 1, 2 }, Point = new SerializationNetPoint(3, 4) };
            var text = JsonConvert.SerializeObject(item);
            Assert.Equal("{\"n\":\"a\",\"Values\":[1,2],\"Point\":{\"X\":3,\"Y\":4}}", text);

            var back = JsonConvert.DeserializeObject<SerializationNetItem>(
                "{/*c*/\"N\":\"a\",\"skip\":{\"q\":[1,{\"r\":2}]},\"more\":[[3],{}],\"Point\":{\"y\":4,\"z\":{},\"x\":3},\"Values\":[1,2]}");
            Assert.Equal(("a", 3, 4), (back.Name, back.Point.X, back.Point.Y));
            Assert.Equal(new[] { 1, 2 }, back.Values);

            var p = JsonConvert.DeserializeObject<SerializationNetPoint>("{\"x\":5}");
            Assert.Equal((5, 0), (p.X, p.Y));
            Assert.Throws<FormatException>(() => JsonConvert.DeserializeObject<SerializationNetPoint>("[1]"));
            Assert.Throws<FormatException>(() => JsonConvert.DeserializeObject<SerializationNetItem>("5"));
            Assert.Null(JsonConvert.DeserializeObject<SerializationNetItem>("{\"Point\":null}").Point);
            Assert.Equal(3, JsonConvert.DeserializeObject<SerializationNetSpan>(JsonConvert.SerializeObject(new SerializationNetSpan(1, 3))).Length);
            Assert.Equal(2, JsonConvert.DeserializeObject<SerializationNetBag>("{\"a\":2}").Items["a"]);

            var tag = new List<SerializationNetTag> { new SerializationNetTag { Text = "t" } };
            Assert.Equal("[\"t\"]", JsonConvert.SerializeObject(tag));
            Assert.Equal("t", JsonConvert.DeserializeObject<List<SerializationNetTag>>("[\"t\"]")[0].Text);
        }
    }
}
