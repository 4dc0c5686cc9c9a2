using System;
using System.Collections.Generic;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Facade.Cloud.Common;

namespace Billing.MMIS.NodeRobot
{
    public enum TaskType { Load, Void, View, GetPaInfo, New, Adjust }

    /// <summary>A job for the portal robots: one provider's lines, as a header and CSV records.</summary>
    public class Task
    {
        /// <summary>The task's row in billing__tasks, set by CreateTasks.</summary>
        public long Id { get; set; }
        public string Provider { get; set; }
        public List<ServiceLine> Lines { get; set; }
        public TaskType Type { get; set; }
        public string[] Header { get; set; }
        public List<List<string>> Records { get; set; }
    }

    /// <summary>
    /// Queues tasks in the cloud table billing__tasks, where the robot farm picks up started ones
    /// and later stores their result.
    /// </summary>
    public static class TaskService
    {
        public static void CreateTasks(List<Task> tasks)
        {
            var conn = new HTTPConnection();
            foreach (var task in tasks)
            {
                var error = "";
                var data = Common.CsvExport.Generate(task.Records, ",", task.Header);
                var rows = conn.Execute("insert into billing__tasks (Type, Provider, Data, State, Created) values (@type, @provider, @data, 'NEW', now()); select last_insert_id()",
                    new { type = task.Type.ToString(), provider = task.Provider, data }, ref error, true);
                if (rows == null)
                    throw new Exception(error);
                task.Id = Convert.ToInt64(rows.Rows[0][0]);
            }
        }

        public static void StartTask(Task task)
        {
            var error = "";
            new HTTPConnection().Execute("update billing__tasks set State = 'STARTED', Started = now() where Id = @id", new { id = task.Id }, ref error, false);
            if (error != "")
                throw new Exception(error);
        }
    }
}
