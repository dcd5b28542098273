using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace JalvaNia.Common.Logging
{
    /// <summary>
    /// Writes the named events of an events list, with their texts, and debug lines to a log file
    /// that is moved to "&lt;file&gt;.1" once it grows past its maximum size.
    /// </summary>
    public class Log
    {
        public enum FileDebug
        {
            HIGH
        }

        private readonly object fileLock = new object();
        private readonly string filePath;
        private readonly long maxBytes;
        private readonly FileDebug fileDebug;
        private readonly Dictionary<string, XElement> events = new Dictionary<string, XElement>();

        /// <summary>
        /// A relative file name is taken from the folder of this assembly, which lies next to the
        /// executable. The registry key and event log name are kept by the Windows event log only,
        /// which this file log does not write to.
        /// </summary>
        public Log(string fileName, string registryKey, string eventLogName, string eventsXml, int maxKilobytes, FileDebug fileDebug, string instrumentationKey = null)
        {
            filePath = Path.IsPathRooted(fileName)
                ? fileName
                : Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), fileName);
            maxBytes = maxKilobytes * 1024L;
            this.fileDebug = fileDebug;

            if (!string.IsNullOrEmpty(eventsXml))
            {
                foreach (var element in XDocument.Parse(eventsXml).Descendants("Event"))
                {
                    var name = (string)element.Attribute("name");
                    if (name != null)
                    {
                        events[name] = element;
                    }
                }
            }

            if (!string.IsNullOrEmpty(instrumentationKey))
            {
                ApplicationInsightsClient = new TelemetryClient(new TelemetryConfiguration(instrumentationKey));
            }
        }

        public TelemetryClient ApplicationInsightsClient { get; }

        public void LogEvent(string name, Exception e = null, params object[] args)
        {
            string line;
            if (events.TryGetValue(name, out var element))
            {
                var text = (string)element.Attribute("Text") ?? string.Empty;
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, text, args ?? new object[0]);
                }
                catch (FormatException)
                {
                    text = $"{text} ({string.Join(", ", args ?? new object[0])})";
                }
                line = $"[{(string)element.Attribute("msgid")}] {name}: {text}";
            }
            else
            {
                line = $"{name}: {string.Join(", ", args ?? new object[0])}";
            }

            if (e != null)
            {
                line = $"{line}{Environment.NewLine}{e}";
            }

            Write(line);

            if (ApplicationInsightsClient != null)
            {
                if (e != null)
                {
                    ApplicationInsightsClient.TrackException(e, new Dictionary<string, string> { { "event", name }, { "text", line } });
                }
                else
                {
                    ApplicationInsightsClient.TrackEvent(name, new Dictionary<string, string> { { "text", line } });
                }
            }
        }

        public void LogDebugMessage(string message)
        {
            LogDebugMessage(message, "Debug");
        }

        public void LogDebugMessage(string message, string category)
        {
            if (fileDebug == FileDebug.HIGH)
            {
                Write($"[{category}] {message}");
            }
        }

        private void Write(string line)
        {
            lock (fileLock)
            {
                try
                {
                    var fileInfo = new FileInfo(filePath);
                    if (fileInfo.Exists && fileInfo.Length > maxBytes)
                    {
                        File.Delete(filePath + ".1");
                        File.Move(filePath, filePath + ".1");
                    }

                    File.AppendAllText(filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // A log line that can't be written must not stop the caller.
                }
            }
        }
    }
}
