/*
 * Describes each action of a runtime plug-in by tag, name and licence id; the id is held in a
 * separate metadata object reached through GetMetadata. AmInfo keeps a plug-in's actions and
 * matches them to a parsed tagline by tag, ignoring case.
 */
using System;
using System.Collections.Generic;
namespace AutoMate.Plugins
{
  public class ActionMetadata
  {
    public ActionMetadata(String licenseId) {
      LicenseId = licenseId;
    }

    public String LicenseId { get; }
  }

  public class ActionInfo
  {
    readonly ActionMetadata metadata;

    public ActionInfo(String tag, String name, String licenseId) {
      Tag = tag;
      Name = name;
      metadata = new ActionMetadata(licenseId);
    }

    public String Tag { get; }
    public String Name { get; }

    public ActionMetadata GetMetadata() {
      return metadata;
    }
  }

  //
  //  The actions of one runtime plug-in
  //
  public class AmInfo
  {
    public AmInfo(params ActionInfo[] actions) {
      Actions = actions;
    }

    /// <summary>
    /// This is the array given to the constructor, not a copy, so it has a fixed size: Add and
    /// Remove throw NotSupportedException.
    /// </summary>
    public IList<ActionInfo> Actions { get; }

    //
    //  Returns the action whose tag is the param's action tag, or null
    //
    public ActionInfo GetAction(AmlParam param) {
      // The first action in list order whose tag matches is returned, so a duplicated tag resolves
      // to its earlier entry.
      foreach (ActionInfo action in Actions) {
        if (String.Equals(action.Tag, param.ActionTag, StringComparison.InvariantCultureIgnoreCase))
          return action;
      }
      return null;
    }
  }
}
