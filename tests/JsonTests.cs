/*
 * Round-trips JSON text through ObjectParser.Load and Save into typed objects, and checks the
 * error codes for malformed text and wrongly typed values. Match either yields the loaded value or
 * throws with the error's text, so a failure shows its cause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SOLBENIX.JSON;
using Xunit;

namespace SOLBENIX.Tests
{
  public class JsonTests
  {
    [Fact]
    public void JsonTextLoadsIntoAnObjectAndSavesBack()
    {
      var text = "{\"product_id\": 7, \"product_name\": \"Hat \\\"A\\\" caf\\u00e9\", \"product_page\": \"//shop.example/p/7\", \"is\": [\"hat\", \"new\"], \"unknown\": {\"x\": 1.5}}";
      var info = ObjectParser.Load<ProductInfo>(text).Match(v => v, e => { throw new Exception(e.ToString()); });
      Assert.Equal(7, info.pid);
      Assert.Equal("Hat \"A\" café", info.name);
      // The protocol-relative link loads as an https Uri.
      Assert.Equal(new Uri("https://shop.example/p/7"), info.productPage);
      Assert.Equal(new List<string> { "hat", "new" }, info.types);

      var again = ObjectParser.Load<ProductInfo>(ObjectParser.Save(info)).Match(v => v, e => { throw new Exception(e.ToString()); });
      Assert.Equal(info.pid, again.pid);
      Assert.Equal(info.name, again.name);
      Assert.Equal(info.productPage, again.productPage);
      Assert.Equal(info.types, again.types);
    }

    /// <summary>
    /// One field of each kind: a leading-underscore name, a nullable DateTime, a char, a double,
    /// and an untyped ArrayList holding nulls.
    /// </summary>
    public class Kinds
    {
      public string _id;
      public DateTime? when;
      public char letter;
      public double ratio;
      public ArrayList items;
    }

    [Fact]
    public void EachKindOfFieldSavesAndLoadsBackUnderACommaDecimalCulture()
    {
      var culture = CultureInfo.CurrentCulture;
      // German formatting writes 1.5 as "1,5", so any culture-dependent number formatting would
      // break the round trip. The finally block restores the culture.
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        var when = new DateTime(2026, 12, 14, 3, 0, 0, DateTimeKind.Utc);
        var text = ObjectParser.Save(new Kinds { _id = "k1", when = when, letter = 'x', ratio = 1.5, items = new ArrayList { null, null } });
        var kinds = ObjectParser.Load<Kinds>(text).Match(v => v, e => { throw new Exception(e.ToString()); });
        Assert.Equal("k1", kinds._id);
        Assert.Equal(when, kinds.when);
        Assert.Equal('x', kinds.letter);
        Assert.Equal(1.5, kinds.ratio);
        Assert.Equal(2, kinds.items.Count);
      }
      finally
      {
        CultureInfo.CurrentCulture = culture;
      }
    }

    [Fact]
    public void ParseErrorGivesItsLineAndChar()
    {
      var err = JSON.JSON.Parse("{\n  \"a\": tru\n}").Match(v => null, e => e);
      Assert.Equal("JSON-6", err.code);
      Assert.Contains("(line 1, char 7)\n  \"a\": tru\n       ^", err.message);
      // A malformed exponent is reported as JSON-26.
      Assert.Equal("JSON-26", JSON.JSON.Parse("{\"n\": 1e5-2}").Match(v => null, e => e.code));
    }

    [Fact]
    public void ValuesOfTheWrongKindAreRefused()
    {
      // A fraction for an integer field gives OP-3, null gives OP-7, and an array where an object
      // is expected gives JSON-3.
      Assert.Equal("OP-3", ObjectParser.Load<ProductInfo>("{\"product_id\": 7.5}").Match(v => null, e => e.code));
      Assert.Equal("OP-7", ObjectParser.Load<ProductInfo>("{\"product_id\": null}").Match(v => null, e => e.code));
      Assert.Equal("JSON-3", ObjectParser.Load<ProductInfo>("[1]").Match(v => null, e => e.code));
    }
  }
}
