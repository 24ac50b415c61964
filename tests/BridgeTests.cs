using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

// Drives the built Bridge.exe under mono as its callers do, one request line in and one reply line out,
// against a stand-in desktop file of its own whose field belongs to a running copy of sleep named as the app.
public class BridgeTests : IDisposable {
  const string Policy = "\"policy\":{\"contextConsent\":true,\"autoConsent\":true,\"mode\":\"auto\",\"allowApps\":[\"notes\"]}";
  const string Colour = "selection=12,18\ntext=I like this colour";
  static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Bridge.exe"));
  readonly string dir = Directory.CreateTempSubdirectory().FullName;
  readonly List<Process> started = new();
  Process bridge;
  string Desktop => Path.Combine(dir, "desktop");
  string Text => File.ReadLines(Desktop).Last(line => line.StartsWith("text=")).Substring(5);

  Process Start(ProcessStartInfo info) { var process = Process.Start(info); started.Add(process); return process; }
  // Puts in front a window of the named app whose focused field has these lines (later ones win).
  void Focus(string app, string fields) { string copy = Path.Combine(dir, app); File.Copy("/bin/sleep", copy, true); File.WriteAllText(Desktop, $"pid={Start(new(copy, "600")).Id}\nhwnd=1001\nclass=Edit\ncontrol=Edit\npatterns=Value Text\nleft=100\ntop=200\nidle=100000\n{fields}\n"); }
  JsonNode Send(string line) {
    if (bridge == null) { var info = new ProcessStartInfo("mono", $"\"{Exe}\"") { RedirectStandardInput = true, RedirectStandardOutput = true }; info.Environment["BRIDGE_DESKTOP"] = Desktop; bridge = Start(info); }
    bridge.StandardInput.WriteLine(line); return JsonNode.Parse(bridge.StandardOutput.ReadLine());
  }
  JsonNode Ask(string command, string more = "") => Send($"{{\"command\":\"{command}\",{Policy}{more}}}");
  public void Dispose() { foreach (var process in started) process.Kill(); Directory.Delete(dir, true); }

  [Fact] public void SelfTestPasses() {
    var run = Start(new("mono", $"\"{Exe}\" --self-test") { RedirectStandardOutput = true });
    Assert.Equal("{\"pass\":true,\"checks\":[\"UIAutomation assemblies loaded\",\"STA initialized\"]}", run.StandardOutput.ReadLine());
  }
  [Fact] public void StatusAnswers() => Assert.Equal("{\"success\":true,\"result\":{\"available\":true,\"engine\":\"windows\",\"supports\":true}}", Send("{\"command\":\"status\"}").ToJsonString());
  // Under Mono/X11 the text stays in the bridge's own process, so only the reply can be checked.
  [Fact] public void ClipboardAnswers() => Assert.Equal("{\"success\":true,\"result\":{\"success\":true}}", Send("{\"command\":\"clipboard\",\"text\":\"hue\"}").ToJsonString());

  [Fact] public void CaptureReadsTheSelectionOfAnEditField() {
    Focus("notes", Colour); var result = Ask("capture")["result"];
    Assert.Equal(("I like this colour", 12, 18, 196, 224), ((string)result["passage"], (int)result["start"], (int)result["end"], (int)result["x"], (int)result["y"]));
  }
  // A classic edit control takes the message path; any other class goes through TextPattern.
  [Theory, InlineData("WindowsForms10.EDIT.app.0.1"), InlineData("RICHEDIT50W")] public void ApplyThenUndoRestoresThePassage(string windowClass) {
    Focus("notes", $"class={windowClass}\n{Colour}"); string capture = ",\"capture\":" + Ask("capture")["result"].ToJsonString();
    Assert.Equal("I like this hue", (string)Ask("apply", ",\"replacement\":\"hue\"" + capture)["result"]["value"]); Assert.Equal("I like this hue", Text);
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
    Focus("notes", $"class={windowClass}\nselection={selection}\ntext=Hello there, hello again");
    var result = Send($"{{\"command\":\"capture\",\"kind\":\"automatic\",\"policy\":{{\"contextConsent\":true,\"autoConsent\":true,\"mode\":\"auto\",\"allowApps\":[\"notes\"],\"categories\":[{categories}]}}}}")["result"];
    Assert.Equal((start, end), ((int)result["start"], (int)result["end"]));
  }
}
