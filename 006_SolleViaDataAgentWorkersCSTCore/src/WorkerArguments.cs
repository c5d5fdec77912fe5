/*
 * Reads command-line arguments as flag/value pairs into a WorkerArguments, reports the first
 * problem through error and returns false. Once every pair is read, both handles must parse as
 * long, the CAD path must not be blank, and an attachment root, if given, must be rooted. On
 * failure, parsed is still non-null and holds whatever values were set before the error.
 */
using System.IO;

namespace SolleVia.DataAgent.Workers.CST.Core {
    public sealed class WorkerArguments {
        public const string DefaultCadInstallPath = "C:\\TriTech\\VisiCAD\\NET";

        public string InputHandle { get; private set; } = "";
        public string OutputHandle { get; private set; } = "";
        public string CadInstallPath { get; private set; } = DefaultCadInstallPath;
        public string AttachmentRoot { get; private set; }

        public static bool TryParse(string[] args, out WorkerArguments parsed, out string error) {
            parsed = new WorkerArguments();
            error = null;
            for (int index = 0; index < args.Length; index++) {
                // A flag in the last position has no value: {"--input-handle"} fails here with
                // "Missing value for --input-handle.".
                if (index + 1 >= args.Length) {
                    error = "Missing value for " + args[index] + ".";
                    return false;
                }
                // The pre-increment consumes the value, so index points at the value and index - 1
                // at the flag. The loop's index++ then moves on to the next flag.
                string value = args[++index];
                // A repeated flag overwrites its earlier value, so the last one wins.
                switch (args[index - 1]) {
                    case "--input-handle":
                        parsed.InputHandle = value;
                        break;
                    case "--output-handle":
                        parsed.OutputHandle = value;
                        break;
                    case "--cad-install-path":
                        parsed.CadInstallPath = value;
                        break;
                    case "--attachment-root":
                        parsed.AttachmentRoot = value;
                        break;
                    default:
                        error = "Unknown argument " + args[index - 1] + ".";
                        return false;
                }
            }

            // The value in handle is discarded. Both handles default to "", which fails to parse,
            // so both flags are in effect required.
            long handle;
            if (!long.TryParse(parsed.InputHandle, out handle) || !long.TryParse(parsed.OutputHandle, out handle)) {
                error = "--input-handle and --output-handle are required numeric pipe handles.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(parsed.CadInstallPath)) {
                error = "--cad-install-path must not be empty.";
                return false;
            }
            // A null AttachmentRoot means the flag was omitted, which is allowed. A supplied blank
            // or relative value such as "files\\in" is rejected.
            if (parsed.AttachmentRoot != null && (string.IsNullOrWhiteSpace(parsed.AttachmentRoot) || !Path.IsPathRooted(parsed.AttachmentRoot))) {
                error = "--attachment-root must be an absolute path.";
                return false;
            }
            return true;
        }
    }
}
