/*
 * Checks that HostsManager.ReadAllEntries throws when the hosts file cannot be read, and otherwise
 * turns each host name on an active line into an entry with its address and trailing comment.
 */
using System;
using System.IO;
using System.Linq;
using ApaCtlLib;
using Xunit;

namespace DevEnvX.Tests
{
    [Collection("WorkingFolder")]
    public class HostsManagerTests
    {
        [Fact]
        public void ReadAllEntriesParsesHostsLines()
        {
            using (new WorkingFolder())
            {
                string hosts = @"C:\Windows\System32\drivers\etc\hosts";
                // An unreadable file throws, so RemoveEntry does not rewrite hosts from nothing.
                Assert.ThrowsAny<IOException>(() => new HostsManager().ReadAllEntries());

                Directory.CreateDirectory("C:/Windows/System32/drivers/etc");
                File.WriteAllText(hosts,
                    "# a comment line\n\n   \n127.0.0.1\tlocalhost\n" +
                    "  10.0.0.5   blog.local   # my blog\n" +
                    "127.0.0.1 a.local b.local\n#127.0.0.1 off.local\n");

                var entries = new HostsManager().ReadAllEntries();

                // Comment, blank and whitespace-only lines and the #-disabled line give nothing,
                // and a line with two names gives two entries, hence four.
                Assert.Equal(new[] { "localhost", "blog.local", "a.local", "b.local" }, entries.Select(e => e.Domain));
                Assert.Equal("10.0.0.5", entries[1].IPAddress);
                // The text after # is trimmed into Comment; a line without one leaves Comment
                // null.
                Assert.Equal("my blog", entries[1].Comment);
                Assert.Null(entries[2].Comment);
            }
        }
    }
}
