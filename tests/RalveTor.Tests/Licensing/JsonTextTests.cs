/*
 * Checks the strict JSON reader: which malformed texts it refuses, where its nesting limit lies,
 * and that types, escapes and member order survive a parse and a write.
 */
using RalveTor.Licensing.Json;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>The strict JSON reader every lease, answer, ledger and queue file goes through.</summary>
public class JsonTextTests
{
    [Theory]
    [InlineData("")]
    [InlineData("[1]")]
    [InlineData("{} x")]
    [InlineData("{\"a\":1,}")]
    [InlineData("{\"a\":[1,]}")]
    [InlineData("{\"a\" 1}")]
    [InlineData("{\"a\":1")]
    [InlineData("{a:1}")]
    [InlineData("{\"a\":tru}")]
    [InlineData("{\"a\":\"x\ty\"}")]
    [InlineData("{\"a\":\"\\x\"}")]
    [InlineData("{\"a\":\"\\u12\"}")]
    [InlineData("{\"a\":1-2}")]
    [InlineData("{\"a\":1}\u00a0")]
    public void ParseObject_RefusesMalformedText(string text)
    {
        Assert.Null(JsonText.ParseObject(text));
    }

    [Theory]
    [InlineData(32, true)]
    [InlineData(33, false)]
    public void ParseObject_StopsNestingPast32Levels(int levels, bool read)
    {
        // Builds the given number of objects, each nested in the one before under a, with 1
        // innermost; 32 levels are read and 33 refused.
        string text = string.Concat(Enumerable.Repeat("{\"a\":", levels)) + "1" + new string('}', levels);

        Assert.Equal(read, JsonText.ParseObject(text) != null);
    }

    [Fact]
    public void ParseObject_KeepsTypes_Escapes_AndOrder_ThroughTheWriter()
    {
        const string text = " {\"n\":42,\"big\":12345678901234567890,\"f\":-4.5e1,\"t\":true,\"z\":null,"
            + "\"s\":\"q\\\"\\\\\\/\\n\\u00e9\\u0001\",\"o\":{\"l\":[\"x\",2,{}]}} ";

        JsonObject json = JsonText.ParseObject(text);
        Assert.Equal((42L, true), (json.GetLong("n")!.Value, json.GetBool("t")!.Value));
        // A number beyond long range gives no long, yet it stays readable as a double.
        Assert.Null(json.GetLong("big"));
        Assert.Equal(new object[] { 12345678901234567890d, -45d }, new[] { json.Get("big"), json.Get("f") });
        Assert.Equal("q\"\\/\n\u00e9\u0001", json.GetString("s"));
        // Typed array reads keep only matching items: the string x, and the single empty object.
        Assert.Equal(new[] { "x" }, json.GetObject("o").GetStringArray("l"));
        Assert.Single(json.GetObject("o").GetObjectArray("l"));

        // Setting an existing name replaces its value in place, and a new name goes to the end, as
        // the Names order shows.
        json.Set("n", 7).Set("added", 1);
        Assert.Equal(7L, json.GetLong("n"));
        Assert.Equal(new[] { "n", "big", "f", "t", "z", "s", "o", "added" }, json.Names);
        string written = json.ToJson();
        // Writing is stable: parsing the output and writing it again gives the same text.
        Assert.Equal(written, JsonText.ParseObject(written).ToJson());
    }
}
