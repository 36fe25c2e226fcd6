// Stand-in for Rhino, which can't run here: its command line, as far as the plug-in uses it.
using System.Numerics;
using System.Text.RegularExpressions;
using Rhino.Commands;
using Rhino.DocObjects;
using SharpGLTF.Schema2;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The commands of the loaded plug-ins, by English name.</summary>
        internal static readonly Dictionary<string, Command> Commands = new();

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);

        /// <summary>
        /// Runs a registered command by its English name, or -Import "path", on the active
        /// document; true when it succeeded.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo)
                Console.WriteLine("Command: " + script);
            var doc = RhinoDoc.ActiveDoc;
            var import = Regex.Match(script, "^\\s*-Import\\s+\"([^\"]*)\"");
            if (import.Success)
                return Import(doc, import.Groups[1].Value);
            if (Commands.TryGetValue(script.Trim(), out var command))
                return command.Run(doc) == Result.Success;
            Console.WriteLine("Unknown command: " + script.Trim());
            return false;
        }

        /// <summary>
        /// Reads each mesh of a .glb file as Rhino's Import does: what was selected is unselected,
        /// and each mesh is added on the current layer (index 0) and left selected.
        /// </summary>
        static bool Import(RhinoDoc doc, string path)
        {
            ModelRoot model;
            try
            {
                model = ModelRoot.Load(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not import {path}: {ex.Message}");
                return false;
            }

            doc.Objects.List.ForEach(obj => obj.Selected = false);
            foreach (var node in model.LogicalNodes.Where(node => node.Mesh != null))
            {
                foreach (var primitive in node.Mesh.Primitives)
                {
                    var mesh = new Geometry.Mesh();
                    foreach (var position in primitive.GetVertexAccessor("POSITION").AsVector3Array())
                    {
                        var vertex = Vector3.Transform(position, node.WorldMatrix);
                        mesh.Vertices.Add(vertex.X, vertex.Y, vertex.Z);
                    }
                    foreach (var (a, b, c) in primitive.GetTriangleIndices())
                        mesh.Faces.AddFace(a, b, c);
                    mesh.Normals.ComputeNormals();
                    doc.Objects.Add(mesh, new ObjectAttributes()).Selected = true;
                }
            }
            return true;
        }
    }
}
