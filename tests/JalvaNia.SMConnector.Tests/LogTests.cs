/*
 * Writes events and debug lines through a Log to a temporary file and reads the text back. A known
 * event appears with its hex id, its name, its formatted text and the exception. An unknown event
 * name is written with its arguments joined by commas. A long debug line forces the file to roll
 * over to a .1 file.
 */
using System;
using System.IO;
using JalvaNia.Common.Logging;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Event table with one event whose Text takes two format arguments, filled below from the
        /// LogEvent arguments 7 and 3.
        /// </summary>
        private const string Events = "<JalvaNia.Common.Logging><Events><Event msgid=\"0x0001\" name=\"SAMPLE\" Text=\"Link '{0}' has {1} records\" /></Events></JalvaNia.Common.Logging>";

        [Fact]
        public void EventsAndDebugLinesReachTheFileAndRollOver()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            var log = new Log(file, "key", "name", Events, 1, Log.FileDebug.HIGH);

            log.LogEvent("SAMPLE", new InvalidOperationException("broken"), 7, 3);
            // An event name missing from the table is still logged, as its name followed by the
            // arguments joined with ", ".
            log.LogEvent("UNKNOWN_EVENT", null, "a", "b");
            log.LogDebugMessage("a debug line");

            var text = File.ReadAllText(file);
            Assert.Contains("[0x0001] SAMPLE: Link '7' has 3 records", text);
            Assert.Contains("System.InvalidOperationException: broken", text);
            Assert.Contains("UNKNOWN_EVENT: a, b", text);
            Assert.Contains("a debug line", text);
            Assert.Null(log.ApplicationInsightsClient);

            // The 1100-character line fills the current file, so the next write starts a fresh one
            // and the earlier lines move to the .1 file.
            log.LogDebugMessage(new string('x', 1100));
            log.LogDebugMessage("after rollover");
            Assert.Contains("a debug line", File.ReadAllText(file + ".1"));
            Assert.DoesNotContain("a debug line", File.ReadAllText(file));
            Assert.Contains("after rollover", File.ReadAllText(file));
        }
    }
}
