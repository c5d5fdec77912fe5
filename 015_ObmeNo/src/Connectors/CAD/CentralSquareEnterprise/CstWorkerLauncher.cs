using System.Diagnostics;
using System.IO.Pipes;

namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

/// <summary>
/// Starts CstWorker.exe from its own folder beside the agent with two anonymous pipes, once the
/// worker folder and the CAD install folder pass the trust check.
/// </summary>
internal sealed class CstWorkerLauncher(string? attachmentDropRoot = null) : ICstWorkerLauncher
{
    internal const string WorkerFolder = "CstWorker";
    internal const string WorkerFile = "CstWorker.exe";

    public ICstWorkerProcess Start(string cadInstallPath)
    {
        // The worker loads the CAD SDK through kernel32 and the trust check reads Windows ACLs, so
        // there is nothing to start elsewhere.
        if (!OperatingSystem.IsWindows())
        {
            throw new CstWorkerConfigurationException("unsupported_platform", "The CentralSquare Enterprise worker runs on Windows only.", Environment.OSVersion.Platform.ToString());
        }

        var workerFolder = Path.Combine(AppContext.BaseDirectory, WorkerFolder);
        var worker = Path.Combine(workerFolder, WorkerFile);
        if (!File.Exists(worker))
        {
            throw new CstWorkerConfigurationException("worker_missing", "The CentralSquare Enterprise worker is not installed in its folder beside the agent.", Path.Combine(WorkerFolder, WorkerFile));
        }

        // Both folders hold code the worker runs under the agent's account.
        var trust = new CstFolderTrust(new WindowsPathSecurityReader(), CstFolderTrust.TrustedOnThisMachine());
        trust.Validate(workerFolder, "worker_folder_untrusted");
        trust.Validate(cadInstallPath, "cad_install_path_untrusted");

        var input = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        var output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        try
        {
            var start = new ProcessStartInfo(worker)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                WorkingDirectory = workerFolder
            };
            start.ArgumentList.Add("--input-handle");
            start.ArgumentList.Add(input.GetClientHandleAsString());
            start.ArgumentList.Add("--output-handle");
            start.ArgumentList.Add(output.GetClientHandleAsString());
            start.ArgumentList.Add("--cad-install-path");
            start.ArgumentList.Add(cadInstallPath);
            if (attachmentDropRoot is not null)
            {
                start.ArgumentList.Add("--attachment-root");
                start.ArgumentList.Add(Path.GetFullPath(attachmentDropRoot));
            }

            var process = Process.Start(start) ?? throw new InvalidOperationException("The worker process did not start.");
            // The child holds its own copies now; keeping these would hide the worker's end of
            // either pipe closing.
            input.DisposeLocalCopyOfClientHandle();
            output.DisposeLocalCopyOfClientHandle();
            return new WorkerProcess(process, input, output);
        }
        catch
        {
            input.Dispose();
            output.Dispose();
            throw;
        }
    }

    private sealed class WorkerProcess : ICstWorkerProcess
    {
        private readonly Process _process;

        public WorkerProcess(Process process, Stream input, Stream output)
        {
            _process = process;
            Input = input;
            Output = output;
            Id = process.Id;
            Exited = ExitCodeAsync(process);
        }

        public Stream Input { get; }

        public Stream Output { get; }

        public TextReader Log => _process.StandardError;

        public Task<int> Exited { get; }

        public int Id { get; }

        public void Kill()
        {
            try
            {
                _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // It had already exited.
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Input.DisposeAsync();
            await Output.DisposeAsync();
            _process.Dispose();
        }

        private static async Task<int> ExitCodeAsync(Process process)
        {
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }
}
