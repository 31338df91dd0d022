/*
 * Entity Framework Core context for the Jobs and JobExecutions tables, which the initial migration
 * creates.
 */
using MelreNo.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace MelreNo.Data.Context;

public class SchedulerDbContext : DbContext
{
    public SchedulerDbContext(DbContextOptions<SchedulerDbContext> options)
        : base(options)
    {
    }

    public DbSet<JobDefinition> Jobs => Set<JobDefinition>();
    public DbSet<JobExecution> JobExecutions => Set<JobExecution>();
}
