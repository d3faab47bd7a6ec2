// Runs the example host with a list of action lines and returns what it printed.
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Kit
    {
        internal static string Run(string actions, params string[] args)
        {
            StringWriter output = new StringWriter();
            using (Example.Program.Session session = new Example.Program.Session(output, args))
                foreach (string line in actions.Split('\n')) session.Act(line.Trim());
            return output.ToString();
        }

        /// <summary>Starts a session that the test plays and disposes itself.</summary>
        internal static Example.Program.Session Start(out StringWriter output, params string[] args)
        {
            output = new StringWriter();
            return new Example.Program.Session(output, args);
        }
    }
}
