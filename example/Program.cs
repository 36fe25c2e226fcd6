// Plays the host, Rhino's part and no more: loads the plug-in, then runs each line typed on
// standard input as a command, until input ends.
using System;
using Rhino;
using rhino_volumecontrol;

new rhino_volumecontrolPlugin();
string line;
while ((line = Console.ReadLine()) != null)
    RhinoApp.RunScript(line, true);
