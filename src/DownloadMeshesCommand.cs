/*
 * Fetches the current session's generated mesh from the backend and adds it to the Rhino document.
 * The session ID lives in the static SharedContext, which the other commands also use; if it is
 * empty, the user is prompted for one first. The JSON reply is deserialized into ServerResponse,
 * and its vertex and face lists are copied into a new mesh. That mesh goes on the evvezo layer,
 * which is created on first use. Parse or build errors and connection errors are logged
 * separately, and both return Failure.
 */
#pragma warning disable CA1416

using System;
using System.Net.Http;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Newtonsoft.Json;
using DotNetEnv;
using System.Collections.Generic;

namespace rhino_volumecontrol
{
    public class DownloadMeshesCommand : Command
    {
        public DownloadMeshesCommand()
        {
            Instance = this;
        }

        /// <summary>The only instance of this command.</summary>
        public static DownloadMeshesCommand Instance { get; internal set; }

        /// <returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "r3_pull_imagination";

        /// <summary>
        /// Fetches the session's generated mesh as JSON and adds it to the evvezo layer as a
        /// single new mesh.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Load environment variables
            DotNetEnv.Env.Load();
            // Env.Load runs first so a .env file can supply this base URL. The request path below
            // is appended directly to it.
            var apiUrl = Environment.GetEnvironmentVariable("RHINO_BACKEND_APP_URL");

            // Prompt for session ID if not already set
            if (!SharedContext.IsSessionIdSet)
            {
                var getString = new GetString();
                getString.SetCommandPrompt("Enter session ID:");
                getString.AcceptNothing(false);
                // Anything but typed text, such as Escape, ends the command with Cancel before any
                // network call. AcceptNothing(false) keeps a bare Enter from counting as an ID.
                if (getString.Get() != GetResult.String)
                {
                    RhinoApp.WriteLine("Session ID input cancelled.");
                    return Result.Cancel;
                }
                // Because the ID is stored in SharedContext, later runs of any of these commands
                // reuse it without prompting.
                SharedContext.SessionId = getString.StringResult();
                RhinoApp.WriteLine("Session ID set to: " + SharedContext.SessionId);
            }
            else
            {
                RhinoApp.WriteLine("Using existing session ID: " + SharedContext.SessionId);
            }

            // Create HttpClient to fetch mesh data
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // The ID is escaped for the query string, so "a b" is sent as
                    // session_id=a%20b.
                    string meshUrl = apiUrl + "/get_diffusion_output_mesh?session_id=" + Uri.EscapeDataString(SharedContext.SessionId);
                    var response = httpClient.GetAsync(meshUrl).GetAwaiter().GetResult();

                    if (response.IsSuccessStatusCode)
                    {
                        var jsonContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        RhinoApp.WriteLine("Received JSON: " + jsonContent);

                        // Deserialize the JSON directly
                        try
                        {
                            // A missing data, vertices or faces field leaves a null that throws
                            // here or in the loops below. The inner catch then reports it as a
                            // deserializing error, not a connection error.
                            var meshData = JsonConvert.DeserializeObject<ServerResponse>(jsonContent).data;

                            // Create a new Rhino mesh
                            var points = new List<Point3f>();
                            foreach (var vertex in meshData.vertices)
                            {
                                points.Add(new Point3f(vertex.x, vertex.y, vertex.z));
                            }

                            var faces = new List<MeshFace>();
                            foreach (var face in meshData.faces)
                            {
                                // A d of -1 marks a triangle, so {a:0,b:1,c:2,d:-1} becomes
                                // triangle 0-1-2. Any other d, including 0, becomes the fourth
                                // corner of a quad.
                                if (face.d == -1)
                                {
                                    faces.Add(new MeshFace(face.a, face.b, face.c));
                                }
                                else
                                {
                                    faces.Add(new MeshFace(face.a, face.b, face.c, face.d));
                                }
                            }

                            // Create the mesh
                            var mesh = new Mesh();
                            // Face indices are positions in this vertex list, so vertices are
                            // added first and in the server's order.
                            mesh.Vertices.AddVertices(points);
                            mesh.Faces.AddFaces(faces);
                            // Normals are computed only after the faces exist, because vertex
                            // normals are derived from the surrounding faces.
                            mesh.Normals.ComputeNormals();

                            // Create or get the evvezo layer
                            var layers = doc.Layers;
                            var root3Layer = layers.FindName("evvezo");
                            // FindName returns null when no such layer exists. The new layer's
                            // Index then comes from layers.Add, so the attributes below point at
                            // it.
                            if (root3Layer == null)
                            {
                                root3Layer = new Layer();
                                root3Layer.Name = "evvezo";
                                root3Layer.Index = layers.Add(root3Layer);
                            }

                            // Add the mesh to the document with evvezo layer attribute
                            var attributes = new ObjectAttributes();
                            attributes.LayerIndex = root3Layer.Index;
                            // Any existing evvezo meshes are left in place, so each run adds
                            // another mesh.
                            doc.Objects.AddMesh(mesh, attributes);
                            doc.Views.Redraw();
                            RhinoApp.WriteLine("Successfully downloaded and added mesh to document");
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine("Error deserializing mesh data: " + ex.Message);
                            return Result.Failure;
                        }
                    }
                    else
                    {
                        RhinoApp.WriteLine($"Error downloading meshes: {response.StatusCode}");
                        return Result.Failure;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Error connecting to server: " + ex.Message);
                    return Result.Failure;
                }
            }

            return Result.Success;
        }
    }
}
