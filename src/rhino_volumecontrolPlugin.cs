#pragma warning disable CA1416

namespace rhino_volumecontrol
{
    /// <summary>
    /// Rhino creates this plug-in once; the constructor keeps that instance reachable through
    /// Instance.
    /// </summary>
    public class rhino_volumecontrolPlugin : Rhino.PlugIns.PlugIn
    {
        public rhino_volumecontrolPlugin()
        {
            Instance = this;
        }

        ///<summary>Gets the only instance of the rhino_volumecontrol plug-in.</summary>
        public static rhino_volumecontrolPlugin Instance { get; private set; }
    }
}
