using RegexStudio.Models;

// RegexStudio.Models: a stretch of text by start and length.
var part = new TextPart(2, 3);
Console.WriteLine($"TextPart {part}: next {part.Next}, contains 4 {part.Contains(4)}, in \"abcdefg\" \"{part.Realize("abcdefg")}\"");
