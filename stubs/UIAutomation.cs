// Stand-in for Windows' UI Automation (UIAutomationClient and UIAutomationTypes): only the types and
// members that src/Bridge.cs uses, answered for the focused field of the stand-in desktop file named by
// BRIDGE_DESKTOP (key=value lines, read afresh at every call; a later line wins), as stubs/user32.c is.
// The field is one line of text laid out 8 px a character and 16 px high at left, top.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Automation.Text;

namespace System.Windows.Automation {
  static class Desktop {
    static string Path { get { return Environment.GetEnvironmentVariable("BRIDGE_DESKTOP") ?? ""; } }
    public static Dictionary<string,string> Read() { var d = new Dictionary<string,string>(); if (File.Exists(Path)) foreach (var line in File.ReadAllLines(Path)) { int i = line.IndexOf('='); if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1); } return d; }
    public static void Write(Dictionary<string,string> d) { File.WriteAllLines(Path, d.Select(p => p.Key + "=" + p.Value)); }
    public static string Get(Dictionary<string,string> d, string k, string fallback) { string v; return d.TryGetValue(k, out v) ? v : fallback; }
    public static int Num(Dictionary<string,string> d, string k) { return int.Parse(Get(d, k, "0")); }
    public static bool Flag(Dictionary<string,string> d, string k, bool fallback) { return Get(d, k, fallback ? "true" : "false") == "true"; }
  }
  public class AutomationElement {
    readonly int hwnd;
    AutomationElement(int hwnd) { this.hwnd = hwnd; }
    public static AutomationElement FocusedElement { get { int h = Desktop.Num(Desktop.Read(), "hwnd"); return h == 0 ? null : new AutomationElement(h); } }
    Dictionary<string,string> Read() { var d = Desktop.Read(); if (Desktop.Num(d, "hwnd") != hwnd) throw new ElementNotAvailableException(); return d; }
    public Information Current { get { var d = Read(); return new Information { ProcessId = Desktop.Num(d, "pid"), NativeWindowHandle = hwnd, IsPassword = Desktop.Flag(d, "password", false), IsEnabled = Desktop.Flag(d, "enabled", true), ControlType = Desktop.Get(d, "control", "Edit") == "Document" ? ControlType.Document : ControlType.Edit, AutomationId = Desktop.Get(d, "automationId", ""), BoundingRectangle = new Rect(Desktop.Num(d, "left"), Desktop.Num(d, "top"), 8 * Desktop.Get(d, "text", "").Length, 16) }; } }
    public int[] GetRuntimeId() { return new[] { 42, hwnd }; }
    /// <summary>
    /// Patterns are named by string here rather than by UI Automation's AutomationPattern objects,
    /// and any listed name other than Value yields a TextPattern.
    /// </summary>
    public bool TryGetCurrentPattern(string pattern, out object found) { var d = Read(); found = null; if (Desktop.Get(d, "patterns", "").Split(' ').Contains(pattern)) found = pattern == ValuePattern.Pattern ? (object)new ValuePattern() : new TextPattern(d); return found != null; }
    public class Information { public int ProcessId, NativeWindowHandle; public bool IsPassword, IsEnabled; public ControlType ControlType; public string AutomationId; public Rect BoundingRectangle; }
  }
  public class ControlType { public static readonly ControlType Edit = new ControlType(), Document = new ControlType(); }
  public class ElementNotAvailableException : InvalidOperationException {}
  /// <summary>
  /// SetValue here writes the text even when the field is marked read-only or disabled, whereas UI
  /// Automation's SetValue throws in those cases.
  /// </summary>
  public class ValuePattern {
    public static readonly string Pattern = "Value";
    public ValuePattern Current { get { return this; } }
    public bool IsReadOnly { get { return Desktop.Flag(Desktop.Read(), "readonly", false); } }
    // Like an edit control given new text, the caret goes to the start.
    public void SetValue(string value) { var d = Desktop.Read(); d["text"] = value; d["selection"] = "0,0"; Desktop.Write(d); }
  }
  public class TextPattern {
    public static readonly string Pattern = "Text", IsReadOnlyAttribute = "IsReadOnly";
    internal readonly string Text; internal readonly int Left, Top; internal readonly bool ReadOnly; readonly int start, end;
    internal TextPattern(Dictionary<string,string> d) { Text = Desktop.Get(d, "text", ""); Left = Desktop.Num(d, "left"); Top = Desktop.Num(d, "top"); ReadOnly = Desktop.Flag(d, "readonly", false); var selection = Desktop.Get(d, "selection", "0,0").Split(','); start = Math.Min(int.Parse(selection[0]), Text.Length); end = Math.Max(start, Math.Min(int.Parse(selection[1]), Text.Length)); }
    public TextPatternRange DocumentRange { get { return new TextPatternRange(this, 0, Text.Length); } }
    public TextPatternRange[] GetSelection() { return new[] { new TextPatternRange(this, start, end) }; }
  }
}

namespace System.Windows.Automation.Text {
  public enum TextPatternRangeEndpoint { Start, End }
  /// <summary>
  /// Only Character exists here; UI Automation's TextUnit also has Format, Word, Line, Paragraph,
  /// Page and Document.
  /// </summary>
  public enum TextUnit { Character }
  public class TextPatternRange {
    readonly TextPattern owner; int start, end;
    internal TextPatternRange(TextPattern owner, int start, int end) { this.owner = owner; this.start = start; this.end = end; }
    int At(TextPatternRangeEndpoint endpoint) { return endpoint == TextPatternRangeEndpoint.Start ? start : end; }
    // An endpoint moved past the other one drags it along, so the range never turns inside out.
    void Move(TextPatternRangeEndpoint endpoint, int to) { if (endpoint == TextPatternRangeEndpoint.Start) { start = to; end = Math.Max(end, to); } else { end = to; start = Math.Min(start, to); } }
    public TextPatternRange Clone() { return new TextPatternRange(owner, start, end); }
    public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) { int from = At(endpoint); Move(endpoint, Math.Max(0, Math.Min(owner.Text.Length, from + count))); return At(endpoint) - from; }
    public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, TextPatternRange target, TextPatternRangeEndpoint targetEndpoint) { Move(endpoint, target.At(targetEndpoint)); }
    public int CompareEndpoints(TextPatternRangeEndpoint endpoint, TextPatternRange target, TextPatternRangeEndpoint targetEndpoint) { return Math.Sign(At(endpoint) - target.At(targetEndpoint)); }
    public string GetText(int max) { string text = owner.Text.Substring(start, end - start); return max >= 0 && text.Length > max ? text.Substring(0, max) : text; }
    /// <summary>
    /// Attributes are named by string here, and any other than IsReadOnly gives null, where UI
    /// Automation returns its NotSupported value.
    /// </summary>
    public object GetAttributeValue(string attribute) { return attribute == TextPattern.IsReadOnlyAttribute ? (object)owner.ReadOnly : null; }
    public Rect[] GetBoundingRectangles() { return end > start ? new[] { new Rect(owner.Left + 8 * start, owner.Top, 8 * (end - start), 16) } : new Rect[0]; }
  }
}
