/*
 * Declares what every runtime plug-in must supply to answer the host: descriptive strings, lookups
 * by action tag or activity name, tagline text, AML upgrade and execution. A subclass sets Info to
 * list its actions. The callback and variable engine properties carry host objects for the plug-in
 * to use. Initialize, CleanUp and Abort are optional hooks whose defaults do nothing.
 */
using System;
using System.Collections;
using Interop.AM10ActionPluginTemplate;
namespace AutoMate.Plugins.Runtime
{
  //
  //  The base class of each runtime plug-in: the plugins factory creates every exported subclass
  //  that it finds in a runtime library and answers the host through it
  //
  public abstract class AmRuntime
  {
    /* null unless the runtime implements an AmInfo */
    public AmInfo Info { get; protected set; }

    public IAM10ActionPluginCallback pCallback { get; set; }
    public IAM10VariableEngine AutoMateVariableEngineIntf { get; set; }

    public abstract String ActionTags { get; }
    public abstract String Copyright { get; }
    public abstract String Group { get; }
    public abstract String IfActivities { get; }
    public abstract String LegacyActionTags { get; }
    public abstract String PremiumOnlyActionNames { get; }
    public abstract String LoopActivities { get; }
    public abstract String Name { get; }
    public abstract String PluginDescription { get; }

    public abstract int GetActionHelpMapID(String ActionElementName);
    public abstract String GetActionHelpURL(String ActionElementName);
    public abstract String GetActionKeywords(String ActionElementName);
    public abstract String GetActionNameForIfActivity(String ActivityName);
    public abstract String GetActionNameForLoopActivity(String ActivityName);
    public abstract IEnumerator GetActivities(String ActionName);
    public abstract String GetTaglineAsText(String strTagline);
    /// <summary>
    /// An empty result means there is nothing to upgrade, which is how the tests and the example
    /// host read it.
    /// </summary>
    public abstract String UpgradeAML(String LegacyAML, int VersionMajor, int VersionMinor, int VersionRelease, IAM10UpgradeCallback UpgradeCallback);
    public abstract String get_ActionDescription(String strActionTag);
    public abstract String get_ActionErrors(String strActionTag);
    /// <summary>
    /// Failure details come back through the two ref arguments as well as the result. Unlike the
    /// out parameters of IAM10Actions.Execute, a caller must assign them before the call.
    /// </summary>
    public abstract StepResult Execute(String strTagline, ref int iErrorCode, ref String strErrorText);

    /// <summary>
    /// These hooks have empty bodies, so a plug-in overrides only the ones it needs.
    /// </summary>
    public virtual void Initialize(String ActionName) { }
    public virtual void CleanUp(String ActionName) { }
    public virtual void Abort() { }
  }
}
