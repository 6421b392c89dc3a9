/*
 * Checks the plugins factory against the File runtime it loads: its descriptive strings, routing
 * of per-action queries by tag, licence activation, execution and AML upgrade. Each test gets a
 * fresh factory with a recording callback attached, so licence state set in one test does not
 * carry into another. Failures are checked in two places: the out arguments of Execute and the
 * errors passed to the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Interop.AM10ActionPluginTemplate;
using Xunit;
namespace AutoMate.PluginsFactory.Runtime.Tests
{
  // Each test creates the factory as AutoMate does: it loads AutoMate.Plugins.File.Runtime.dll from its own folder.
  public class PluginsFactoryRuntimeTests
  {
    class RecordingCallback : IAM10ActionPluginCallback
    {
      /// <summary>
      /// Records every ThrowError call in order, so a test can tell which failures reached the host
      /// through the callback.
      /// </summary>
      public readonly List<(int, string)> Errors = new List<(int, string)>();
      public int ThrowError(int errorCode, string errorText) {
        Errors.Add((errorCode, errorText));
        return (int)StepResult.Failure;
      }
    }

    readonly PluginsFactoryRuntime factory = new PluginsFactoryRuntime();
    readonly RecordingCallback callback = new RecordingCallback();

    public PluginsFactoryRuntimeTests() {
      // The callback is attached before any test runs Execute, so every refusal it records is
      // captured.
      factory.pCallback = callback;
    }

    [Fact]
    public void LoadsTheFilePluginAndSkipsTheMissingLibraries() {
      Assert.Equal("File", factory.Name);
      Assert.Equal("AMFILEWRITE,AMFILEEXISTS", factory.ActionTags);
      Assert.Equal("File", factory.Group);
      Assert.Equal("file_exists", factory.IfActivities);
      Assert.Equal("file_wait", factory.LoopActivities);
      Assert.Equal("AMWRITEFILE", factory.LegacyActionTags);
      Assert.Equal("Writes text to files and checks that files exist", factory.PluginDescription);
    }

    [Fact]
    public void RoutesActionInformationByTag() {
      // The lower-case tag still resolves, so routing by tag ignores case.
      Assert.Equal("Writes text to a file", factory.get_ActionDescription("amfilewrite"));
      Assert.Equal("Checks whether a file exists", factory.get_ActionDescription("AMFILEEXISTS"));
      // For AMFILEEXISTS the list pairs error 1 with error 3. A write action would list error 2 in
      // place of 3.
      Assert.Contains("3: The file does not exist", factory.get_ActionErrors("AMFILEEXISTS"));
      Assert.Equal("help/amfilewrite.htm", factory.GetActionHelpURL("AMFILEWRITE"));
      Assert.Equal(2, factory.GetActionHelpMapID("AMFILEEXISTS"));
      Assert.Equal("file,write,text,append", factory.GetActionKeywords("AMFILEWRITE"));
      var activities = factory.GetActivities("AMFILEEXISTS");
      Assert.True(activities.MoveNext());
      Assert.Equal("file_exists", activities.Current);
      // ACTIVITY="append" selects "Append"; FILE and TEXT come from the parsed tagline.
      Assert.Equal("Append \"hi\" to the file a.txt", factory.GetTaglineAsText("<AMFILEWRITE FILE=\"a.txt\" TEXT=\"hi\" ACTIVITY=\"append\" />"));
    }

    [Fact]
    public void AnUnknownTagGetsNoInformation() {
      // An unknown tag gets empty strings from the text queries, but null from the URL, keyword
      // and activity queries and 0 from the help map id.
      Assert.Equal("", factory.get_ActionDescription("AMNOSUCH"));
      Assert.Equal("", factory.get_ActionErrors("AMNOSUCH"));
      Assert.Null(factory.GetActionHelpURL("AMNOSUCH"));
      Assert.Equal(0, factory.GetActionHelpMapID("AMNOSUCH"));
      Assert.Null(factory.GetActionKeywords("AMNOSUCH"));
      Assert.Null(factory.GetActivities("AMNOSUCH"));
      Assert.Equal("", factory.GetTaglineAsText("<AMNOSUCH FILE=\"a.txt\" />"));
    }

    [Fact]
    public void FindsTheActionOfIfAndLoopActivities() {
      Assert.Equal("AMFILEEXISTS", factory.GetActionNameForIfActivity("file_exists"));
      Assert.Equal("AMFILEEXISTS", factory.GetActionNameForLoopActivity("file_wait"));
      // file_wait is a loop activity, not an if activity, so no action is found for it here.
      Assert.Equal("", factory.GetActionNameForIfActivity("file_wait"));
      Assert.Equal("", factory.GetActionNameForLoopActivity(" "));
    }

    [Fact]
    public void ExecutesLicensedActionsThroughTheirRuntime() {
      // The ids are separated by Environment.NewLine, the same form in which ActionLicenseIds
      // returns them.
      factory.SetActiveActionLicenseIds("FILE.WRITE" + Environment.NewLine + "FILE.EXISTS");
      string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.txt");

      Assert.Equal(StepResult.Success, factory.Execute($"<AMFILEWRITE FILE=\"{file}\" TEXT=\"hello\" />", out int code, out string text));
      Assert.Equal("hello", File.ReadAllText(file));

      Assert.Equal(StepResult.Failure, factory.Execute($"<AMFILEEXISTS FILE=\"{file}.missing\" />", out code, out text));
      Assert.Equal(3, code);
      // The detail is the path appended after one space, so the text reads "The file does not
      // exist " followed by the missing path.
      Assert.Equal($"The file does not exist {file}.missing", text);
      // A licensed action that fails reports only through the out arguments and never calls back.
      Assert.Empty(callback.Errors);
    }

    [Fact]
    public void RefusesAnActionWithoutLicenceAndReportsUnknownTaglines() {
      // No licence id is activated in this test, so the write is refused.
      Assert.Equal(StepResult.Failure, factory.Execute("<AMFILEWRITE FILE=\"a.txt\" TEXT=\"hello\" />", out _, out _));
      factory.Execute("<AMNOSUCH />", out _, out _);
      factory.Execute("no tagline", out _, out _);
      // The refusal goes through the callback with code 18999 and the action's name. The unknown
      // tag and the text that is no tagline each give code 0 with empty text.
      Assert.Equal(new[] { (18999, "Action Write File is not licensed"), (0, ""), (0, "") }, callback.Errors);
    }

    [Fact]
    public void ActivatesOnlyTheGivenLicenceIds() {
      Assert.Equal("FILE.WRITE" + Environment.NewLine + "FILE.EXISTS", factory.ActionLicenseIds);
      // Ids match without regard to case, so "file.exists" activates FILE.EXISTS.
      factory.SetActiveActionLicenseIds("file.exists");
      Assert.Equal("AMFILEWRITE", factory.InactiveActionNames);
      Assert.True(factory.IsActionActive("FILE.EXISTS"));
      Assert.False(factory.IsActionActive("FILE.WRITE"));
      // A blank string activates no id, so both actions become inactive.
      factory.SetActiveActionLicenseIds(" ");
      Assert.Equal("AMFILEWRITE,AMFILEEXISTS", factory.InactiveActionNames);
    }

    /// <summary>
    /// In these cases AMFTP has its SOURCE and DEST values swapped, but nothing is upgraded once
    /// V100052 is present, and AMSESSION and AMSETDATEANDTIME become AMCOMPUTER activities. For
    /// AMWRITEFILE, the text after the tag (index 1 plus length 11, so from 12 on) is kept behind
    /// "&lt;AMFILEWRITE", even though the tagline is not closed. Blank input gives "".
    /// </summary>
    [Theory]
    [InlineData("<AMFTP ACTIVITY=\"upload\" SOURCE=\"a\" DEST=\"b\" />", "<AMFTP ACTIVITY=\"upload\" DEST=\"a\" SOURCE=\"b\" />")]
    [InlineData("<AMFTP ACTIVITY=\"upload\" SOURCE=\"a\" DEST=\"b\" V100052=\"YES\" />", "")]
    [InlineData("<AMSESSION ACTIVITY=\"lock\" />", "<AMCOMPUTER ACTIVITY=\"lock\" />")]
    [InlineData("<AMSETDATEANDTIME DATE=\"1\" />", "<AMCOMPUTER ACTIVITY=\"system_time\" DATE=\"1\" />")]
    [InlineData("<AMWRITEFILE FILE=\"a.txt\" TEXT=\"hi\">", "<AMFILEWRITE FILE=\"a.txt\" TEXT=\"hi\">")]
    [InlineData(" ", "")]
    public void UpgradesLegacyAml(string legacy, string upgraded) {
      Assert.Equal(upgraded, factory.UpgradeAML(legacy, 10, 0, 0, null));
    }
  }
}
