// Does AutoMate's part, and no more: creates the plugins factory, hands it a callback and a variable
// engine, and runs each AML tagline given as an argument through IAM10Info and IAM10Actions.
// No licence id is activated, so every action is refused as not licensed.
using System;
using AutoMate.PluginsFactory.Runtime;
using Interop.AM10ActionPluginTemplate;

var factory = new PluginsFactoryRuntime();
IAM10Info info = factory;
IAM10Actions actions = factory;
// Set before any Execute: the factory reports refusals, such as an unlicensed action, through this
// callback.
actions.pCallback = new Callback();
actions.AutoMateVariableEngineIntf = new VariableEngine();

Console.WriteLine("Name: " + info.Name);
Console.WriteLine("ActionTags: " + info.ActionTags);
// The ids are separated by new lines; commas keep them on one output line.
Console.WriteLine("ActionLicenseIds: " + info.ActionLicenseIds.Replace(Environment.NewLine, ","));
Console.WriteLine("InactiveActionNames: " + info.InactiveActionNames);

foreach (string tagline in args) {
  Console.WriteLine();
  Console.WriteLine("AML: " + tagline);
  string upgraded = info.UpgradeAML(tagline, 10, 0, 0, null);
  Console.WriteLine("Upgraded from 10.0.0: " + (upgraded == "" ? "nothing to upgrade" : upgraded));
  // An empty result means nothing to upgrade, so the tagline is executed as given.
  string aml = upgraded == "" ? tagline : upgraded;
  Console.WriteLine("Text: " + info.GetTaglineAsText(aml));
  StepResult result = actions.Execute(aml, out int code, out string text);
  Console.WriteLine($"Execute: {result}, error {code} \"{text}\"");
}

class Callback : IAM10ActionPluginCallback
{
  public int ThrowError(int errorCode, string errorText) {
    Console.WriteLine($"ThrowError: {errorCode} \"{errorText}\"");
    return (int)StepResult.Failure;
  }
}

class VariableEngine : IAM10VariableEngine { }
