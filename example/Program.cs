using RegexStudio.Models;

// RegexStudio.Models: a stretch of text by start and length.
var part = new TextPart(2, 3);
Console.WriteLine($"TextPart {part}: next {part.Next}, contains 4 {part.Contains(4)}, in \"abcdefg\" \"{part.Realize("abcdefg")}\"");

// Obmevia: an object to JSON text and back.
var json = Obmevia.Json.JsonSerialization.ToString(new Dictionary<string, int[]> { ["primes"] = new[] { 2, 3, 5 } });
Console.WriteLine($"JSON {json} -> back {string.Join(",", Obmevia.Json.JsonSerialization.FromString<Dictionary<string, int[]>>(json)["primes"])}");
