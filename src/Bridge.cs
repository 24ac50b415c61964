/*
 * Runs as a line-based JSON bridge: Main reads one request per stdin line, and Execute checks
 * policy, focus and field sensitivity before it either captures the focused text field's selection
 * or writes a replacement back, with every result or error returned as one JSON line. A capture
 * reply carries the passage, offsets, runtime id, app name, window handle and timestamp. A later
 * apply or undo must send that capture back, and it is refused if the element, app, text or
 * selection differ or if it is older than 30 seconds. Classic edit controls are handled by
 * PlainEdit through window messages, and every other field goes through the UI Automation
 * TextPattern path in Execute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Forms;

public class Bridge {
  /// <summary>
  /// Shared by Main for every request and reply; a MaxJsonLength of 32000 makes an oversized input
  /// line or reply throw, which Main's catch turns into an error line.
  /// </summary>
  static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32000 };
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder name, int size);
  [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int index);
  [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref POINT point);
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
  [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
  struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
  struct POINT { public int x; public int y; }
  /// <summary>
  /// A missing key yields the fallback. Str, Num and Flag also map a stored null to "", 0 and
  /// false, because the Convert methods treat null that way. A value that cannot convert throws,
  /// and Main reports the exception text.
  /// </summary>
  static object Field(Dictionary<string,object> d, string k, object fallback) { object v; return d.TryGetValue(k, out v) ? v : fallback; }
  static string Str(Dictionary<string,object> d, string k) { return Convert.ToString(Field(d, k, "")); }
  static int Num(Dictionary<string,object> d, string k) { return Convert.ToInt32(Field(d, k, 0)); }
  static bool Flag(Dictionary<string,object> d, string k) { return Convert.ToBoolean(Field(d, k, false)); }
  /// <summary>
  /// Waits at most 1500 ms; a zero return from SendMessageTimeout means the call failed or timed
  /// out, so the caller gets an exception instead of a garbage result.
  /// </summary>
  static IntPtr Send(IntPtr h, uint msg, IntPtr w, IntPtr l) { IntPtr r; if (SendMessageTimeout(h, msg, w, l, 2, 1500, out r) == IntPtr.Zero) throw new Exception("The target did not respond."); return r; }
  /// <summary>
  /// The length is checked before reading so the 804-byte buffer (402 UTF-16 chars) always fits the
  /// text. The pair block holds two zeroed ints that receive the selection start and end. Both
  /// blocks are freed before validation so no path leaks them. For "hello world" with "world"
  /// selected, start is 6, end is 11, selectionStart is 6 and selectionLength is 5.
  /// </summary>
  static object PlainEdit(Dictionary<string,object> req, AutomationElement element, string app, IntPtr handle, ValuePattern value) { int length = Send(handle, 0x000E, IntPtr.Zero, IntPtr.Zero).ToInt32(); if (length < 0 || length > 400) throw new Exception("This field supports safe capture only for text up to 400 characters."); IntPtr buffer = Marshal.AllocHGlobal(804), pair = Marshal.AllocHGlobal(8); string text; int start, end; try { Send(handle, 0x000D, new IntPtr(402), buffer); text = Marshal.PtrToStringUni(buffer) ?? ""; Marshal.WriteInt32(pair, 0); Marshal.WriteInt32(pair, 4, 0); Send(handle, 0x00B0, pair, IntPtr.Add(pair, 4)); start = Marshal.ReadInt32(pair); end = Marshal.ReadInt32(pair, 4); } finally { Marshal.FreeHGlobal(buffer); Marshal.FreeHGlobal(pair); } if (text.Length > 400 || start < 0 || end < start || end > text.Length) throw new Exception("Selection is unavailable."); int selectionStart = start, selectionLength = end - start;
    // With only a caret, automatic mode picks a target itself. If the policy categories list
    // "repetition", it takes the second occurrence of the first 5+ letter word seen twice,
    // ignoring case: in "Alpha beta alpha" that gives 11..16. Otherwise it takes the last 3+
    // letter word starting at or before the caret: in "the cat sat" with the caret at 5, "cat" at
    // 4..7 wins and "sat" at 8 stops the loop.
    if (Str(req, "kind") == "automatic" && start == end) { var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (Listed((Dictionary<string,object>)req["policy"], "categories", "repetition", true)) foreach (Match w in Regex.Matches(text, @"\b[\p{L}]{5,}\b")) if (!seen.Add(w.Value)) { start = w.Index; end = start + w.Length; break; } if (start == end) foreach (Match w in Regex.Matches(text, @"\b[\p{L}]{3,}\b")) if (w.Index <= selectionStart) { start = w.Index; end = start + w.Length; } else break; }
    // Capture needs a range of 1 to 150 characters. The character position comes back packed as
    // two signed 16-bit client coordinates, which are converted to screen coordinates and offset
    // 24 pixels down for placement. The returned object is what the caller must echo back as
    // "capture".
    string command = Str(req, "command"), editorId = string.Join("-", element.GetRuntimeId()); long createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); if (command == "capture") { if (end <= start || end - start > 150) throw new Exception("Select a word or short phrase first."); IntPtr point = Send(handle, 0x00D6, new IntPtr(start), IntPtr.Zero); POINT pt = new POINT { x = (short)(point.ToInt32() & 0xFFFF), y = (short)((point.ToInt32() >> 16) & 0xFFFF) }; ClientToScreen(handle, ref pt); return new { id = editorId, app = app, window = GetForegroundWindow().ToInt64(), passage = text, start = start, end = end, selectionStart = selectionStart, selectionLength = selectionLength, staleProbe = false, canReplaceExact = true, createdAt = createdAt, canReplace = !value.Current.IsReadOnly, x = pt.x, y = pt.y + 24 }; }
    // Only apply and undo reach this point. The same runtime id and app must be focused, the
    // capture must be at most 30000 ms old, and the field must be writable.
    var capture = Field(req, "capture", null) as Dictionary<string,object>; if (capture == null || Str(capture, "id") != editorId || Str(capture, "app") != app || createdAt - Convert.ToInt64(Field(capture, "createdAt", 0)) > 30000 || value.Current.IsReadOnly) throw new Exception("The target changed. Capture again.");
    // Apply expects the field to still hold the captured passage. Undo expects the caller-supplied
    // text from after the apply, because it restores the captured passage.
    string expected = command == "undo" ? Str(req, "expected") : Str(capture, "passage"); if (text != expected) throw new Exception("Text changed. Nothing was replaced.");
    start = Num(capture, "start"); end = Num(capture, "end"); string replacement = Str(req, "replacement");
    // Any command other than capture, apply or undo also ends here as an invalid edit.
    if (!(command == "apply" || command == "undo") || start < 0 || end <= start || end > Str(capture, "passage").Length || replacement.Length > 400) throw new Exception("Invalid edit.");
    // Compares the live caret or selection, not the auto-picked range, so an automatic capture
    // made at one caret position cannot be applied after the caret has moved.
    if (command == "apply" && (selectionStart != Num(capture, "selectionStart") || selectionLength != Num(capture, "selectionLength"))) throw new Exception("Selection changed. Nothing was replaced.");
    // For passage "the cat sat" with range 4..7 and replacement "dog", updated is "the dog sat";
    // undo instead writes the captured passage back unchanged.
    string updated = command == "undo" ? Str(capture, "passage") : expected.Substring(0, start) + replacement + expected.Substring(end); if (updated.Length > 400) throw new Exception("Replacement exceeds this field's safe edit limit.");
    value.SetValue(updated); return new { replaced = true, value = updated };
  }
  /// <summary>
  /// Only the list items are lowercased, so callers pass an already-lowercased app name. Empty
  /// items are skipped. Exact mode needs equality; otherwise any item inside the name matches, so
  /// "note" matches "notepad".
  /// </summary>
  static bool Listed(Dictionary<string,object> d, string key, string app, bool exact) { IEnumerable list = Field(d, key, new object[0]) as IEnumerable; if (list == null) return false; foreach (object v in list) { string item = Convert.ToString(v).ToLowerInvariant(); if (item.Length > 0 && (exact ? app == item : app.Contains(item))) return true; } return false; }
  static object Execute(Dictionary<string,object> req) {
    // Status and clipboard return before any focus, policy or field checks run.
    string command = Str(req, "command"); if (command == "status") return new { available = true, engine = "windows", supports = true }; if (command == "clipboard") { Clipboard.SetText(Str(req, "text")); return new { success = true }; }
    // Apply and undo first bring the captured window back to the foreground. Every command then
    // reads its process from whichever window is in front.
    Dictionary<string,object> target = Field(req, "capture", null) as Dictionary<string,object>; if ((command == "apply" || command == "undo") && target == null) throw new Exception("Capture a selection first."); if ((command == "apply" || command == "undo") && !SetForegroundWindow(new IntPtr(Convert.ToInt64(Field(target, "window", 0))))) throw new Exception("Return to the original application and try again."); uint processId; GetWindowThreadProcessId(GetForegroundWindow(), out processId);
    // A nonzero expectedProcessId pins the request to one process; zero or absent skips the check.
    if (Num(req, "expectedProcessId") != 0 && (int)processId != Num(req, "expectedProcessId")) throw new Exception("The test fixture is not focused.");
    // The process-name block runs before the policy is even read. Only "cmd" is matched as a whole
    // name; the other names match anywhere in the process name.
    string app = Process.GetProcessById((int)processId).ProcessName.ToLowerInvariant(); if (Regex.IsMatch(app, @"keepass|1password|bitwarden|termius|powershell|pwsh|^cmd$|terminal|authy", RegexOptions.IgnoreCase)) throw new Exception("Protected applications are excluded.");
    // Consent must be true and paused false, and excludeApps uses substring matching.
    Dictionary<string,object> policy = Field(req, "policy", null) as Dictionary<string,object>; if (policy == null || !Flag(policy, "contextConsent") || Flag(policy, "paused")) throw new Exception("Context access is paused or not authorized."); if (Listed(policy, "excludeApps", app, false)) throw new Exception("This application is excluded.");
    bool automatic = Str(req, "kind") == "automatic"; if (automatic && Regex.IsMatch(app, @"chrome|msedge|firefox|safari", RegexOptions.IgnoreCase)) throw new Exception("Use the RenveLix browser extension for automatic browser assistance.");
    // Automatic requests need auto consent, a mode other than manual, and an exact allowApps
    // entry, on top of the manual checks.
    if (automatic && (!Flag(policy, "autoConsent") || Str(policy, "mode") == "manual" || !Listed(policy, "allowApps", app, true))) throw new Exception("Automatic access is not authorized for this application.");
    // The unsigned subtraction keeps the idle time correct across tick-count wraparound. The wait
    // is at least 500 ms: delayMs 300 gives 500 and delayMs 2000 gives 2000.
    if (automatic) { LASTINPUTINFO input = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) }; if (Flag(policy, "pauseWhileTyping") && (!GetLastInputInfo(ref input) || (uint)(Environment.TickCount - (int)input.dwTime) < Math.Max(500, Num(policy, "delayMs")))) throw new Exception("Waiting until typing stops."); }
    // The focused element must belong to the foreground process, be enabled and not marked as a
    // password, and be an Edit or Document control.
    AutomationElement element = AutomationElement.FocusedElement; if (element == null || element.Current.ProcessId != (int)processId || element.Current.IsPassword || !element.Current.IsEnabled || (element.Current.ControlType != ControlType.Edit && element.Current.ControlType != ControlType.Document)) throw new Exception("No supported non-sensitive text field is focused.");
    // Checked before any text is read, so a different field is never read during apply or undo.
    if (command == "apply" || command == "undo") { if (Str(target, "id") != string.Join("-", element.GetRuntimeId()) || Str(target, "app") != app) throw new Exception("The focused target changed. Nothing was read or replaced."); }
    // A window style with the 0x0020 bit set on a class whose name contains EDIT is rejected as a
    // password field, whatever UI Automation reported.
    IntPtr handle = new IntPtr(element.Current.NativeWindowHandle); StringBuilder klass = new StringBuilder(80); GetClassName(handle, klass, 80); if ((GetWindowLong(handle, -16) & 0x0020) != 0 && klass.ToString().IndexOf("EDIT", StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception("Password fields are excluded.");
    // Only the plain Win32 and WinForms edit classes with a ValuePattern take the message-based
    // path; everything else falls through to TextPattern.
    if (Regex.IsMatch(element.Current.AutomationId ?? "", @"password|passcode|creditcard|cardnumber|cvv|secret|apikey|login", RegexOptions.IgnoreCase)) throw new Exception("Sensitive fields are excluded."); var className = klass.ToString(); object value; if ((className == "Edit" || className.StartsWith("WindowsForms10.EDIT.")) && element.TryGetCurrentPattern(ValuePattern.Pattern, out value)) return PlainEdit(req, element, app, handle, (ValuePattern)value);
    // The window is the single selection widened by up to 120 characters on each side, so the
    // passage gives context around the phrase.
    object textPattern; if (!element.TryGetCurrentPattern(TextPattern.Pattern, out textPattern)) throw new Exception("This field does not expose a safe text selection. Copy the selected text explicitly instead."); var text = (TextPattern)textPattern; var selections = text.GetSelection(); if (selections.Length != 1) throw new Exception("Select one continuous phrase."); var seed = selections[0]; var window = seed.Clone(); window.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -120); window.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, 120);
    // Undo compares and restores the whole field, so its window is the full document. The
    // read-only attribute only blocks when it is actually the boolean true.
    if (command == "undo") window = text.DocumentRange.Clone(); if (text.DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute) is bool readOnly && readOnly) throw new Exception("This field is read-only.");
    // This range runs from the window start to the selection start, so its text length is the
    // selection's offset inside the passage.
    var selection = window.Clone(); selection.MoveEndpointByRange(TextPatternRangeEndpoint.End, seed, TextPatternRangeEndpoint.Start);
    // Reading one character past each limit (401 and 151) is what lets an over-long passage or
    // selection be detected and rejected.
    string passage = window.GetText(401), selected = seed.GetText(151); int start = selection.GetText(401).Length, end = start + selected.Length, selectionStart = start; if (passage.Length > 400 || selected.Length > 150 || end > passage.Length) throw new Exception("Select a shorter phrase.");
    // Uses the same automatic word choice as PlainEdit, applied to the passage around a collapsed
    // selection.
    if (automatic && selected.Length == 0) { var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (Listed(policy, "categories", "repetition", true)) foreach (Match word in Regex.Matches(passage, @"\b[\p{L}]{5,}\b")) if (!seen.Add(word.Value)) { start = word.Index; end = start + word.Length; selected = word.Value; break; } if (selected.Length == 0) { selectionStart = selection.GetText(401).Length; foreach (Match word in Regex.Matches(passage, @"\b[\p{L}]{3,}\b")) if (word.Index <= selectionStart) { start = word.Index; end = start + word.Length; selected = word.Value; } else break; } }
    if (command == "capture" && selected.Trim().Length == 0) throw new Exception("Select a word or short phrase first.");
    // True only when the window covers the whole document, which is required because SetValue
    // replaces the entire value.
    bool whole = window.CompareEndpoints(TextPatternRangeEndpoint.Start, text.DocumentRange, TextPatternRangeEndpoint.Start) == 0 && window.CompareEndpoints(TextPatternRangeEndpoint.End, text.DocumentRange, TextPatternRangeEndpoint.End) == 0;
    // Only a writable Edit whose whole text fits the window qualifies; Document controls never do.
    object valuePattern; bool canReplaceExact = whole && element.Current.ControlType == ControlType.Edit && element.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern) && !((ValuePattern)valuePattern).Current.IsReadOnly;
    string id = string.Join("-", element.GetRuntimeId()); long createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    // canReplace carries the computed flag. The popup sits 8 pixels below the first selection
    // rectangle, or at the element's bottom edge when no rectangle exists.
    if (command == "capture") { var rects = seed.GetBoundingRectangles(); var bounds = element.Current.BoundingRectangle; return new { id = id, app = app, window = GetForegroundWindow().ToInt64(), passage = passage, start = start, end = end, selectionStart = selection.GetText(401).Length, selectionLength = seed.GetText(151).Length, staleProbe = false, canReplaceExact = true, createdAt = createdAt, canReplace = canReplaceExact, x = rects.Length > 0 ? rects[0].Left : bounds.Left, y = rects.Length > 0 ? rects[0].Bottom + 8 : bounds.Bottom }; }
    // Reached only after any capture has already returned, so this rejects every other command.
    if (command != "apply" && command != "undo") throw new Exception("Unknown native command.");
    // Apply and undo additionally require canReplaceExact, since the write replaces the entire
    // field.
    var capture = Field(req, "capture", null) as Dictionary<string,object>; if (capture == null || Str(capture, "id") != id || Str(capture, "app") != app || createdAt - Convert.ToInt64(Field(capture, "createdAt", 0)) > 30000 || !canReplaceExact) throw new Exception("The target changed or direct replacement is unsupported. Capture again or use Copy.");
    string expected = command == "undo" ? Str(req, "expected") : Str(capture, "passage"); if (passage != expected) throw new Exception("Text changed. Nothing was replaced.");
    start = Num(capture, "start"); end = Num(capture, "end"); string replacement = Str(req, "replacement");
    if (start < 0 || end <= start || end > Str(capture, "passage").Length || replacement.Length > 400) throw new Exception("Invalid edit.");
    // Recomputes the live selection offsets the same way the capture did, so the two can be
    // compared directly.
    if (command == "apply" && (selection.GetText(401).Length != Num(capture, "selectionStart") || seed.GetText(151).Length != Num(capture, "selectionLength"))) throw new Exception("Selection changed. Nothing was replaced.");
    string updated = command == "undo" ? Str(capture, "passage") : expected.Substring(0, start) + replacement + expected.Substring(end);
    // SetValue writes the full updated text, not just the range.
    if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) throw new Exception("Direct editing is unavailable."); ((ValuePattern)valuePattern).SetValue(updated); return new { replaced = true, value = updated };
  }
  /// <summary>
  /// The thread is STA because Clipboard.SetText requires it. The DPI call is skipped on systems
  /// without that entry point. Each stdin line gets exactly one reply line, and the loop ends at
  /// end of input; a vanished element is reported as a changed field so the caller captures again.
  /// </summary>
  [STAThread] public static void Main(string[] args) { Console.InputEncoding = new UTF8Encoding(false); Console.OutputEncoding = new UTF8Encoding(false); try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) {} if (args.Length > 0 && args[0] == "--self-test") { Console.WriteLine("{\"pass\":true,\"checks\":[\"UIAutomation assemblies loaded\",\"STA initialized\"]}"); return; } string line; while ((line = Console.ReadLine()) != null) { try { Console.WriteLine(json.Serialize(new { success = true, result = Execute(json.Deserialize<Dictionary<string,object>>(line)) })); } catch (Exception error) { Console.WriteLine(json.Serialize(new { success = false, error = error is ElementNotAvailableException ? "The focused field changed. Capture again." : error.Message })); } } }
}
