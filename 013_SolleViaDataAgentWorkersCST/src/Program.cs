/*
 * Runs a CAD SDK worker process that reports through a JSON-lines log on standard error and
 * returns a numeric exit code describing the outcome. Run validates the arguments and refuses to
 * start when an SDK assembly sits beside the worker. It then installs the SDK loader and connects
 * the anonymous pipes named by the arguments. WorkerHost serves them until it reports a stop
 * reason. If the host closes the input side, a watchdog thread forces an exit after a grace
 * period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using SolleVia.DataAgent.Workers.CST.Core;

namespace SolleVia.DataAgent.Workers.CST
{
    internal static class Program
    {
        /// <summary>
        /// How long to wait for pending log writes when the host side has closed the pipes.
        /// The worker then exits through ExitIfStillRunning once the wire is closed.
        /// </summary>
        private static readonly TimeSpan InputClosedGrace = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Bounds each final flush, both in Main and in the watchdog, so a stalled standard error
        /// cannot delay exit indefinitely.
        /// </summary>
        private static readonly TimeSpan LogFlushTimeout = TimeSpan.FromSeconds(2);

        private static void Main(string[] args)
        {
            JsonLinesWorkerLog log = new JsonLinesWorkerLog(Console.Error);
            int code = Run(args, log);
            // Environment.Exit ends the process without waiting for pending log writes, so the
            // flush must come first.
            log.Flush(LogFlushTimeout);
            Environment.Exit(code);
        }

        private static int Run(string[] args, JsonLinesWorkerLog log)
        {
            WorkerArguments arguments;
            string argumentError;
            if (!WorkerArguments.TryParse(args, out arguments, out argumentError))
            {
                log.Write(
                    "error",
                    "invalid_arguments",
                    new Dictionary<string, string> { { "reason", argumentError } });
                return 2;
            }

            try
            {
                // This runs before SdkLoader.Install, so any TriTech.*.dll in the worker's base
                // directory ends the run with code 3 before the CAD install is put on the search
                // path.
                if (SdkLoader.HasSdkAssemblyBesideWorker())
                {
                    log.Write("error", "sdk_assembly_beside_worker", null);
                    return 3;
                }

                // Resolved before Install switches the current directory to the install path, so a
                // relative argument is taken against the launch directory.
                string cadInstallPath = Path.GetFullPath(arguments.CadInstallPath);
                log.Write("info", "started", new Dictionary<string, string>
                {
                    { "processBitness", (IntPtr.Size * 8).ToString() },
                    { "sdkFileVersion", SdkLoader.SdkFileVersion(cadInstallPath) },
                    { "cadInstallPath", cadInstallPath }
                });

                SdkLoader.Install(cadInstallPath, log);

                using (AnonymousPipeClientStream input = new AnonymousPipeClientStream(
                    PipeDirection.In,
                    arguments.InputHandle))
                using (AnonymousPipeClientStream output = new AnonymousPipeClientStream(
                    PipeDirection.Out,
                    arguments.OutputHandle))
                {
                    // This is resolved after Install, so when Install has set the current
                    // directory, a relative AttachmentRoot is taken against the CAD install
                    // directory.
                    string attachmentRoot = arguments.AttachmentRoot == null
                        ? null
                        : Path.GetFullPath(arguments.AttachmentRoot);
                    // The factory defers session creation to the host; SessionFactory.Create
                    // throws CstSdkException when the install path has no TriTech.VisiCAD.dll.
                    WorkerHost host = new WorkerHost(
                        () => SessionFactory.Create(cadInstallPath, log),
                        log,
                        null,
                        attachmentRoot);
                    host.InputClosed += () => ExitIfStillRunning(log);
                    WorkerStopReason reason = host.RunAsync(input, output, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                    switch (reason)
                    {
                        case WorkerStopReason.HostProtocolError: return 5;
                        case WorkerStopReason.CshrInvariantViolation: return 6;
                        default: return 0;
                    }
                }
            }
            catch (Exception exception)
            {
                log.Write("error", "worker_failed", ExceptionSummary.Describe(exception));
                return 1;
            }
        }

        /// <summary>
        /// The wire is closed and the host is gone: give pending log writes a moment and then
        /// exit explicitly, so that the worker does not linger after the host has died.
        /// </summary>
        private static void ExitIfStillRunning(JsonLinesWorkerLog log)
        {
            // As a background thread it cannot keep the process alive by itself. If Run returns
            // first, Main's Environment.Exit ends the process with Run's code instead of 4.
            Thread watchdog = new Thread(() =>
            {
                Thread.Sleep(InputClosedGrace);
                log.Write("warn", "exit_forced_after_input_closed", null);
                log.Flush(LogFlushTimeout);
                Environment.Exit(4);
            });
            watchdog.IsBackground = true;
            watchdog.Name = "cst-exit-watchdog";
            watchdog.Start();
        }
    }
}
