using MelreNo.Core.Configuration;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Core.Security;
using MelreNo.Service.Helpers;
using Serilog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MelreNo.Jobs
{
    public class ExecutableJobExecutor : IJobExecutor
    {
        public async Task ExecuteAsync(
                JobDefinition job,
                CancellationToken cancellationToken)
        {
            Log.Information("Task ExecuteAsync, Class ExecutableJobExecutor");

            // The policy check comes before any process is created. If it rejects, nothing is
            // started and the job fails with JobConfigurationException.
            if (!ExecutablePolicy.IsAllowed(job.FileIn, PathConfiguration.Create(), out string error))
            {
                throw new JobConfigurationException($"Job '{job.Name}': Programmstart abgelehnt. {error}");
            }

            // UseShellExecute must be false for output redirection to work. FileName is started
            // directly with Arguments passed as given.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = job.FileIn,
                WorkingDirectory = job.DirectoryIn,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = job.Arguments,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            using var process = new Process();
            process.StartInfo = startInfo;

            process.Start();
            // A cancelled job, as at service stop, ends the program and what it started.
            using var kill = cancellationToken.Register(() => process.Kill(entireProcessTree: true));

            // Streams lesen, bevor wir auf den Exit warten, sonst
            // droht ein Pipe-Deadlock bei großem Output.
            Task<string> outputTask = process.StandardOutput
                .ReadToEndAsync(cancellationToken);

            Task<string> errorTask = process.StandardError
                .ReadToEndAsync(cancellationToken);

            string output = await outputTask;

            string errorOutput = await errorTask;

            await process.WaitForExitAsync(cancellationToken);

            Log.Information(output);

            // Output on stderr is logged as an error but does not make the job throw; an exit code
            // other than 0 does.
            if (!string.IsNullOrWhiteSpace(errorOutput))
            {
                Log.Error(errorOutput);
            }

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Job '{job.Name}': Programm beendet mit Exit-Code {process.ExitCode}.");
            }
        }
    }
}
