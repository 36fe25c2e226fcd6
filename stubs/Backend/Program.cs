// Stand-in for the backend server, which can't be had here: instead of generating new geometry it
// keeps the meshes each session pushes and hands them back joined into one mesh.
using System.Collections.Concurrent;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpGLTF.Schema2;

// Runs an HTTP listener on the prefix given as the first argument and keeps the process alive
// while one background loop answers requests one after another. A POST to /process_mesh stores the
// body's meshes under its session_id and replaces any earlier ones. The two GET routes look up the
// session_id query parameter, join that session's meshes, and return them as JSON vertices and
// faces or as a binary glTF. Unknown routes or sessions get a 404, and an exception while
// answering gets a 500.
Backend.Start(args[0]);
Console.WriteLine("Backend stand-in listening on " + args[0]);
Thread.Sleep(Timeout.Infinite);

public static class Backend
{
    /// <summary>The meshes last pushed for each session, as r3_push_control sent them.</summary>
    public static readonly ConcurrentDictionary<string, JArray> Sessions = new();

    /// <summary>Listens on the prefix, e.g. http://127.0.0.1:8000/, and answers each request in the background.</summary>
    public static void Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Reply(context.Response, 500, new { status = "error", message = ex.Message });
                }
            }
        });
    }

    static void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string session = request.QueryString["session_id"] ?? "";
        switch (request.HttpMethod + " " + request.Url.AbsolutePath)
        {
            case "POST /process_mesh":
                var body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                var meshes = (JArray)body["meshes"];
                Sessions[(string)body["session_id"]] = meshes;
                Reply(response, 200, new { status = "success", message = $"Received {meshes.Count} meshes" });
                break;
            case "GET /get_diffusion_output_mesh" when Sessions.TryGetValue(session, out var pushed):
                var (vertices, faces) = Join(pushed);
                Reply(response, 200, new
                {
                    status = "success",
                    message = "Joined mesh of the session",
                    data = new
                    {
                        vertices = vertices.Select(v => new { x = v.X, y = v.Y, z = v.Z }),
                        faces = faces.Select(f => new { a = f[0], b = f[1], c = f[2], d = f[3] }),
                    },
                });
                break;
            case "GET /get_diffusion_output_glb" when Sessions.TryGetValue(session, out var pushed):
                Send(response, 200, "model/gltf-binary", Glb(Join(pushed)));
                break;
            default:
                Reply(response, 404, new { status = "error", message = "Not found" });
                break;
        }
    }

    /// <summary>
    /// Joins the meshes into one: each mesh's face indices are offset by the vertices before it,
    /// and a face whose c equals d (a triangle) gets d = -1.
    /// </summary>
    static (List<Vector3> vertices, List<int[]> faces) Join(JArray meshes)
    {
        var vertices = new List<Vector3>();
        var faces = new List<int[]>();
        foreach (var mesh in meshes)
        {
            int offset = vertices.Count;
            foreach (var v in mesh["vertices"])
                vertices.Add(new Vector3((float)v["x"], (float)v["y"], (float)v["z"]));
            foreach (var f in mesh["faces"])
            {
                int c = (int)f["c"], d = (int)f["d"];
                faces.Add(new[] { (int)f["a"] + offset, (int)f["b"] + offset, c + offset, c == d ? -1 : d + offset });
            }
        }
        return (vertices, faces);
    }

    /// <summary>Binary glTF of the joined mesh: positions and triangle indices, a quad as two triangles.</summary>
    static byte[] Glb((List<Vector3> vertices, List<int[]> faces) joined)
    {
        var indices = joined.faces.SelectMany(f => f[3] == -1 ? new[] { f[0], f[1], f[2] } : new[] { f[0], f[1], f[2], f[0], f[2], f[3] }).ToArray();
        var model = ModelRoot.CreateModel();
        var positions = model.CreateAccessor();
        positions.SetVertexData(model.UseBufferView(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(joined.vertices)).ToArray()),
            0, joined.vertices.Count, SharpGLTF.Memory.AttributeFormat.Float3);
        var triangles = model.CreateAccessor();
        triangles.SetIndexData(model.UseBufferView(MemoryMarshal.AsBytes(indices.AsSpan()).ToArray()),
            0, indices.Length, IndexEncodingType.UNSIGNED_INT);
        var mesh = model.CreateMesh("joined");
        var primitive = mesh.CreatePrimitive();
        primitive.SetVertexAccessor("POSITION", positions);
        primitive.SetIndexAccessor(triangles);
        model.UseScene("joined").CreateNode("joined").Mesh = mesh;
        return model.WriteGLB().ToArray();
    }

    static void Reply(HttpListenerResponse response, int status, object json) =>
        Send(response, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json)));

    static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.OutputStream.Write(body);
        response.Close();
    }
}
