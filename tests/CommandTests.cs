using System.Net;
using System.Net.Sockets;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using rhino_volumecontrol;
using Xunit;

// The commands read and write the console and share one session ID, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommandTests
{
    /// <summary>
    /// A static initializer runs once, so every test shares this backend; each test pushes under
    /// its own session ID (push-1, pull-1, glb-1) so their stored meshes stay apart.
    /// </summary>
    static readonly string BackendUrl = StartBackend();
    static readonly Point3d[] Triangle = { new(1, 2, 3), new(4, 5, 6), new(7, 8, 10) };
    static readonly Point3d[] Quad = { new(0, 0, 1), new(1, 0, 1), new(1, 1, 1), new(0, 1, 1) };

    readonly RhinoDoc doc = RhinoDoc.Create(null);

    public CommandTests()
    {
        new rhino_volumecontrolPlugin();
        RhinoDoc.ActiveDoc = doc;
        // Reset so that a session ID set by an earlier test can't be reused, which
        // SetSessionIdCancelsAtEndOfInput relies on.
        SharedContext.SessionId = "";
        System.Environment.SetEnvironmentVariable("RHINO_BACKEND_APP_URL", BackendUrl);
    }

    /// <summary>Starts the backend stand-in on a free loopback port; returns its address.</summary>
    static string StartBackend()
    {
        // Port 0 lets the system pick a free port, which is read back and then released for the
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Backend.Start($"http://127.0.0.1:{port}/");
        // The listener prefix needs the trailing slash; the address handed to the commands has
        // none.
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Runs one command as the example does, with the given standard input; returns what it printed.</summary>
    static (bool success, string output) Run(string command, string input = "")
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        bool success = RhinoApp.RunScript(command, true);
        return (success, output.ToString());
    }

    void AddMesh(Point3d[] corners, int layerIndex = 0)
    {
        var mesh = new Mesh();
        mesh.Vertices.AddVertices(corners);
        // Three corners give one triangle face; otherwise the first four give a quad.
        if (corners.Length == 3)
            mesh.Faces.AddFace(0, 1, 2);
        else
            mesh.Faces.AddFace(0, 1, 2, 3);
        doc.Objects.AddMesh(mesh, new ObjectAttributes { LayerIndex = layerIndex });
    }

    /// <summary>The one mesh on layer evvezo.</summary>
    Mesh EvvezoMesh()
    {
        // With no evvezo layer FindName gives null, so the test fails here with an exception.
        int evvezo = doc.Layers.FindName("evvezo").Index;
        return (Mesh)Assert.Single(doc.Objects.GetObjectList(ObjectType.Mesh), obj => obj.Attributes.LayerIndex == evvezo).Geometry;
    }

    static void AssertVertices(IEnumerable<Point3d> expected, Mesh mesh)
    {
        Assert.Equal(expected.Count(), mesh.Vertices.Count);
        // The counts are compared first because Zip stops at the shorter sequence and would hide
        // extra or missing vertices.
        Assert.All(expected.Zip(mesh.Vertices), pair => Assert.True(pair.First.EpsilonEquals(pair.Second, 1e-6), $"{pair.First} != {pair.Second}"));
    }

    [Fact]
    public void SetSessionIdKeepsTheTypedId()
    {
        // The leading empty line is a bare Enter; the test expects it to be passed over and the
        // second line kept.
        var (success, output) = Run("r3_set_session_id", "\nsession-1\n");

        Assert.True(success);
        Assert.Equal("session-1", SharedContext.SessionId);
        Assert.Contains("Session ID set to: session-1", output);
    }

    [Fact]
    public void SetSessionIdCancelsAtEndOfInput()
    {
        var (success, output) = Run("r3_set_session_id");

        Assert.False(success);
        Assert.False(SharedContext.IsSessionIdSet);
        Assert.Contains("Session ID input cancelled.", output);
    }

    [Fact]
    public void PushControlSendsTheMeshesOutsideEvvezo()
    {
        AddMesh(Triangle);
        AddMesh(Quad);
        // Default is layer 0, so evvezo gets index 1; this quad is expected to be left out of the
        // push.
        AddMesh(Quad, doc.Layers.Add(new Layer { Name = "evvezo" }));

        var (success, output) = Run("r3_push_control", "push-1\n");

        Assert.True(success);
        Assert.Contains("Session ID set to: push-1", output);
        var meshes = Backend.Sessions["push-1"];
        Assert.Equal(new[] { Triangle, Quad },
            meshes.Select(mesh => mesh["vertices"].Select(v => new Point3d((double)v["x"], (double)v["y"], (double)v["z"]))));
        // The triangle arrives with d repeating c (0, 1, 2, 2), and the quad with four distinct
        // indices.
        Assert.Equal(new[] { new[] { new[] { 0, 1, 2, 2 } }, new[] { new[] { 0, 1, 2, 3 } } },
            meshes.Select(mesh => mesh["faces"].Select(f => new[] { (int)f["a"], (int)f["b"], (int)f["c"], (int)f["d"] })));
    }

    [Fact]
    public void PullImaginationAddsTheJoinedMeshOnEvvezo()
    {
        AddMesh(Triangle);
        AddMesh(Quad);
        // The push sets the session ID to pull-1, which the pull reuses without reading input.
        Run("r3_push_control", "pull-1\n");

        var (success, output) = Run("r3_pull_imagination");

        Assert.True(success);
        Assert.Contains("Using existing session ID: pull-1", output);
        var mesh = EvvezoMesh();
        AssertVertices(Triangle.Concat(Quad), mesh);
        Assert.True(mesh.Faces[0].IsTriangle);
        Assert.True(mesh.Faces[1].IsQuad);
        // Join offsets the quad's indices by the triangle's three vertices, so 0, 1, 2, 3 become
        // 3, 4, 5, 6.
        Assert.Equal(new[] { 3, 4, 5, 6 }, new[] { mesh.Faces[1].A, mesh.Faces[1].B, mesh.Faces[1].C, mesh.Faces[1].D });
    }

    [Fact]
    public void PullImaginationReportsErrorsAndAddsNothing()
    {
        // The backend has nothing stored under this ID and answers 404.
        SharedContext.SessionId = "never-pushed";

        var (success, output) = Run("r3_pull_imagination");
        Assert.False(success);
        Assert.Contains("Error downloading meshes: NotFound", output);

        // Nothing is expected to listen on loopback port 1, so the connection fails.
        System.Environment.SetEnvironmentVariable("RHINO_BACKEND_APP_URL", "http://127.0.0.1:1");
        (success, output) = Run("r3_pull_imagination");
        Assert.False(success);
        Assert.Contains("Error connecting to server: ", output);
        Assert.Empty(doc.Objects.GetObjectList(ObjectType.Mesh));
    }

    [Fact]
    public void PullGlbMovesTheImportedMeshTurnedAndScaledToEvvezo()
    {
        AddMesh(Triangle);
        // Only a triangle is pushed, so the backend's glTF holds the same three vertices and no
        // split quads.
        Run("r3_push_control", "glb-1\n");

        var (success, output) = Run("r3_pull_glb");

        Assert.True(success);
        Assert.Contains("Successfully imported GLB file", output);
        // Turned -90 degrees about X, (x, y, z) goes to (x, z, -y), then scaled by 0.001.
        AssertVertices(Triangle.Select(p => new Point3d(p.X, p.Z, -p.Y) * 0.001), EvvezoMesh());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "temp_glb.glb")));
    }

    [Fact]
    public void PullGlbOfASessionNeverPushedAddsNothing()
    {
        SharedContext.SessionId = "never-pushed";

        var (success, output) = Run("r3_pull_glb");

        Assert.False(success);
        Assert.Contains("Error downloading GLB file: NotFound", output);
        Assert.Empty(doc.Objects.GetObjectList(ObjectType.Mesh));
    }
}
