// Stand-in for AutoMate's COM type library AM10ActionPluginTemplate: the interfaces through which
// the host calls an action plug-in and is called back. AutoMate itself is not rebuilt; only the
// members that the plug-ins and the example host call are declared.
namespace Interop.AM10ActionPluginTemplate
{
  public enum StepResult { Success, Failure }

  public interface IAM10Info
  {
    string Name { get; }
    string ActionTags { get; }
    string ActionLicenseIds { get; }
    string InactiveActionNames { get; }
    string GetTaglineAsText(string strTagline);
    string UpgradeAML(string LegacyAML, int VersionMajor, int VersionMinor, int VersionRelease, IAM10UpgradeCallback UpgradeCallback);
  }

  public interface IAM10Actions
  {
    object pCallback { get; set; }
    object AutoMateVariableEngineIntf { get; set; }
    StepResult Execute(string strTagline, out int iErrorCode, out string strErrorText);
  }

  public interface IAM10ActionPluginCallback
  {
    int ThrowError(int errorCode, string errorText);
  }

  public interface IAM10VariableEngine { }

  public interface IAM10UpgradeCallback { }
}
