/*
 * Prompts for a session ID and stores it in the static SharedContext, where the download and push
 * commands read it. Entering an ID here replaces the current one. Cancelling leaves the current ID
 * unchanged.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace rhino_volumecontrol
{
    public class SetSessionIdCommand : Command
    {
        public SetSessionIdCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static SetSessionIdCommand Instance { get; internal set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "r3_set_session_id";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var getString = new GetString();
            getString.SetCommandPrompt("Enter new session ID:");
            getString.AcceptNothing(false);
            if (getString.Get() != GetResult.String)
            {
                RhinoApp.WriteLine("Session ID input cancelled.");
                return Result.Cancel;
            }

            // This overwrites any existing ID, whereas the other commands prompt only while
            // SharedContext holds an empty one.
            SharedContext.SessionId = getString.StringResult();
            RhinoApp.WriteLine("Session ID set to: " + SharedContext.SessionId);

            return Result.Success;
        }
    }
}
