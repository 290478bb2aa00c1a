// Stand-in for the maker's SDK: only the members this plug-in calls, each doing its work for real
// here (stderr log, JSON-file store, real processes, a .reg file for the registry).
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using DCF.Common.Logging;
using Google.Protobuf;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Trace(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Warning(string message);
        IDtpLog Error(string message);
    }
}

namespace DCF.Common.Logging
{
    /// <summary>Writes every line to stderr, tagged with the log id.</summary>
    public class DtpLog(string logId) : IDtpLog
    {
        private IDtpLog Write(string level, object message)
        {
            Console.Error.WriteLine($"[{logId}] {level}: {message}");
            return this;
        }

        public IDtpLog Trace(string message) => Write("Trace", message);
        public IDtpLog Debug(string message) => Write("Debug", message);
        public IDtpLog Debug(Exception exception) => Write("Debug", exception);
        public IDtpLog Debug(Exception exception, string message) => Write("Debug", $"{message}: {exception}");
        public IDtpLog Warning(string message) => Write("Warning", message);
        public IDtpLog Error(string message) => Write("Error", message);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public static class DebugEx
    {
        public static IDisposable TraceEntryAndExit([CallerMemberName] string member = "") => new TraceScope(member);

        private sealed class TraceScope : IDisposable
        {
            private readonly string _member;

            public TraceScope(string member)
            {
                _member = member;
                System.Diagnostics.Debug.WriteLine($"enter {member}");
            }

            public void Dispose() => System.Diagnostics.Debug.WriteLine($"exit {_member}");
        }
    }

    /// <summary>Opens keys of the registry file named by REGISTRY_FILE (the .reg export format).</summary>
    public static class RegistryHelper
    {
        private static string Normalize(string name) => Regex.Replace(name.Trim(), @"^HKLM(?=\\)", "HKEY_LOCAL_MACHINE");

        public static RegistryKey OpenRegistryKeyFromFullName(string name)
        {
            var file = Environment.GetEnvironmentVariable("REGISTRY_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }

            Dictionary<string, object> values = null;
            foreach (var line in File.ReadLines(file).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    if (values != null) break;
                    if (string.Equals(Normalize(line[1..^1]), Normalize(name), StringComparison.OrdinalIgnoreCase)) values = [];
                    continue;
                }

                var value = Regex.Match(line, "^\"((?:[^\"\\\\]|\\\\.)*)\"=(?:\"((?:[^\"\\\\]|\\\\.)*)\"|dword:([0-9a-fA-F]{1,8}))$");
                if (values != null && value.Success)
                {
                    string Unescape(Group text) => Regex.Replace(text.Value, @"\\(.)", "$1");
                    values[Unescape(value.Groups[1])] = value.Groups[3].Success ? Convert.ToInt32(value.Groups[3].Value, 16) : Unescape(value.Groups[2]);
                }
            }

            return values == null ? null : new RegistryKey(values);
        }
    }

    public sealed class RegistryKey(Dictionary<string, object> values) : IDisposable
    {
        public object GetValue(string name) => values.GetValueOrDefault(name);

        public void Dispose()
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }

    public static class FileVersionInfoHelper
    {
        public static (string productVersion, string error) GetProductVersion(string path)
        {
            try
            {
                return (FileVersionInfo.GetVersionInfo(path).ProductVersion, null);
            }
            catch (Exception e)
            {
                return (null, e.Message);
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class DateTimeExtensions
    {
        public static DateTime UnixTimestampToUtcDateTime(this ulong seconds) => DateTime.UnixEpoch.AddSeconds(seconds);
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public sealed record ItemId(string Value)
    {
        public static ItemId All { get; } = new((string)null);
        public bool IsAll => Value == null;
        public bool IsSpecific => !IsAll;
        public override string ToString() => Value ?? "All";
    }

    public sealed record DatatypeId(string Value)
    {
        public override string ToString() => Value;
    }

    /// <summary>What the host receives of a collected item: its id and the message's bytes.</summary>
    public abstract class CollectionDatatypeItem(ItemId itemId, byte[] serializedBlob)
    {
        public ItemId ItemId { get; } = itemId;
        public byte[] SerializedBlob { get; } = serializedBlob;
    }

    public class CollectionDatatypeItem<T> : CollectionDatatypeItem where T : IMessage<T>
    {
        public CollectionDatatypeItem(T item, ItemId itemId, DateTimeOffset transactionDate) : base(itemId, item.ToByteArray())
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public interface IMetadataProvider<out T>
    {
        T Metadata { get; }
    }

    public interface ICollectionDatatypeMetadata
    {
        DatatypeId DatatypeId { get; }
    }
}

namespace Torritix.TechHub.Metadata
{
    public class CollectionDatatypeMetadata
    {
    }

    public class DatatypeMetadata<T>(DatatypeId datatypeId) : Sdk.Metadata.ICollectionDatatypeMetadata
    {
        public DatatypeId DatatypeId { get; } = datatypeId;
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);

    public class PluginNotReadyException(string message) : DtpException(message);
}

namespace Torritix.TechHub.Common.Utilities
{
    /// <summary>A string store kept as a JSON object in the file named by PERSISTENT_STORE_FILE.</summary>
    public class PersistentStore(IDtpLog log)
    {
        private static readonly object Sync = new();

        private static string FilePath => Environment.GetEnvironmentVariable("PERSISTENT_STORE_FILE") is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetTempPath(), "EventLogCollector.store.json");

        private Dictionary<string, string> Read()
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : [];
            }
            catch (Exception e)
            {
                log.Error($"persistent store {FilePath} is unreadable").Debug(e);
                return [];
            }
        }

        public string GetValue(string key)
        {
            lock (Sync)
            {
                return Read().GetValueOrDefault(key);
            }
        }

        public void SetValue(string key, string value)
        {
            lock (Sync)
            {
                var values = Read();
                values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>Starts a real process with its output and error lines handed to the callbacks.</summary>
    public class ProcessRunner(string workingDirectory)
    {
        public Task<RunningProcess> RunProcess(string fileName, string arguments, DataReceivedEventHandler onOutput, DataReceivedEventHandler onError, CancellationToken cancellationToken)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                },
            };
            if (onOutput != null) process.OutputDataReceived += onOutput;
            if (onError != null) process.ErrorDataReceived += onError;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                process.Start();
            }
            catch (Exception)
            {
                process.Dispose();
                return Task.FromResult<RunningProcess>(null);
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return Task.FromResult(new RunningProcess(process));
        }
    }

    public class RunningProcess(Process process)
    {
        public Task Kill()
        {
            process.Kill(true);
            return Task.CompletedTask;
        }

        public Task WaitForExitAsync() => process.WaitForExitAsync();
    }
}
