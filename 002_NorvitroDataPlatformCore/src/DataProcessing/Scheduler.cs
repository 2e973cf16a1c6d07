/*
 * Finds processor types in matching assemblies beside the application, creates the active ones and
 * runs each as a data processing task, restarting any whose thread dies. Start hands Initialize to
 * a cancelable background task. Initialize loads, filters and creates providers, starts their
 * tasks, then checks them once a second until cancelled. Stop cancels that loop, then stops and
 * disposes every task. The _tasks list is shared by the background loop and Stop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using Norvitro.DataPlatform.Core.Types;

using Norvitro.DataPlatform.Core.Helpers;
using Norvitro.DataPlatform.Core.Extensions;
using Norvitro.DataPlatform.Core.Monitoring;

namespace Norvitro.DataPlatform.Core.DataProcessing
{
    public class Scheduler
    {
        /// <summary>
        /// Filled by Initialize on the background task; Stop disposes its tasks and sets it to
        /// null.
        /// </summary>
        private List<IProcessingTask> _tasks = new List<IProcessingTask>();
        /// <summary>
        /// Full type names to load; an empty list means every processor found is loaded.
        /// </summary>
        private List<string> ProcessorTypes = new List<string>();
        /// <summary>
        /// The background run of Initialize; null before Start and after Stop.
        /// </summary>
        private CancelableTask _initTask = null;

        private void Initialize(CancellationToken token)
        {
            try
            {
                LogHelper.For(this).Info("++++++++++++++++++++++++++++++++++++++++++++++++++++++++\r\n");
                LogHelper.For(this).Info("Initializing the ingest service...");


                // A missing "Default" entry throws into the catch below, which logs it and ends
                // initialization with no tasks started.
                var connectionString = ConfigurationManager.ConnectionStrings["Default"];
                if (connectionString == null)
                {
                    throw new Exception("Configuration error: missing \"Default\" connection string");
                }

                var taskReporter = new TaskResultReporter(connectionString.ConnectionString);

                // Find all processors:
                var processorTypes = LoadProcessingTasks();

                var processorsToLoad = processorTypes;
                // Filter ingest providers if there's a processorTypes collection specified:
                if (ProcessorTypes != null && ProcessorTypes.Count > 0)
                {
                    // Matches on full type name, so a listed name that matches no found type is
                    // ignored.
                    processorsToLoad = processorTypes.Where(x => ProcessorTypes.Contains(x.FullName)).ToList();
                }

                var processors = new List<IProcessorProvider>();
                processorsToLoad.ForEach(p =>
                {
                    // Every found type implements IProcessorProvider, so the cast holds; a type
                    // without a public parameterless constructor throws here and ends
                    // initialization through the outer catch.
                    var ingestProvider = Activator.CreateInstance(p) as IProcessorProvider;
                    if (ingestProvider.IsActive())
                    {
                        processors.Add(ingestProvider);
                        LogHelper.For(this).Info(string.Format("Loaded processor: {0}", ingestProvider.GetType().Name));
                        Thread.Sleep(100);
                    }
                });

                // Each processor's position is added to its own delay so that startups are
                // staggered: three processors with InitialStartDelay 7 get 7, 8 and 9.
                var initialDelayOffsets = 0; // Delay between different startups

                // Create tasks:
                processors.ForEach(p =>
                {
                    p.ConnectionString = connectionString.ConnectionString;
                    _tasks.Add(new DataProcessingTask(p.GetType().Name, connectionString.ConnectionString, taskReporter, p, p.InitialStartDelay + initialDelayOffsets));
                    initialDelayOffsets++;
                });

                _tasks.ForEach(task =>
                {
					LogHelper.For(this).InfoFormat("Activating task {0}...", task.Name);
					task.Start();
                });

				LogHelper.For(this).Info("Initialization complete.");

                // Monitor tasks here...
                while (!token.WaitHandle.WaitOne(1000))
                {
                    foreach (var task in _tasks)
                    {
						// A dead task is stopped before it is started again, once per check, so a
						// task that keeps dying is restarted every second.
						if (!task.IsAlive())
                        {
                            LogHelper.For(this).InfoFormat("Thread is dead for task {0}... Restart the thread...", task.Name);
							task.Stop();
							task.Start();
                        }

                    }
                }

            } catch (Exception ex)
            {
				// Any failure, including one rethrown by LoadProcessingTasks, is logged here and
				// not rethrown, so the background task ends quietly.
				LogHelper.For(this).Error("Failed to initialize the service.", ex);
            }
        }

		public void Start(List<string> processorTypes = null)
        {
            // A null or empty list keeps the previous filter, which by default loads every
            // processor.
            if (processorTypes != null && processorTypes.Count > 0)
                ProcessorTypes = processorTypes;
			
            _initTask = CancelableTask.Run(Initialize);
        }

        public void Stop()
        {
			LogHelper.For(this).Info("Stopping all tasks...");

            // Cancelling ends the monitor loop at its next wait, so that loop stops restarting the
            // tasks that are stopped below.
            if (_initTask != null)
            {
                _initTask.Cancel();
                _initTask.Dispose();
                _initTask = null;
            }

            if (_tasks != null)
                foreach (var task in _tasks)
                {
                    LogHelper.For(this).InfoFormat("Attempting to stop {0}...", task.Name);
                    task.Stop();
                    task.Dispose();
                }

            _tasks = null;
            LogHelper.For(this).Info("Stopped.");
        }

        /// <summary>
        /// Returns the non-abstract types that implement IProcessorProvider, taken from files
        /// matching the name pattern in the application base directory.
        /// </summary>
        private List<Type> LoadProcessingTasks()
        {
            var processingTaskTypes = new List<Type>();

            LogHelper.For(this).Info("Starting dynamic load of task processing libraries...");

            var loaded = 0;
            var foundProcessors = 0;

            try
            {
                var asmPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                var asms = Directory.GetFiles(asmPath, "Torroza*.dll");

                foreach (var asm in asms)
                {
                    try
                    {
                        Assembly file = Assembly.LoadFrom(asm);
                        var assemblyList = new List<Type>(
                            file.DefinedTypes.Where(
                                t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IProcessorProvider))));

                        // The loaded count includes only assemblies that held at least one
                        // processor; foundProcessors sums their types.
                        if (assemblyList.Any())
                        {
                            ++loaded;
                            foundProcessors += assemblyList.Count;
                        }
                        processingTaskTypes.AddRange(assemblyList);
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // A type-load failure skips only this assembly, and its loader exceptions,
                        // fusion logs and inner-exception chains are logged for diagnosis. Other
                        // errors reach the outer catch and stop the whole scan.
                        LogHelper.For(this).Error("Error loading processor libraries dynamically:", ex);

                        foreach (var exSub in ex.LoaderExceptions)
                        {
                            LogHelper.For(this).Error("LoaderException:", exSub);

                            if (exSub is FileNotFoundException)
                            {
                                var exFileNotFound = exSub as FileNotFoundException;
                                if (!string.IsNullOrEmpty(exFileNotFound.FusionLog))
                                {
                                    LogHelper.For(this).ErrorFormat("Fusion log: {0}", exFileNotFound.FusionLog);
                                }
                            }

                            Exception exInner = exSub.InnerException;

                            while (exInner != null)
                            {
                                LogHelper.For(this).Error("InnerException:", exInner);
                                exInner = exInner.InnerException;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.For(this).Error("Error loading processor libraries dynamically", ex);
                throw;
            }

            LogHelper.For(this).Info(String.Format("Dynamic load of task processing libraries completed. {0} processors loaded from {1} assemblies", foundProcessors, loaded));

            return processingTaskTypes;
        }
    }
}
