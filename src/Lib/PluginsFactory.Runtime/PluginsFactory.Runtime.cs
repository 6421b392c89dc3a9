/*
 * Loads a fixed list of plugin runtime assemblies from the folder of the executing assembly,
 * creates each exported AmRuntime subclass in them, and presents all of them through one
 * COM-visible action plugin. The constructor must run Load before LoadAllActions, because the
 * second reads the runtimes the first registered to build an uppercase action-tag table and
 * comma-joined metadata strings. Most per-action calls resolve the owning runtime through
 * FindAmRuntime and delegate to it, while the callback and variable-engine setters push their
 * value to every runtime. Execute also checks the action's license id against the set supplied by
 * SetActiveActionLicenseIds, so that set has to be filled before any action can run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;
using Interop.AM10ActionPluginTemplate;
using System.Runtime.InteropServices;
namespace AutoMate.PluginsFactory.Runtime
{
  //
  //  IAM10Actions  is required
  //  IAM10Info     is optional, but recommended
  //
  [ClassInterface(ClassInterfaceType.AutoDual), Guid("65A7AF0E-9AE9-489B-B01B-9FB0CD864893")]
  public class PluginsFactoryRuntime : IAM10Info, IAM10Actions
  {
    /// <summary>
    /// Error code passed to the callback when an action's license id is not in the active set.
    /// </summary>
    private const int ERR_INVALID_ACTION = 18999;

    /// <summary>
    /// Plugin assemblies are looked up next to this assembly, not in the current working directory.
    /// </summary>
    String dirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Each name becomes "&lt;name&gt;.Runtime.dll" in GetFiles; a name whose file is missing or
    /// fails to load is only logged and skipped.
    /// </summary>
    String[] libNames = {
      "AutoMate.Plugins.ActiveDirectory", 
      "AutoMate.Plugins.Advanced", 
      "AutoMate.Plugins.Amazon", 
      "AutoMate.Plugins.Azure", 
      "AutoMate.Plugins.Core", 
      "AutoMate.Plugins.Crm", 
      "AutoMate.Plugins.Cryptography", 
      "AutoMate.Plugins.Database", 
      "AutoMate.Plugins.Dialogs", 
      "AutoMate.Plugins.Dissection", 
      "AutoMate.Plugins.Email", 
      "AutoMate.Plugins.Excel", 
      "AutoMate.Plugins.File", 
      "AutoMate.Plugins.Ftp", 
      "AutoMate.Plugins.Msmq", 
      "AutoMate.Plugins.Multimedia", 
      "AutoMate.Plugins.Network", 
      "AutoMate.Plugins.OCR", 
      "AutoMate.Plugins.PowerShell", 
      "AutoMate.Plugins.SharePoint", 
      "AutoMate.Plugins.BrareRa", 
      "AutoMate.Plugins.SNMP", 
      "AutoMate.Plugins.System", 
      "AutoMate.Plugins.Terminal", 
      "AutoMate.Plugins.Text", 
      "AutoMate.Plugins.VmWare", 
      "AutoMate.Plugins.Xml"
    };
    /// <summary>
    /// Keyed by the full assembly path, so one runtime is kept per file; a second AmRuntime
    /// subclass in the same file fails the Add and is logged.
    /// </summary>
    Dictionary<String, AmRuntime> AmRuntimes;
    /// <summary>
    /// Maps an uppercase action tag to the AmRuntimes key of its owner; when two runtimes declare
    /// the same tag, the one registered first keeps it.
    /// </summary>
    Dictionary<String, String> Actions;
    /// <summary>
    /// Maps a license id to the uppercase tag of the first action declaring it; later actions with
    /// the same id are only logged.
    /// </summary>
    Dictionary<String, String> ActionLicenseIdMap;
    /// <summary>
    /// Only key presence matters; the stored value is always true.
    /// </summary>
    Dictionary<String, Boolean> ActiveActionLicenseIds;
    IAM10ActionPluginCallback mCallback;
    IAM10VariableEngine _AutoMateVariableEngineIntf;
    private IAM10ActionPluginCallback Callback {
      get { return mCallback; }
    }
    private IAM10VariableEngine AutoMateVariableEngine {
      get { return _AutoMateVariableEngineIntf; }
    }

    string _ActionTags = String.Empty;
    string _Copyright = String.Empty;
    string _Group = String.Empty;
    string _IfActivities = String.Empty;
    string _LegacyActionTags = String.Empty;
    string _PremiumOnlyActionNames = String.Empty;
    string _PluginDescription = String.Empty;
    string _LoopActivities = String.Empty;
    string _Name = String.Empty;

    public PluginsFactoryRuntime() {
      // Allow the TLS versions the plugins need for their web communications.
      System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls |
        System.Net.SecurityProtocolType.Tls11 |
        System.Net.SecurityProtocolType.Tls12;

      // Initialize members
      AmRuntimes = new Dictionary<String, AmRuntime>();
      Actions = new Dictionary<String, String>();
      // Both license maps ignore case, so IsActionActive matches ids whatever case the host uses.
      ActionLicenseIdMap = new Dictionary<String, String>(StringComparer.InvariantCultureIgnoreCase);
      ActiveActionLicenseIds = new Dictionary<String, Boolean>(StringComparer.InvariantCultureIgnoreCase);

      mCallback = null;

      // Order matters: LoadAllActions reads the runtimes that Load registers.
      Load();
      LoadAllActions();
    }

    public string ActionTags {
      get { return _ActionTags; }
    }

    public string Copyright {
      get { return _Copyright; }
    }


    /// <summary>
    /// Returns 0 when the tag has no runtime or when lookup or delegation throws, including a null
    /// name, which makes FindAmRuntime's ToUpper throw.
    /// </summary>
    public int GetActionHelpMapID(string ActionElementName) {
      try {
        AmRuntime amr = FindAmRuntime(ActionElementName);
        if (amr == null) {
          Debug.WriteLine("RUNTIME FACTORY: GetActionHelpMapID for " + ActionElementName + " failed with NULL amr");
          return 0;
        }
        return amr.GetActionHelpMapID(ActionElementName);
      } catch {
        return 0;
      }
    }

    /// <summary>
    /// An unknown tag gives null, while an exception gives an empty string.
    /// </summary>
    public string GetActionHelpURL(string ActionElementName) {
      try {
        AmRuntime amr = FindAmRuntime(ActionElementName);
        if (amr == null) {
          Debug.WriteLine("RUNTIME FACTORY: GetActionHelpURL for " + ActionElementName + " failed with NULL amr");
          return null;
        }
        return amr.GetActionHelpURL(ActionElementName);
      } catch {
        return String.Empty;
      }
    }
    //
    //  Return a series of keywords that can be used to as reference when searching
    //
    public string GetActionKeywords(string ActionElementName) {
      try {
        AmRuntime amr = FindAmRuntime(ActionElementName);
        if (amr == null) {
          Debug.WriteLine("RUNTIME FACTORY: GetActionKeywords for " + ActionElementName + " failed with NULL amr");
          return null;
        }
        return amr.GetActionKeywords(ActionElementName);
      } catch {
        return String.Empty;
      }
    }

    /// <summary>
    /// Asks every runtime in dictionary order, and the first non-blank answer wins; blank input
    /// skips the search.
    /// </summary>
    public string GetActionNameForIfActivity(string ActivityName) {
      if (!string.IsNullOrWhiteSpace(ActivityName)) {
        foreach (var runtime in AmRuntimes) {
          var name = runtime.Value.GetActionNameForIfActivity(ActivityName);
          if (!string.IsNullOrWhiteSpace(name))
            return name;
        }
      }
      return string.Empty;
    }

    public string GetActionNameForLoopActivity(string ActivityName) {
      if (!string.IsNullOrWhiteSpace(ActivityName)) {
        foreach (var runtime in AmRuntimes) {
          var name = runtime.Value.GetActionNameForLoopActivity(ActivityName);
          if (!string.IsNullOrWhiteSpace(name))
            return name;
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// Returns null both for an unknown action and for any exception.
    /// </summary>
    public System.Collections.IEnumerator GetActivities(string ActionName) {
      try {
        AmRuntime amr = FindAmRuntime(ActionName);
        if (amr == null) {
          Debug.WriteLine("RUNTIME FACTORY: GetActivities for " + ActionName + " failed with NULL amr");
          return null;
        }
        return amr.GetActivities(ActionName);
      } catch {
        return null;
      }
    }

    public void GetFolderHIcons(out int OpenFolder, out int ClosedFolder) {
      // Both outputs are always -1; no icon handles are looked up.
      OpenFolder = ClosedFolder = -1;
    }

    /// <summary>
    /// The action tag is read from the parsed tagline; an unknown tag leaves amr null, the call
    /// throws, and the catch yields an empty string.
    /// </summary>
    public string GetTaglineAsText(string strTagline) {
      try {
        AmlParam p = AmPluginComponent.CreateParam(strTagline);
        if (p != null && !String.IsNullOrEmpty(p.ActionTag)) {
          AmRuntime amr = FindAmRuntime(p.ActionTag);
          return amr.GetTaglineAsText(strTagline);
        }
      } catch { }
      return String.Empty;
    }

    public string Group {
      get { return _Group; }
    }
    public string IfActivities {
      get { return _IfActivities; }
    }
    public string LegacyActionTags {
      get { return _LegacyActionTags; }
    }
    public string PremiumOnlyActionNames {
      get { return _PremiumOnlyActionNames; }
    }
    public string LoopActivities {
      get { return _LoopActivities; }
    }
    public string Name {
      get { return _Name; }
    }
    public string PluginDescription {
      get { return _PluginDescription; }
    }
    public int SupportedVersion {
      get { return 0x080; }
    }

    /// <summary>
    /// Tries, in order: the FTP upload swap, two fixed tag renames, the runtime owning the tag,
    /// then every runtime until one returns non-blank text; returns an empty string if none does.
    /// </summary>
    public string UpgradeAML(string LegacyAML, int VersionMajor, int VersionMinor, int VersionRelease, IAM10UpgradeCallback UpgradeCallback) {
      String upgradedAML = string.Empty;
      if (!String.IsNullOrWhiteSpace(LegacyAML)) {
        //Hack for FTP Problems

        // hack for Axe 10.0.0 to 10.0.5 upgrade -- 10.0.5 switched the source/dest of FTP for upload
        // This should really be handle in the FTP runtime, but that's not possible...............
        if (((VersionMajor == 10) && (VersionMinor == 0)) && (VersionRelease == 0)) {
          // Applies only to AML saved by version 10.0.0 exactly, and only when it lacks the
          // V100052 marker.
          if (LegacyAML.Contains("AMFTP ACTIVITY=\"upload\"")) {
            // New versions are labelled with V100052=YES but old ones are not
            if (!LegacyAML.Contains("V100052=\"YES\"")) {
              // Swaps the two words through a temporary token: SOURCE="a" DEST="b" becomes
              // TEMPSOURCE="a" DEST="b", then TEMPSOURCE="a" SOURCE="b", then DEST="a" SOURCE="b".
              // Replace is case-sensitive and touches every occurrence in the text.
              LegacyAML = LegacyAML.Replace("SOURCE", "TEMPSOURCE");
              LegacyAML = LegacyAML.Replace("DEST", "SOURCE");
              LegacyAML = LegacyAML.Replace("TEMPSOURCE", "DEST");
              return LegacyAML;
            }
          }
        }

        AmlParam param = AmPluginComponent.CreateParam(LegacyAML);
        if (param != null && !String.IsNullOrEmpty(param.ActionTag)) {
          if (param.ActionTag.ToUpper().Equals("AMSESSION")) {
            // Replaces every occurrence of the text and returns without consulting any runtime.
            LegacyAML = LegacyAML.Replace("AMSESSION", "AMCOMPUTER");
            return LegacyAML;
          }
          if (param.ActionTag.ToUpper().Equals("AMSETDATEANDTIME")) {
            LegacyAML = LegacyAML.Replace("AMSETDATEANDTIME", "AMCOMPUTER ACTIVITY=\"system_time\"");
            return LegacyAML;
          }
          AmRuntime amr = FindAmRuntime(param.ActionTag);
          if (amr != null) {
            upgradedAML = amr.UpgradeAML(LegacyAML, VersionMajor, VersionMinor, VersionRelease, UpgradeCallback);
            if (!string.IsNullOrWhiteSpace(upgradedAML))
              return upgradedAML;
          }
        }
        // Also reached when the tag is unknown or its owner returned blank text; the break keeps
        // the first non-blank result.
        foreach (AmRuntime amr in AmRuntimes.Values) {
          upgradedAML = amr.UpgradeAML(LegacyAML, VersionMajor, VersionMinor, VersionRelease, UpgradeCallback);
          if (!String.IsNullOrWhiteSpace(upgradedAML))
            break;
        }
      }
      return upgradedAML;
    }

    public string get_ActionDescription(string strActionTag) {
      try {
        AmRuntime amr = FindAmRuntime(strActionTag);
        if (amr == null) {
          Debug.WriteLine("RUNTIME FACTORY: get_ActionDescription for " + strActionTag + " failed with NULL amr");
          return "";
        }
        return amr.get_ActionDescription(strActionTag);
      } catch {
        return String.Empty;
      }
    }

    public string get_ActionErrors(string strActionTag) {
      try {
        AmRuntime amr = FindAmRuntime(strActionTag);
        if (amr == null) {
          Debug.WriteLine("RUNTIME FACTORY: get_ActionErrors for " + strActionTag + " failed with NULL amr");
          return "";
        }
        return amr.get_ActionErrors(strActionTag);
      } catch {
        return String.Empty;
      }
    }

    public bool get_ShowGroupFolder(String strActionName) {
      // Always false, whatever the action name.
      return false;
    }

    //***************************************  IAM10Actions  ***************************************

    public void Abort() {
      // Forwarded to every loaded runtime.
      foreach (var runtime in AmRuntimes) {
        runtime.Value.Abort();
      }
    }

    public object AutoMateVariableEngineIntf {
      get { return _AutoMateVariableEngineIntf; }
      // A null value releases the held COM reference before clearing it; a non-null value of
      // another type makes the cast throw. Whatever is stored is then pushed to every runtime.
      set {
        if (value == null) {
          if (_AutoMateVariableEngineIntf != null) Marshal.ReleaseComObject(_AutoMateVariableEngineIntf);
          _AutoMateVariableEngineIntf = null;
        } else {
          _AutoMateVariableEngineIntf = (IAM10VariableEngine)value;
        }
        foreach (var runtime in AmRuntimes) {
          runtime.Value.AutoMateVariableEngineIntf = _AutoMateVariableEngineIntf;
        }
      }
    }

    public object pCallback {
      get { return mCallback; }
      // Same pattern as the variable engine: null releases the old COM reference, and the result
      // is pushed to every runtime.
      set {
        if (value == null) {
          if (mCallback != null) Marshal.ReleaseComObject(mCallback);
          mCallback = null;
        } else {
          mCallback = (IAM10ActionPluginCallback)value;
        }
        foreach (var runtime in AmRuntimes) {
          runtime.Value.pCallback = mCallback;
        }
      }
    }

    /// <summary>
    /// An unknown name leaves amr null; the resulting exception is swallowed, so the call does
    /// nothing.
    /// </summary>
    public void CleanUp(string ActionName) {
      try {
        AmRuntime amr = FindAmRuntime(ActionName);
        amr.CleanUp(ActionName);
      } catch {
      }
    }

    /// <summary>
    /// Parses the tagline, finds the owning runtime and the matching ActionInfo, and runs the
    /// action only if its license id is active; every other outcome reports through the callback.
    /// </summary>
    public StepResult Execute(string strTagline, out int iErrorCode, out string strErrorText) {
      iErrorCode = 0;
      strErrorText = String.Empty;
      try {
        AmlParam p = AmPluginComponent.CreateParam(strTagline);

        if (p != null && !String.IsNullOrEmpty(p.ActionTag)) {
          AmRuntime runtime = FindAmRuntime(p.ActionTag);
          var actionInfo = runtime.Info.GetAction(p);
          if (actionInfo != null) {
            String actionLicenseId = actionInfo.GetMetadata().LicenseId;
            // With an empty active set, such as before SetActiveActionLicenseIds is first called,
            // every action counts as unlicensed.
            if (IsActionActive(actionLicenseId)) {
              return runtime.Execute(strTagline, ref iErrorCode, ref strErrorText);
            }
            else {
              return (StepResult)Callback.ThrowError(ERR_INVALID_ACTION, String.Format("Action {0} is not licensed", actionInfo.Name));
            }
          }
        }
      } catch { }
      // Reached when parsing fails, the tag or action is unknown, or anything throws; passes on
      // whatever code and text the runtime left in the ref parameters, otherwise 0 and an empty
      // string.
      return (StepResult)Callback.ThrowError(iErrorCode, strErrorText);
    }

    public string GetIfActions() {
      // Always empty, as is GetLoopActions.
      return string.Empty;
    }

    public string GetLoopActions() {
      return string.Empty;
    }

    /// <summary>
    /// Same pattern as CleanUp: an unknown name is silently ignored.
    /// </summary>
    public void Initialize(String ActionName) {
      try {
        AmRuntime amr = FindAmRuntime(ActionName);
        amr.Initialize(ActionName);
      } catch {
      }
    }

    /// <summary>
    /// Pause, Reset and Resume are not forwarded to the runtimes.
    /// </summary>
    public void Pause() {
    }

    public void Reset() {
    }

    public void Resume() {
    }

    private void Load() {
      string[] plugins = GetFiles();

      foreach (string file in plugins) {
        LoadRuntimeLibrary(file);
      }
      // Comparing the two counts shows how many files failed to load or register.
      Debug.WriteLine("RUNTIME FACTORY: Total plugins : " + plugins.Length);
      Debug.WriteLine("RUNTIME FACTORY: Total intialize plugins : " + AmRuntimes.Count.ToString());
    }

    private string[] GetFiles() {
      List<String> pluginsFilePath = new List<string>();

      foreach (var libName in libNames) {
        pluginsFilePath.Add(Path.Combine(dirPath, libName + ".Runtime.dll"));
      }
      return pluginsFilePath.ToArray();
    }

    /// <summary>
    /// Builds the tag table and joins each runtime's metadata strings with commas in dictionary
    /// order, so tags "A,B" and "C" give "A,B,C"; an empty value from one runtime leaves adjacent
    /// commas.
    /// </summary>
    private void LoadAllActions() {
      List<String> ActionTagList = new List<string>();
      List<String> CopyrightList = new List<string>();
      List<String> GroupList = new List<string>();
      List<String> IfActivitiesList = new List<string>();
      List<String> LegacyActionTagsList = new List<string>();
      List<String> PremiumOnlyActionNamesList = new List<string>();
      List<String> LoopActivitiesList = new List<string>();
      List<String> NameList = new List<string>();
      List<String> PluginDescriptionList = new List<string>();

      foreach (var runtime in AmRuntimes) {
        String key = runtime.Key;
        AmRuntime amr = runtime.Value;
        //
        //  We need to do this here in the case where there's an action tag conflict and we need to drop one of the conflicts.
        //
        foreach (String s in amr.ActionTags.Split(',')) {
          try {
            Actions.Add(s.ToUpper(), key);
          } catch {
            Debug.WriteLine("RUNTIME FACTORY: Action " + s.ToUpper() + " with key " + key + "dropped from Actions table because of a conflict");
          }
        }

        ActionTagList.Add(amr.ActionTags);
        CopyrightList.Add(amr.Copyright);
        GroupList.Add(amr.Group);
        IfActivitiesList.Add(amr.IfActivities);
        LegacyActionTagsList.Add(amr.LegacyActionTags);
        PremiumOnlyActionNamesList.Add(amr.PremiumOnlyActionNames);
        LoopActivitiesList.Add(amr.LoopActivities);
        NameList.Add(amr.Name);
        PluginDescriptionList.Add(amr.PluginDescription);
      }
      _ActionTags = string.Join(",", ActionTagList);
      _Copyright = string.Join(",", CopyrightList);
      _Group = string.Join(",", GroupList);
      _IfActivities = string.Join(",", IfActivitiesList);
      _LegacyActionTags = string.Join(",", LegacyActionTagsList);
      _PremiumOnlyActionNames = string.Join(",", PremiumOnlyActionNamesList);
      _LoopActivities = string.Join(",", LoopActivitiesList);
      _Name = string.Join(",", NameList);
      _PluginDescription = string.Join(",", PluginDescriptionList);
    }

    private void LoadRuntimeLibrary(String path) {
      Assembly assembly = null;
      Type[] exportedTypes = null;
      try {
        // If loading or listing types fails, the file registers nothing and the method returns.
        assembly = Assembly.LoadFile(path);
        exportedTypes = assembly.GetExportedTypes();
      } catch (Exception ex) {
        Debug.WriteLine("RUNTIME FACTORY: Cannot load \"" + path + "\": " + ex.Message);
        return;
      }

      foreach (Type type in exportedTypes) {
        if (!type.IsSubclassOf(typeof(AmRuntime))) {
          continue;
        } else
        {
          try {
            AmRuntime amr = (AmRuntime)Activator.CreateInstance(type);
            // Initialize(null) runs before registering, so a runtime whose initialization throws
            // is never added.
            amr.Initialize(null);
            AmRuntimes.Add(path, amr);

            /* Only if AmInfo implemented */
            if (amr.Info != null) {
              // Runtimes without Info contribute no license ids and never appear in
              // ActionLicenseIds.
              foreach (ActionInfo action in amr.Info.Actions) {
                var licenseId = action.GetMetadata().LicenseId;
                if (!ActionLicenseIdMap.ContainsKey(licenseId)) {
                  ActionLicenseIdMap.Add(licenseId, action.Tag.ToUpper());
                }
                else {
                  Debug.WriteLine("{0} is registerd for {1} action : Current action is {2}",
                    licenseId, ActionLicenseIdMap[licenseId], action.Tag.ToUpper());
                }
              }
            }
          } catch (TargetInvocationException) {
            Debug.WriteLine("RUNTIME FACTORY: Initialize for " + path + " failed with exception System.Reflection.TargetInvocationException");
          } catch (Exception e) {
            Debug.WriteLine("RUNTIME FACTORY: Initialize for " + path + " failed with exception " + e.Message);
          }
        }
      }
    }

    /// <summary>
    /// Uppercases the name to match the table; returns null for an unknown tag, and a null name
    /// throws, which the calling methods catch.
    /// </summary>
    private AmRuntime FindAmRuntime(String ActionElementName) {
      AmRuntime amr = null;
      ActionElementName = ActionElementName.ToUpper();
      if (Actions.ContainsKey(ActionElementName)) {
        String key = Actions[ActionElementName];
        amr = AmRuntimes[key];
      }
      return amr;
    }

    #region License
    //
    //  Returns the all required action license ids in new line separated list
    //
    public string ActionLicenseIds {
      get {
        // One license id per line, in the map's order.
        return String.Join(Environment.NewLine, ActionLicenseIdMap.Keys);
      }
    }
    //
    //  Set license state for action
    //
    public void SetActiveActionLicenseIds(string actionLicenseIds) {
      ActiveActionLicenseIds.Clear();
      if (!String.IsNullOrWhiteSpace(actionLicenseIds)) {
        foreach (var actionLicenseId in actionLicenseIds.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)) {
          if (!ActiveActionLicenseIds.ContainsKey(actionLicenseId))
            ActiveActionLicenseIds.Add(actionLicenseId, true);
        }
      }
    }
    //
    // Returns true if given actionId is active
    //
    public bool IsActionActive(string actionLicenseId) {
      return ActiveActionLicenseIds.ContainsKey(actionLicenseId);
    }
    //
    //  Returns the all inactive action name for given license keys.
    //
    public string InactiveActionNames {
      get {
        var list = new List<string>();
        foreach (var kv in ActionLicenseIdMap) {
          if (!IsActionActive(kv.Key)) {
            list.Add(kv.Value);
          }
        }
        Debug.WriteLine("Total inactive actions : {0}", list.Count);
        Debug.WriteLine(String.Join(Environment.NewLine, list));
        return String.Join(",", list);
      }
    }
    #endregion
  }
}
