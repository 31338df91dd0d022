/*
 * Maps a JobType to its executor and resolves it from the service provider on each call.
 */
using MelreNo.Core.Enums;
using MelreNo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace MelreNo.Jobs
{
    public class JobExecutorFactory
    {
        /// <summary>
        /// Every executor lookup goes through this provider.
        /// </summary>
        private readonly IServiceProvider _provider;

        public JobExecutorFactory(IServiceProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// GetRequiredService throws InvalidOperationException for an unregistered type; Program
        /// registers all three executors as transient, so each call returns a new instance.
        /// </summary>
        public IJobExecutor GetExecutor(JobType type)
        {
            // Only FTP, SFTP and Executable resolve an executor. TSQL, REST and any other value throw
            // NotSupportedException at this call.
            return type switch
            {
                JobType.FTP => _provider.GetRequiredService<FtpJobExecutor>(),

                JobType.SFTP => _provider.GetRequiredService<SftpJobExecutor>(),

                JobType.TSQL => throw new NotSupportedException(
                    $"JobType TSQL nicht unterstützt oder Executor fehlt: {type}"),

                JobType.REST => throw new NotSupportedException(
                    $"JobType REST nicht unterstützt oder Executor fehlt: {type}"),

                JobType.Executable => _provider.GetRequiredService<ExecutableJobExecutor>(),

                _ => throw new NotSupportedException(
                    $"JobType nicht unterstützt oder Executor fehlt: {type}")
            };
        }
    }
}
