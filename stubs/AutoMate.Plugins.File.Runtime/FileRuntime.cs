// Stand-in for AutoMate's File runtime plug-in, AutoMate.Plugins.File.Runtime.dll, which AutoMate
// installs beside the plugins factory: two actions, AMFILEWRITE and AMFILEEXISTS, that do their work
// for real, so that the factory has a runtime library to load and route to.
using System;
using System.Collections;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;
using Interop.AM10ActionPluginTemplate;
namespace AutoMate.Plugins.File.Runtime
{
  public class FileRuntime : AmRuntime
  {
    const String WRITE = "AMFILEWRITE", EXISTS = "AMFILEEXISTS", LEGACY_WRITE = "AMWRITEFILE";
    const int ERR_NO_FILE = 1, ERR_WRITE = 2, ERR_NOT_FOUND = 3;
    static readonly String[] Errors = { "", "No FILE is given", "Cannot write the file", "The file does not exist" };

    public FileRuntime() {
      Info = new AmInfo(new ActionInfo(WRITE, "Write File", "FILE.WRITE"), new ActionInfo(EXISTS, "File Exists", "FILE.EXISTS"));
    }

    public override String ActionTags => WRITE + "," + EXISTS;
    public override String Copyright => "Stand-in File plug-in";
    public override String Group => "File";
    public override String IfActivities => "file_exists";
    public override String LegacyActionTags => LEGACY_WRITE;
    public override String PremiumOnlyActionNames => String.Empty;
    public override String LoopActivities => "file_wait";
    public override String Name => "File";
    public override String PluginDescription => "Writes text to files and checks that files exist";

    static bool IsWrite(String tag) => String.Equals(tag, WRITE, StringComparison.OrdinalIgnoreCase);
    static bool Appends(AmlParam p) => String.Equals(p["ACTIVITY"], "append", StringComparison.OrdinalIgnoreCase);

    public override int GetActionHelpMapID(String tag) => IsWrite(tag) ? 1 : 2;
    public override String GetActionHelpURL(String tag) => "help/" + tag.ToLower() + ".htm";
    public override String GetActionKeywords(String tag) => IsWrite(tag) ? "file,write,text,append" : "file,exists,wait";
    public override String GetActionNameForIfActivity(String activity) => activity == IfActivities ? EXISTS : String.Empty;
    public override String GetActionNameForLoopActivity(String activity) => activity == LoopActivities ? EXISTS : String.Empty;
    public override IEnumerator GetActivities(String tag) => (IsWrite(tag) ? new[] { "overwrite", "append" } : new[] { IfActivities, LoopActivities }).GetEnumerator();
    public override String get_ActionDescription(String tag) => IsWrite(tag) ? "Writes text to a file" : "Checks whether a file exists";

    public override String get_ActionErrors(String tag) {
      int other = IsWrite(tag) ? ERR_WRITE : ERR_NOT_FOUND;
      return ERR_NO_FILE + ": " + Errors[ERR_NO_FILE] + Environment.NewLine + other + ": " + Errors[other];
    }

    public override String GetTaglineAsText(String strTagline) {
      AmlParam p = AmPluginComponent.CreateParam(strTagline);
      if (IsWrite(p.ActionTag))
        return String.Format("{0} \"{1}\" to the file {2}", Appends(p) ? "Append" : "Write", p["TEXT"], p["FILE"]);
      return "If the file " + p["FILE"] + " exists";
    }

    public override String UpgradeAML(String LegacyAML, int VersionMajor, int VersionMinor, int VersionRelease, IAM10UpgradeCallback UpgradeCallback) {
      AmlParam p = AmPluginComponent.CreateParam(LegacyAML);
      if (p == null || !String.Equals(p.ActionTag, LEGACY_WRITE, StringComparison.OrdinalIgnoreCase))
        return String.Empty;
      int end = LegacyAML.IndexOf(p.ActionTag) + p.ActionTag.Length;
      return "<" + WRITE + LegacyAML.Substring(end);
    }

    public override StepResult Execute(String strTagline, ref int iErrorCode, ref String strErrorText) {
      AmlParam p = AmPluginComponent.CreateParam(strTagline);
      String file = p["FILE"];
      if (String.IsNullOrEmpty(file))
        return Fail(ERR_NO_FILE, String.Empty, ref iErrorCode, ref strErrorText);
      if (!IsWrite(p.ActionTag))
        return System.IO.File.Exists(file) ? StepResult.Success : Fail(ERR_NOT_FOUND, file, ref iErrorCode, ref strErrorText);
      try {
        if (Appends(p))
          System.IO.File.AppendAllText(file, p["TEXT"]);
        else
          System.IO.File.WriteAllText(file, p["TEXT"]);
        return StepResult.Success;
      } catch (Exception ex) {
        return Fail(ERR_WRITE, ex.Message, ref iErrorCode, ref strErrorText);
      }
    }

    static StepResult Fail(int error, String detail, ref int iErrorCode, ref String strErrorText) {
      iErrorCode = error;
      strErrorText = (Errors[error] + " " + detail).Trim();
      return StepResult.Failure;
    }
  }
}
