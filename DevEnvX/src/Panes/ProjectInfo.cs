/*
 * Project record saved through LiteDB and serialized with Newtonsoft.Json. Members marked with
 * both ignore attributes are computed or runtime-only and are left out of both stores.
 */
using LiteDB;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace DevEnvX.Panes;

public class ProjectInfo
{
    public int Id { get; set; }

    public string Uid { get; set; }

    public List<string> Label { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string DomainName { get; set; }

    /// <summary>
    /// The name written to the hosts file and the vhost: DomainName, or Name + ".local" when that
    /// is empty.
    /// </summary>
    [JsonIgnore]
    [BsonIgnore]
    public string EffectiveDomainName => string.IsNullOrEmpty(DomainName) ? Name + ".local" : DomainName;

    public string Location { get; set; }

    /// <summary>
    /// Resolved against the current directory on every read; Path.GetFullPath throws when Location
    /// is null.
    /// </summary>
    public string FullPath => Path.GetFullPath(Location);

    public int Port { get; set; }

    public bool NeedServer { get; set; }

    public int OrderNo { get; set; }

    /// <summary>
    /// Never stored, so every loaded project begins as not running until a pane sets this.
    /// </summary>
    [JsonIgnore]
    [BsonIgnore]
    public bool Running { get; set; }

    public string LangVersion { get; set; }

    public bool UseCustomStarter { get; set; }

    public bool AutoStart { get; set; }

    public bool IsWebProject { get; set; }

    public string UseRunCommand { get; set; }

    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<RunCommand> RunCommands { get; set; } = new List<RunCommand>();
}
