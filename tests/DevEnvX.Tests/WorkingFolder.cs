using System;
using System.IO;

namespace DevEnvX.Tests
{
    /// <summary>
    /// Runs a test inside a new folder <c>&lt;temp&gt;/&lt;guid&gt;/app</c>, so that the code's
    /// "../" paths land in the temp folder beside it; Dispose restores the working folder and
    /// deletes the temp folder.
    /// </summary>
    public sealed class WorkingFolder : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;
        public string Parent { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public WorkingFolder()
        {
            Directory.CreateDirectory(Parent + "/app");
            Environment.CurrentDirectory = Parent + "/app";
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(Parent, true);
        }
    }
}
