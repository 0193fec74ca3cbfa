// Stand-in for nopCommerce (the host): schedule task service and task runner, plugin base and widget plugin contract.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository) => _taskRepository = taskRepository;

        public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return null;

            return await _taskRepository.Table.OrderBy(t => t.Id).FirstOrDefaultAsync(t => string.Equals(t.Type, type.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <param name="showHidden">Whether to include the disabled tasks</param>
        public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            _taskRepository.GetAllAsync(q => q.Where(t => showHidden || t.Enabled).OrderBy(t => t.Id));
        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);
        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);
        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }

    public interface IScheduleTaskRunner
    {
        /// <summary>The error message of the last failed run (null after a successful run)</summary>
        string LastError { get; }
        Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false);
    }

    /// <summary>Runs a task in its own service scope and records its times; errors go to ILogger and LastError</summary>
    public class ScheduleTaskRunner : IScheduleTaskRunner
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public ScheduleTaskRunner(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

        public string LastError { get; private set; }

        private static Type FindType(string typeName) => string.IsNullOrWhiteSpace(typeName) ? null
            : Type.GetType(typeName.Trim()) ?? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .Select(a => a.GetType(typeName.Split(',')[0].Trim())).FirstOrDefault(t => t != null);

        public async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false)
        {
            ArgumentNullException.ThrowIfNull(scheduleTask);
            if (!scheduleTask.Enabled && !forceRun)
                return;

            // Each run gets a new scope, so the task and the services it resolves do not outlive
            // the run. There is no web-farm lease check here, unlike nopCommerce, which can keep a
            // task to one instance.
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider;
            var taskService = provider.GetRequiredService<IScheduleTaskService>();

            scheduleTask.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(scheduleTask);
            try
            {
                var type = FindType(scheduleTask.Type) ?? throw new NopException($"Schedule task ({scheduleTask.Type}) cannot be instantiated");
                if ((provider.GetService(type) ?? ActivatorUtilities.CreateInstance(provider, type)) is not IScheduleTask task)
                    throw new NopException($"Type {scheduleTask.Type} is not a schedule task");

                await task.ExecuteAsync();
                scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
                LastError = null;
            }
            catch (Exception exception)
            {
                scheduleTask.LastEndUtc = DateTime.UtcNow;
                if (scheduleTask.StopOnError)
                    scheduleTask.Enabled = false;

                LastError = exception.Message;
                await provider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
                if (throwException)
                    throw;
            }
            finally
            {
                await taskService.UpdateTaskAsync(scheduleTask);
            }
        }
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        bool HideInWidgetList { get; }
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}
