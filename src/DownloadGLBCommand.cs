#pragma warning disable CA1416

using System;
using System.Net.Http;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using DotNetEnv;

namespace rhino_volumecontrol
{
    /// <summary>
    /// ScriptRunner is needed so that RhinoApp.RunScript can run -Import from inside this command.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class DownloadGLBCommand : Command
    {
        public DownloadGLBCommand()
        {
            Instance = this;
        }

        /// <summary>The only instance of this command.</summary>
        public static DownloadGLBCommand Instance { get; internal set; }

        /// <returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "r3_pull_glb";

        /// <summary>
        /// Downloads the session's GLB output, imports it, then rotates, scales and moves each
        /// imported mesh onto the evvezo layer.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Load environment variables
            DotNetEnv.Env.Load();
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

            // Create HttpClient to fetch GLB data
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // The session ID is escaped because it is typed in freely and could contain
                    // characters that are reserved in a query string.
                    string glbUrl = apiUrl + "/get_diffusion_output_glb?session_id=" + Uri.EscapeDataString(SharedContext.SessionId);
                    var response = httpClient.GetAsync(glbUrl).GetAwaiter().GetResult();

                    if (response.IsSuccessStatusCode)
                    {
                        var glbContent = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

                        // Save the GLB file to a temporary location
                        string tempFilePath = Path.Combine(Path.GetTempPath(), "temp_glb.glb");
                        RhinoApp.WriteLine("Saving GLB file temporarily to: " + tempFilePath);
                        // The file name is fixed, so each run overwrites the output of the
                        // previous one.
                        File.WriteAllBytes(tempFilePath, glbContent);

                        // Import the GLB file into Rhino using the Import command
                        RhinoApp.WriteLine("Attempting to import GLB file...");
                        // The leading dash runs Import without dialogs, and _Enter accepts the
                        // default import options.
                        bool success = RhinoApp.RunScript($"-Import \"{tempFilePath}\" _Enter", true);

                        if (success)
                        {
                            doc.Views.Redraw();
                            RhinoApp.WriteLine("Successfully imported GLB file");

                            // Get all objects that were just imported (they should be selected)
                            var selectedObjects = doc.Objects.GetSelectedObjects(false, false);

                            // Create or get the evvezo layer
                            var layers = doc.Layers;
                            // The layer lookup comes after the import so that it does not depend
                            // on what the import itself creates.
                            var root3Layer = layers.FindName("evvezo");

                            if (root3Layer == null)
                            {
                                root3Layer = new Layer();
                                root3Layer.Name = "evvezo";
                                root3Layer.Index = layers.Add(root3Layer);
                            }

                            // Only meshes are transformed and moved; other imported object types
                            // stay where the import put them.
                            foreach (var rhinoObj in selectedObjects)
                            {
                                // The cast yields the document object's geometry instance, and the
                                // transform below is applied to it directly before CommitChanges.
                                if (rhinoObj.Geometry is Mesh importedMesh)
                                {
                                    // Create -90 degree rotation transform around X-axis
                                    var rotationTransform = Transform.Rotation(
                                        -Math.PI / 2,  // -90 degrees in radians
                                        Vector3d.XAxis,  // Rotate around X-axis
                                        Point3d.Origin   // About the global origin
                                    );

                                    // Create scale transform (down by 1000)
                                    var scaleDownTransform = Transform.Scale(Point3d.Origin, 0.001);

                                    // Apply both transformations in sequence (rotation then scaling)
                                    importedMesh.Transform(rotationTransform * scaleDownTransform);

                                    // Set the imported object to the evvezo layer
                                    var attributes = rhinoObj.Attributes;
                                    // A new layer gets its Index from layers.Add, which is why it
                                    // is added before this loop runs.
                                    attributes.LayerIndex = root3Layer.Index;
                                    doc.Objects.ModifyAttributes(rhinoObj, attributes, true);
                                    // Commits the geometry transform made above; ModifyAttributes
                                    // has already stored the layer change.
                                    rhinoObj.CommitChanges();
                                }
                            }

                            doc.Views.Redraw();

                            // Clean up - delete the temporary file
                            try
                            {
                                // The file is deleted only on a successful import; on failure it
                                // is kept so its size can be reported below.
                                File.Delete(tempFilePath);
                            }
                            catch (Exception ex)
                            {
                                RhinoApp.WriteLine("Warning: Could not delete temporary file: " + ex.Message);
                            }
                        }
                        else
                        {
                            RhinoApp.WriteLine("Failed to import GLB file. Please check if the GLB file is valid and if Rhino has the necessary plugins installed.");
                            // Reporting whether the file exists, and its size, helps tell an empty
                            // or partial download apart from an import problem.
                            if (File.Exists(tempFilePath))
                            {
                                FileInfo fileInfo = new FileInfo(tempFilePath);
                                RhinoApp.WriteLine($"GLB file exists at {tempFilePath}, size: {fileInfo.Length} bytes");
                            }
                            else
                            {
                                RhinoApp.WriteLine("GLB file not found at " + tempFilePath);
                            }
                            return Result.Failure;
                        }
                    }
                    else
                    {
                        RhinoApp.WriteLine($"Error downloading GLB file: {response.StatusCode}");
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
