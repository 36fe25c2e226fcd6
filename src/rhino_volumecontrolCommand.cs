#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using DotNetEnv;

namespace rhino_volumecontrol
{
    /// <summary>
    /// Holds the session ID shared by every command in this plug-in, so it is entered once and
    /// reused until r3_set_session_id replaces it.
    /// </summary>
    public static class SharedContext
    {
        public static string SessionId { get; set; } = "";
        /// <summary>
        /// An empty string means no session yet, which is why the default is "" rather than null.
        /// </summary>
        public static bool IsSessionIdSet => !string.IsNullOrEmpty(SessionId);
    }

    public class rhino_volumecontrolCommand : Command
    {
        public rhino_volumecontrolCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rhino_volumecontrolCommand Instance { get; internal set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "r3_push_control";

        /// <summary>
        /// Sends every mesh outside the evvezo layer to /process_mesh under the current session;
        /// network or server errors are logged and the command returns Failure.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Load environment variables
            DotNetEnv.Env.Load();
            // A null or empty value here still builds a relative request URL, which then fails
            // inside the try block, is logged, and fails the command.
            var apiUrl = Environment.GetEnvironmentVariable("RHINO_BACKEND_APP_URL");

            // Prompt for session ID if not already set
            if (!SharedContext.IsSessionIdSet)
            {
                var getString = new GetString();
                getString.SetCommandPrompt("Enter session ID:");
                getString.AcceptNothing(false);
                if (getString.Get() != GetResult.String)
                {
                    RhinoApp.WriteLine("Session ID input cancelled.");
                    return Result.Cancel;
                }
                SharedContext.SessionId = getString.StringResult();
                RhinoApp.WriteLine("Session ID set to: " + SharedContext.SessionId);
            }
            else
            {
                RhinoApp.WriteLine("Using existing session ID: " + SharedContext.SessionId);
            }

            RhinoApp.WriteLine("The {0} command will add a line right now.", EnglishName);

            // Holds anonymous objects so that the JSON property names come from the member names:
            // id_str, vertices, faces.
            List<object> meshList = new List<object>();

            // Get all meshes in the document, excluding those on the "evvezo" layer
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.Mesh))
            {
                // Logged for every mesh object, including the ones skipped below.
                RhinoApp.WriteLine($"Processing mesh object with ID: {obj.Id}");

                // Check if the object is not on the "evvezo" layer
                if (obj.Attributes.LayerIndex != doc.Layers.FindName("evvezo")?.Index && obj.Geometry is Mesh mesh)
                {
                    // Apply an identity transformation to the mesh
                    Transform transformation = Transform.Identity;

                    // The identity transform leaves the geometry unchanged, so the vertices sent
                    // are the mesh's own coordinates.
                    obj.Geometry.Transform(transformation);

                    // Convert vertices and faces to lists of doubles
                    List<object> vertices = new List<object>();
                    foreach (var vertex in mesh.Vertices)
                    {
                        Point3d transformedVertex = transformation * vertex;
                        vertices.Add(new { x = transformedVertex.X, y = transformedVertex.Y, z = transformedVertex.Z });
                    }

                    // Each face is sent with four indices; in Rhino a triangle repeats its third
                    // index as d, so triangles arrive with c equal to d.
                    List<object> faces = new List<object>();
                    foreach (var face in mesh.Faces)
                    {
                        faces.Add(new { a = face.A, b = face.B, c = face.C, d = face.D });
                    }

                    // Add id as a string
                    string id = obj.Id.ToString();

                    // Add mesh data to the list
                    meshList.Add(new
                    {
                        id_str = id,
                        vertices = vertices,
                        faces = faces,
                    });
                }
            }

            // Convert mesh data to JSON
            var jsonData = JsonConvert.SerializeObject(meshList, Formatting.Indented);

            // The full payload is echoed to the command line, which can be very long for dense
            // meshes.
            RhinoApp.WriteLine("Mesh Data:");
            RhinoApp.WriteLine(jsonData);

            // Send data to server
            using (var httpClient = new HttpClient())
            {
                // The POST is awaited synchronously so the command finishes before returning
                // control to Rhino.
                try
                {
                    var formattedData = new
                    {
                        session_id = SharedContext.SessionId,
                        meshes = meshList
                    };

                    var formattedJson = JsonConvert.SerializeObject(formattedData, Formatting.Indented);
                    var content = new StringContent(formattedJson, Encoding.UTF8, "application/json");

                    // Use the API URL from environment variables
                    RhinoApp.WriteLine("Using API URL: " + apiUrl);
                    // apiUrl is used as a prefix, so it must not end with a slash or the path gets
                    // a double slash.
                    var response = httpClient.PostAsync(apiUrl + "/process_mesh", content).GetAwaiter().GetResult();

                    if (response.IsSuccessStatusCode)
                    {
                        RhinoApp.WriteLine("Successfully sent mesh data to server");
                        // Log the response content for debugging
                        var responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        RhinoApp.WriteLine("Server response: " + responseContent);
                    }
                    else
                    {
                        RhinoApp.WriteLine($"Error sending data to server: {response.StatusCode}");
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
