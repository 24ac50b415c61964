/*
 * End-to-end tests that run Bridge.exe under mono and exchange one JSON line per request, each
 * test against its own temporary desktop file, which the UI Automation stub reads. Focus writes
 * that file for a field owned by a copy of /bin/sleep stored under the app's name. Send starts one
 * bridge per test on first use and points it at the file through BRIDGE_DESKTOP. Ask wraps a
 * command with the shared consent policy. Tests change the field between requests by appending
 * lines, which override earlier ones, and read its text back through Text. Dispose kills every
 * started process and deletes the directory.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

// Drives the built Bridge.exe under mono as its callers do, one request line in and one reply line out,
// against a stand-in desktop file of its own whose field belongs to a running copy of sleep named as the app.
public class BridgeTests : IDisposable {
  /// <summary>
  /// Grants context and automatic consent in auto mode for the app named notes only, which is the
  /// name most tests give to Focus.
  /// </summary>
  const string Policy = "\"policy\":{\"contextConsent\":true,\"autoConsent\":true,\"mode\":\"auto\",\"allowApps\":[\"notes\"]}";
  /// <summary>
  /// Auto ends with a comma and no policy, so each case appends a policy of its own.
  /// </summary>
  const string Manual = "\"command\":\"capture\"," + Policy, Auto = "\"command\":\"capture\",\"kind\":\"automatic\",";
  const string Colour = "selection=12,18\ntext=I like this colour";
  /// <summary>
  /// Resolved from the test output directory four levels up, so the bridge must already be built in
  /// Debug for net48.
  /// </summary>
  static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Bridge.exe"));
  /// <summary>
  /// xUnit makes a new instance for each test, so every test gets a fresh directory and its own
  /// desktop file.
  /// </summary>
  readonly string dir = Directory.CreateTempSubdirectory().FullName;
  readonly List<Process> started = new();
  Process bridge;
  string Desktop => Path.Combine(dir, "desktop");
  /// <summary>
  /// Takes the last text= line because the stub lets a later line win and tests append changes; the
  /// 5 skips "text=".
  /// </summary>
  string Text => File.ReadLines(Desktop).Last(line => line.StartsWith("text=")).Substring(5);

  /// <summary>
  /// Records every process so Dispose can kill it, including the 600-second sleep copies that own
  /// the fields.
  /// </summary>
  Process Start(ProcessStartInfo info) { var process = Process.Start(info); started.Add(process); return process; }
  // Puts in front a window of the named app whose focused field has these lines (later ones win).
  void Focus(string app, string fields) { string copy = Path.Combine(dir, app); File.Copy("/bin/sleep", copy, true); File.WriteAllText(Desktop, $"pid={Start(new(copy, "600")).Id}\nhwnd=1001\nclass=Edit\ncontrol=Edit\npatterns=Value Text\nleft=100\ntop=200\nidle=100000\n{fields}\n"); }
  /// <summary>
  /// The first call starts the bridge and later calls reuse it, so one test's requests all reach
  /// the same process; ReadLine waits for exactly one reply line per request.
  /// </summary>
  JsonNode Send(string line) {
    if (bridge == null) { var info = new ProcessStartInfo("mono", $"\"{Exe}\"") { RedirectStandardInput = true, RedirectStandardOutput = true }; info.Environment["BRIDGE_DESKTOP"] = Desktop; bridge = Start(info); }
    bridge.StandardInput.WriteLine(line); return JsonNode.Parse(bridge.StandardOutput.ReadLine());
  }
  /// <summary>
  /// more is pasted after the policy's closing brace, so it must begin with a comma.
  /// </summary>
  JsonNode Ask(string command, string more = "") => Send($"{{\"command\":\"{command}\",{Policy}{more}}}");
  public void Dispose() { foreach (var process in started) process.Kill(); Directory.Delete(dir, true); }

  /// <summary>
  /// Runs a separate bridge with --self-test and compares only its first output line.
  /// </summary>
  [Fact] public void SelfTestPasses() {
    var run = Start(new("mono", $"\"{Exe}\" --self-test") { RedirectStandardOutput = true });
    Assert.Equal("{\"pass\":true,\"checks\":[\"UIAutomation assemblies loaded\",\"STA initialized\"]}", run.StandardOutput.ReadLine());
  }
  /// <summary>
  /// Status carries no policy, so it must answer without any consent.
  /// </summary>
  [Fact] public void StatusAnswers() => Assert.Equal("{\"success\":true,\"result\":{\"available\":true,\"engine\":\"windows\",\"supports\":true}}", Send("{\"command\":\"status\"}").ToJsonString());
  // Under Mono/X11 the text stays in the bridge's own process, so only the reply can be checked.
  [Fact] public void ClipboardAnswers() => Assert.Equal("{\"success\":true,\"result\":{\"success\":true}}", Send("{\"command\":\"clipboard\",\"text\":\"hue\"}").ToJsonString());

  /// <summary>
  /// Both window classes may be replaced, but a Document control type turns canReplace off.
  /// </summary>
  [Theory, InlineData("class=Edit", true), InlineData("class=RICHEDIT50W", true), InlineData("class=RICHEDIT50W\ncontrol=Document", false)]
  public void CaptureReadsTheSelection(string fields, bool canReplace) {
    // fields comes before Colour, and it only sets class or control, so the selection and text are
    // always Colour's.
    Focus("notes", $"{fields}\n{Colour}"); var result = Ask("capture")["result"];
    // Expected x 196 is left 100 plus 8 px for each of the 12 characters before the selection, and
    // y 224 lies 24 px below top 200.
    Assert.Equal(("I like this colour", 12, 18, 196, 224, canReplace), ((string)result["passage"], (int)result["start"], (int)result["end"], (int)result["x"], (int)result["y"], (bool)result["canReplace"]));
  }
  // A classic edit control takes the message path; any other class goes through TextPattern.
  [Theory, InlineData("WindowsForms10.EDIT.app.0.1"), InlineData("RICHEDIT50W")] public void ApplyThenUndoRestoresThePassage(string windowClass) {
    // The capture's whole result is sent back in later requests, so apply and undo act on exactly
    // what was read.
    Focus("notes", $"class={windowClass}\n{Colour}"); string capture = ",\"capture\":" + Ask("capture")["result"].ToJsonString();
    // Replacing 12..18 with "hue" must change both the reply and the text stored in the desktop
    // file.
    Assert.Equal("I like this hue", (string)Ask("apply", ",\"replacement\":\"hue\"" + capture)["result"]["value"]); Assert.Equal("I like this hue", Text);
    // Undo is given the text it expects to find and restores the original passage through the same
    // capture.
    Assert.Equal("I like this colour", (string)Ask("undo", ",\"expected\":\"I like this hue\"" + capture)["result"]["value"]); Assert.Equal("I like this colour", Text);
  }
  // With no selection it takes the repeated word only when the policy lists "repetition", else the word at the caret.
  [Theory]
  [InlineData("Edit", "8,8", "", 6, 11)]
  [InlineData("Edit", "8,8", "\"repetition\"", 13, 18)]
  [InlineData("Edit", "0,5", "\"repetition\"", 0, 5)]
  [InlineData("RICHEDIT50W", "8,8", "", 6, 11)]
  [InlineData("RICHEDIT50W", "8,8", "\"repetition\"", 13, 18)]
  [InlineData("RICHEDIT50W", "0,5", "\"repetition\"", 0, 5)]
  public void AutomaticCapturePicksAWord(string windowClass, string selection, string categories, int start, int end) {
    // In "Hello there, hello again" caret 8 lies in "there" (6..11), "hello" at 13..18 repeats
    // "Hello" ignoring case, and a 0,5 selection is kept as is.
    Focus("notes", $"class={windowClass}\nselection={selection}\ntext=Hello there, hello again");
    // pauseWhileTyping passes here because Focus writes idle=100000, while a case with idle=100 is
    // refused for typing.
    var result = Send($"{{\"command\":\"capture\",\"kind\":\"automatic\",\"policy\":{{\"contextConsent\":true,\"autoConsent\":true,\"mode\":\"auto\",\"allowApps\":[\"notes\"],\"pauseWhileTyping\":true,\"delayMs\":1000,\"categories\":[{categories}]}}}}")["result"];
    Assert.Equal((start, end), ((int)result["start"], (int)result["end"]));
  }
  // The privacy policy and the field's own rules, each refusing before anything is read or written.
  [Theory]
  [InlineData("keepass", "", Manual, "Protected applications are excluded.")]
  [InlineData("notes", "", "\"command\":\"capture\"", "Context access is paused or not authorized.")]
  [InlineData("notes", "", "\"command\":\"capture\",\"policy\":{}", "Context access is paused or not authorized.")]
  [InlineData("notes", "", "\"command\":\"capture\",\"policy\":{\"contextConsent\":true,\"paused\":true}", "Context access is paused or not authorized.")]
  [InlineData("notes", "", "\"command\":\"capture\",\"policy\":{\"contextConsent\":true,\"excludeApps\":[\"NOTE\"]}", "This application is excluded.")]
  [InlineData("notes", "", Manual + ",\"expectedProcessId\":1", "The test fixture is not focused.")]
  [InlineData("notes", "password=true", Manual, "No supported non-sensitive text field is focused.")]
  [InlineData("notes", "enabled=false", Manual, "No supported non-sensitive text field is focused.")]
  [InlineData("notes", "style=0x20", Manual, "Password fields are excluded.")]
  [InlineData("notes", "automationId=txtPassword", Manual, "Sensitive fields are excluded.")]
  [InlineData("chrome", "", Auto + Policy, "Use the RenveLix browser extension for automatic browser assistance.")]
  [InlineData("notes", "", Auto + "\"policy\":{\"contextConsent\":true,\"mode\":\"auto\",\"allowApps\":[\"notes\"]}", "Automatic access is not authorized for this application.")]
  [InlineData("notes", "", Auto + "\"policy\":{\"contextConsent\":true,\"autoConsent\":true,\"mode\":\"manual\",\"allowApps\":[\"notes\"]}", "Automatic access is not authorized for this application.")]
  [InlineData("notesapp", "", Auto + Policy, "Automatic access is not authorized for this application.")]
  [InlineData("notes", "idle=100", Auto + "\"policy\":{\"contextConsent\":true,\"autoConsent\":true,\"allowApps\":[\"notes\"],\"pauseWhileTyping\":true}", "Waiting until typing stops.")]
  [InlineData("notes", "selection=12,12", Manual, "Select a word or short phrase first.")]
  [InlineData("notes", "class=RICHEDIT50W\nselection=12,12", Manual, "Select a word or short phrase first.")]
  [InlineData("notes", "class=RICHEDIT50W\nreadonly=true", Manual, "This field is read-only.")]
  [InlineData("notes", "class=RICHEDIT50W\npatterns=Value", Manual, "This field does not expose a safe text selection. Copy the selected text explicitly instead.")]
  [InlineData("notes", "class=RICHEDIT50W", "\"command\":\"paste\"," + Policy, "Unknown native command.")]
  [InlineData("notes", "", "\"command\":\"apply\"," + Policy, "Capture a selection first.")]
  public void RequestIsRefused(string app, string fields, string request, string error) {
    // Colour comes first so a case's fields override it, e.g. selection=12,12 replaces 12,18 to
    // leave nothing selected.
    Focus(app, $"{Colour}\n{fields}"); Assert.Equal(error, (string)Send("{" + request + "}")["error"]);
  }
  // The caps that keep what is read short: the field's length, then the selection's.
  [Theory]
  [InlineData("Edit", 401, 5, "This field supports safe capture only for text up to 400 characters.")]
  [InlineData("Edit", 200, 151, "Select a word or short phrase first.")]
  [InlineData("RICHEDIT50W", 200, 151, "Select a shorter phrase.")]
  public void LongTextIsRefused(string windowClass, int length, int end, string error) {
    // 401 characters exceed the 400 limit; a 151-character selection gets a different message for
    // the message path than for TextPattern.
    Focus("notes", $"class={windowClass}\nselection=0,{end}\ntext={new string('a', length)}"); Assert.Equal(error, (string)Ask("capture")["error"]);
  }
  // What apply checks after a capture, when the field or the capture changed in between; the next line is still answered.
  [Theory]
  [InlineData("class=Edit", "text=I love this colour", "", 0, "Text changed. Nothing was replaced.")]
  [InlineData("class=Edit", "selection=0,5", "", 0, "Selection changed. Nothing was replaced.")]
  [InlineData("class=Edit", "hwnd=1002", "", 0, "Return to the original application and try again.")]
  [InlineData("class=Edit", "", "id", 7, "The focused target changed. Nothing was read or replaced.")]
  [InlineData("class=Edit", "", "createdAt", 0, "The target changed. Capture again.")]
  [InlineData("class=WindowsForms10.EDIT.app.0.1", "readonly=true", "", 0, "The target changed. Capture again.")]
  [InlineData("class=Edit", "", "end", 99, "Invalid edit.")]
  [InlineData("class=RICHEDIT50W", "text=I love this colour", "", 0, "Text changed. Nothing was replaced.")]
  [InlineData("class=RICHEDIT50W", "selection=0,5", "", 0, "Selection changed. Nothing was replaced.")]
  [InlineData("class=RICHEDIT50W", "", "createdAt", 0, "The target changed or direct replacement is unsupported. Capture again or use Copy.")]
  [InlineData("class=RICHEDIT50W", "", "end", 99, "Invalid edit.")]
  [InlineData("class=RICHEDIT50W\ncontrol=Document", "", "", 0, "The target changed or direct replacement is unsupported. Capture again or use Copy.")]
  public void ApplyIsRefusedWhenTheTargetChanged(string fields, string change, string key, long value, string error) {
    // The appended line overrides the value Focus wrote, and key, when given, alters the returned
    // capture before it is sent back, e.g. end 99 past the text.
    Focus("notes", $"{fields}\n{Colour}"); var capture = Ask("capture")["result"]; File.AppendAllText(Desktop, change + "\n"); if (key != "") capture[key] = value;
    // Checks that nothing was written: "hue" must not appear in the stored text.
    Assert.Equal(error, (string)Ask("apply", ",\"replacement\":\"hue\",\"capture\":" + capture.ToJsonString())["error"]); Assert.DoesNotContain("hue", Text);
    // The bridge must keep answering after a refused apply.
    Assert.True((bool)Send("{\"command\":\"status\"}")["success"]);
  }
}
