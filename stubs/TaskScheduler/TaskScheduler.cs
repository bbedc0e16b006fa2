// Stand-in for the Windows Task Scheduler service, which no machine here has: a registered task is
// one XML file under the user's local application data, so that every process finds it. Tasks are
// not started at their time: running the registered action is left to the host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        private readonly TaskFolder m_rootFolder = new TaskFolder();

        public TaskFolder RootFolder { get { return m_rootFolder; } }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Does nothing, while the library's TaskService releases its connection to the Task
        /// Scheduler service on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The folder of the registered tasks, one file each.</summary>
    public class TaskFolder
    {
        private static string Folder
        {
            get
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "TaskScheduler");
            }
        }

        private static string GetFileName(string name)
        {
            return Path.Combine(Folder, name + ".xml");
        }

        /// <summary>Gets the registered tasks whose names the filter matches; null matches all.</summary>
        public Task[] GetTasks(Regex filter)
        {
            if (!Directory.Exists(Folder))
                return new Task[0];
            // Every XML file is read again on each call, so a task another process registers or
            // deletes shows up at once. The library returns a TaskCollection here, not an array.
            return Directory.GetFiles(Folder, "*.xml")
                .Select(f => Load(XElement.Load(f)))
                .Where(t => filter == null || filter.IsMatch(t.Name))
                .ToArray();
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var fileName = GetFileName(name);
            if (!File.Exists(fileName))
            {
                if (exceptionOnNotExists)
                    throw new FileNotFoundException("The scheduled task does not exist.", name);
                return;
            }
            File.Delete(fileName);
        }

        /// <summary>Registers the definition under the name, replacing a task of that name.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            // Only DailyTrigger and ExecAction entries are written, so any other trigger or action
            // type is dropped without error, unlike the library, which registers them all.
            var element = new XElement("Task", new XAttribute("Name", path),
                new XAttribute("Description", definition.RegistrationInfo.Description ?? string.Empty),
                definition.Triggers.OfType<DailyTrigger>().Select(t => new XElement("DailyTrigger",
                    new XAttribute("DaysInterval", t.DaysInterval),
                    new XAttribute("StartBoundary", t.StartBoundary),
                    new XAttribute("Interval", t.Repetition.Interval),
                    new XAttribute("Duration", t.Repetition.Duration))),
                definition.Actions.OfType<ExecAction>().Select(a => new XElement("ExecAction",
                    new XAttribute("Path", a.Path ?? string.Empty),
                    new XAttribute("Arguments", a.Arguments ?? string.Empty),
                    new XAttribute("WorkingDirectory", a.WorkingDirectory ?? string.Empty))));
            Directory.CreateDirectory(Folder);
            element.Save(GetFileName(path));
            return Load(element);
        }

        private static Task Load(XElement element)
        {
            var definition = new TaskDefinition();
            definition.RegistrationInfo.Description = (string)element.Attribute("Description");
            foreach (var t in element.Elements("DailyTrigger"))
            {
                var trigger = new DailyTrigger((short)t.Attribute("DaysInterval"));
                trigger.StartBoundary = (DateTime)t.Attribute("StartBoundary");
                trigger.Repetition.Interval = (TimeSpan)t.Attribute("Interval");
                trigger.Repetition.Duration = (TimeSpan)t.Attribute("Duration");
                definition.Triggers.Add(trigger);
            }
            foreach (var a in element.Elements("ExecAction"))
                definition.Actions.Add(new ExecAction((string)a.Attribute("Path"),
                    (string)a.Attribute("Arguments"), (string)a.Attribute("WorkingDirectory")));
            return new Task((string)element.Attribute("Name"), definition);
        }
    }

    public class Task
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; private set; }
        public TaskDefinition Definition { get; private set; }
    }

    public class TaskDefinition
    {
        private readonly RegistrationInfo m_registrationInfo = new RegistrationInfo();
        private readonly TriggerCollection m_triggers = new TriggerCollection();
        private readonly ActionCollection m_actions = new ActionCollection();

        public RegistrationInfo RegistrationInfo { get { return m_registrationInfo; } }
        public TriggerCollection Triggers { get { return m_triggers; } }
        public ActionCollection Actions { get { return m_actions; } }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TriggerCollection : Collection<Trigger> { }

    public class ActionCollection : Collection<Action> { }

    public abstract class Trigger
    {
        private readonly RepetitionPattern m_repetition = new RepetitionPattern();

        public DateTime StartBoundary { get; set; }
        public RepetitionPattern Repetition { get { return m_repetition; } }
    }

    /// <summary>Starts every DaysInterval days at the time of StartBoundary.</summary>
    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; set; }
    }

    /// <summary>Repeats the start every Interval for Duration; zero means no repetition, or no limit.</summary>
    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public abstract class Action { }

    /// <summary>Starts the program at Path with the arguments.</summary>
    public class ExecAction : Action
    {
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
