// Stands in for the MMIS portal robots, which sign in to the state Medicaid portal and work
// there (upload files, download 271 answers, read PA claims). The portal cannot be reached from
// this machine, so Start only makes the task's folder and reports Done with that message.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace TELBELIA.Robots
{
    public class RobotProgress
    {
        public bool Done { get; set; }
        public string Message { get; set; }
    }

    public class RobotContext
    {
        public string TaskFolder { get; set; }
        public RobotProgress Progress { get; set; }
    }

    public class RobotRequest
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string SecretCode { get; set; }
        public bool Headless { get; set; }
        public Action<RobotContext> ProgressChanged { get; set; }
    }

    public abstract class BaseRobot<T> where T : RobotRequest
    {
        /// <summary>Returns at once; the progress callback runs later on a worker thread.</summary>
        public void Start(T request)
        {
            var context = new RobotContext { TaskFolder = Path.Combine(ConfigurationManager.AppSettings["RobotsFolder"], Guid.NewGuid().ToString()) };
            Directory.CreateDirectory(GetFilesFolder(context.TaskFolder));
            ThreadPool.QueueUserWorkItem(_ =>
            {
                context.Progress = new RobotProgress { Done = true, Message = "The MMIS portal is not reachable from this machine." };
                request.ProgressChanged?.Invoke(context);
            });
        }

        /// <summary>The folder of a task where the robot leaves the files it downloaded.</summary>
        public static string GetFilesFolder(string taskFolder)
        {
            return Path.Combine(taskFolder, "files");
        }
    }
}

namespace TELBELIA.Robots.Eligibility
{
    public class EligibilityRobotRequest : RobotRequest
    {
        public string FilePath { get; set; }
        public string ResultPath { get; set; }
    }

    public class EligibilityRobot : BaseRobot<EligibilityRobotRequest>
    {
    }

    public class CheckEligibilityRobotRequest : RobotRequest
    {
    }

    public class CheckEligibilityRobot : BaseRobot<CheckEligibilityRobotRequest>
    {
    }
}

namespace TELBELIA.Robots.Pa
{
    public class PaRobotRequest : RobotRequest
    {
        public List<string> Medicaids { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class PaRobot : BaseRobot<PaRobotRequest>
    {
        /// <summary>The claim files (SQL text) the robot left in the task's files folder.</summary>
        public static List<string> GetClaimFiles(RobotContext context)
        {
            return Directory.GetFiles(GetFilesFolder(context.TaskFolder)).ToList();
        }
    }
}
