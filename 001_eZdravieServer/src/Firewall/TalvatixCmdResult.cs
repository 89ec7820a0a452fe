/*
 * Defines the classes that Json.NET fills when it deserializes the JSON report of the
 * firewall-setup command-line tool. One top-level result carries rule snapshots from before and
 * after the run, the actions taken, any errors and the exit code. The attribute names map the
 * tool's snake_case keys to these fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalsaNia.Firewall
{
    // Snake-case wire-format props — that's what talvatix-cmd emits.

#pragma warning disable CS0649 // Fields assigned via Newtonsoft.Json reflection at runtime

    public sealed class TalvatixCmdJsonResult
    {
        [JsonProperty("command")]          public string                       Command;
        [JsonProperty("elevated")]         public bool                         Elevated;
        [JsonProperty("ezs_path")]         public string                       EzsPath;
        [JsonProperty("dry_run")]          public bool                         DryRun;
        /// <summary>
        /// Rule lists from before and after the run; a key missing from the JSON leaves its list
        /// null.
        /// </summary>
        [JsonProperty("rules_before")]     public List<TalvatixCmdRuleSnapshot>    RulesBefore;
        [JsonProperty("actions")]          public List<TalvatixCmdAction>          Actions;
        [JsonProperty("rules_after")]      public List<TalvatixCmdRuleSnapshot>    RulesAfter;
        [JsonProperty("errors")]           public List<TalvatixCmdError>           Errors;
        /// <summary>
        /// Overall exit code of the tool, separate from each error's own ExitCode.
        /// </summary>
        [JsonProperty("exit")]             public int                          Exit;
    }

    public sealed class TalvatixCmdRuleSnapshot
    {
        [JsonProperty("name")]      public string Name;
        [JsonProperty("program")]   public string Program;
        [JsonProperty("protocol")]  public string Protocol;
        [JsonProperty("profiles")]  public string Profiles;
        [JsonProperty("direction")] public string Direction;
        [JsonProperty("action")]    public string Action;
        [JsonProperty("is_known")]  public bool   IsKnown;
    }

    public sealed class TalvatixCmdAction
    {
        [JsonProperty("kind")]         public string Kind;
        [JsonProperty("rule")]         public string Rule;
        [JsonProperty("reason")]       public string Reason;
        [JsonProperty("ok")]           public bool   Ok;
        [JsonProperty("would_change")] public bool   WouldChange;
    }

    public sealed class TalvatixCmdError
    {
        [JsonProperty("kind")]    public string Kind;
        [JsonProperty("rule")]    public string Rule;
        [JsonProperty("message")] public string Message;
        /// <summary>
        /// Exit code belonging to this error alone.
        /// </summary>
        [JsonProperty("exit_code")] public int  ExitCode;
    }

#pragma warning restore CS0649
}
