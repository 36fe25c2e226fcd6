// Stand-in for Rhino, which can't run here: commands, plug-in loading and command-line input.
using Rhino.Commands;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }

    public enum RunMode { Interactive }

    public enum Style { ScriptRunner }

    /// <summary>Any command may run scripts here, so the style is only taken.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { }
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        /// <summary>As Rhino does on loading a plug-in, creates each command of its assembly and makes it known to RunScript.</summary>
        protected PlugIn()
        {
            foreach (var type in GetType().Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
            {
                var command = (Command)Activator.CreateInstance(type);
                RhinoApp.Commands[command.EnglishName] = command;
            }
        }
    }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, String }
}

namespace Rhino.Input.Custom
{
    public class GetString
    {
        string prompt = "";
        string result = "";
        bool acceptNothing;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;

        public void AcceptNothing(bool enable) => acceptNothing = enable;

        /// <summary>
        /// Prints the prompt and reads a line of standard input: end of input cancels, and a bare
        /// Enter asks again unless nothing is accepted.
        /// </summary>
        public GetResult Get()
        {
            while (true)
            {
                Console.WriteLine(prompt);
                var line = Console.ReadLine();
                if (line == null)
                    return GetResult.Cancel;
                if (line.Length > 0 || acceptNothing)
                {
                    result = line;
                    return GetResult.String;
                }
            }
        }

        public string StringResult() => result;
    }
}
