using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
namespace AutoMate.Plugins
{
  //
  //  One AML tagline: its action tag and its NAME="value" pairs
  //
  public class AmlParam
  {
    /// <summary>
    /// Names match ignoring case; a repeated name keeps its last value, and a missing one reads as
    /// null.
    /// </summary>
    readonly Dictionary<String, String> values = new Dictionary<String, String>(StringComparer.InvariantCultureIgnoreCase);

    public AmlParam(String actionTag) {
      ActionTag = actionTag;
    }

    public String ActionTag { get; }

    public String this[String name] {
      get { return values.TryGetValue(name, out var value) ? value : null; }
      set { values[name] = value; }
    }
  }

  public static class AmPluginComponent
  {
    // <TAG NAME="value" ... />, an old one may not be closed
    static readonly Regex Tagline = new Regex(@"^\s*<(\w+)((?:\s+\w+\s*=\s*""[^""]*"")*)\s*/?>?\s*$");
    static readonly Regex Pair = new Regex(@"(\w+)\s*=\s*""([^""]*)""");

    //
    //  Returns the param of the tagline, or null for text that is no tagline
    //
    public static AmlParam CreateParam(String aml) {
      // Null is read as empty text, which never matches.
      Match m = Tagline.Match(aml ?? String.Empty);
      if (!m.Success)
        return null;
      AmlParam param = new AmlParam(m.Groups[1].Value);
      foreach (Match pair in Pair.Matches(m.Groups[2].Value)) {
        // A value cannot hold a double quote, hence the HTML decoding: &quot; gives ".
        param[pair.Groups[1].Value] = WebUtility.HtmlDecode(pair.Groups[2].Value);
      }
      return param;
    }
  }
}
