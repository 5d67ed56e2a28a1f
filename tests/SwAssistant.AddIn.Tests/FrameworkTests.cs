/*
 * Tests the add-in's tool host and its argument reader. ToolHostTests describes the whole
 * catalogue and calls a tool under a bad licence token read from a temporary settings folder.
 * ArgsTests checks culture-independent number reading, the missing-argument message, and how list
 * readers treat values of the wrong shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SwAssistant.AddIn;
using SwAssistant.AddIn.Tools;
using Xunit;

namespace SwAssistant.AddIn.Tests
{
    /// <summary>
    /// SWASSISTANT_SETTINGS_DIR is process-wide, and xUnit runs classes in one collection one after
    /// another, so tests that redirect it never overlap.
    /// </summary>
    [Collection("settings dir")]
    public class ToolHostTests
    {
        [Fact]
        public void DescribeListsEveryToolOnceInTheShapeTheHostReads()
        {
            // A null first argument works here because Describe reads only the catalogue.
            var items = new ToolHost(null, ToolCatalog.All()).Describe();
            var names = items.Select(t => (string)t["name"]).ToList();
            // A duplicate name would make the named tool ambiguous when it is called.
            Assert.Equal(names.Count, names.Distinct().Count());
            Assert.Contains("execute_operations", names);
            foreach (var t in items)
            {
                Assert.False(string.IsNullOrEmpty(t["description"] as string), (string)t["name"]);
                Assert.Equal("object", ((Dictionary<string, object>)t["inputSchema"])["type"]);
                Assert.Contains((string)t["risk"], new[] { "read", "modify", "destructive", "script" });
            }
        }

        [Fact]
        public void CallWithAnInvalidLicenceTokenAnswersTheReason()
        {
            var dir = Path.Combine(Path.GetTempPath(), "swa-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"licenseToken\":\"not-a-token\"}");
            var was = Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR");
            // The redirected folder makes the host read the bad token. The finally block restores
            // the old value, where null clears it, and deletes the folder.
            Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", dir);
            try
            {
                var host = new ToolHost(null, ToolCatalog.All());
                // Passing approval up front leaves the licence check as the only thing that can
                // stop the call. The check answers with an error result rather than throwing.
                var r = host.Call((string)host.Describe()[0]["name"], new Dictionary<string, object>(), ApprovalMode.Approved);
                Assert.Equal(true, r["isError"]);
                var text = (string)((List<Dictionary<string, object>>)r["content"])[0]["text"];
                Assert.StartsWith("LICENSE: Invalid license token.", text);
            }
            finally { Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", was); Directory.Delete(dir, true); }
        }
    }

    public class ArgsTests
    {
        static Args A(object v) => new Args(new Dictionary<string, object> { { "k", v } });

        [Theory]
        [InlineData("0.5", 0.5)]
        [InlineData(null, 7.0)]
        public void NumReadsInvariantTextAndNumbers(object v, double expected)
        {
            var was = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so reading "0.5" as 0.5 proves
            // Num parses text invariantly. A null value falls back to the default, 7.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(expected, A(v).Num("k", 7)); }
            finally { Thread.CurrentThread.CurrentCulture = was; }
        }

        [Fact]
        public void MissingRequiredArgumentNamesIt() =>
            Assert.Equal("Missing required argument 'k'.", Assert.Throws<ToolException>(() => A(null).ReqStr("k")).Message);

        [Fact]
        public void ListsIgnoreScalarsAndNonObjects()
        {
            // A string is not treated as a list of characters.
            Assert.Empty(A("abc").List("k"));
            Assert.Null(A(new object[0]).Vec("k"));
            // The scalar 1 is dropped, so only the dictionary entry survives as an object.
            var objs = A(new object[] { 1, new Dictionary<string, object> { { "x", 1 } } }).Objects("k");
            Assert.Equal(1, Assert.Single(objs).Int("x"));
        }
    }
}
