// Stand-in for Rhino, which can't run here: the document with its objects, layers and views.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        RhinoDoc()
        {
            Objects = new ObjectTable();
            Layers = new LayerTable();
            Views = new ViewTable(this);
        }

        /// <summary>The document that commands and scripts run on.</summary>
        public static RhinoDoc ActiveDoc { get; set; } = Create(null);

        /// <summary>A new document holding only the layer "Default"; no template is read.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) => new RhinoDoc();

        public ObjectTable Objects { get; }

        public LayerTable Layers { get; }

        public ViewTable Views { get; }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>The stored geometry itself, so a transform of it stays in the document.</summary>
        public GeometryBase Geometry { get; }

        public ObjectAttributes Attributes { get; internal set; }

        internal bool Selected { get; set; }

        /// <summary>Nothing is left to commit: the geometry is changed in place.</summary>
        public bool CommitChanges() => true;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable
    {
        internal readonly List<RhinoObject> List = new();

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            List.Where(obj => (obj.Geometry.ObjectType & typeFilter) != 0).ToList();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            List.Where(obj => obj.Selected).ToList();

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            obj.Attributes = newAttributes;
            return true;
        }

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes).Id;

        internal RhinoObject Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(geometry, attributes);
            List.Add(obj);
            return obj;
        }
    }

    public class LayerTable
    {
        internal readonly List<Layer> List = new() { new Layer { Name = "Default", Index = 0 } };

        public Layer FindName(string layerName) => List.FirstOrDefault(layer => layer.Name == layerName);

        /// <summary>As Rhino does, adds a copy: the layer passed in stays outside the table, its Index unset.</summary>
        public int Add(Layer layer)
        {
            List.Add(new Layer { Name = layer.Name, Index = List.Count });
            return List.Count - 1;
        }
    }

    public class ViewTable
    {
        readonly RhinoDoc doc;

        internal ViewTable(RhinoDoc doc) => this.doc = doc;

        /// <summary>Stands in for the viewport: lists each object with its layer, size and bounding box.</summary>
        public void Redraw()
        {
            Console.WriteLine($"Viewport: {doc.Objects.List.Count} objects");
            foreach (var obj in doc.Objects.List)
            {
                var mesh = obj.Geometry as Mesh;
                Console.WriteLine($"  {obj.Id} on layer {doc.Layers.List[obj.Attributes.LayerIndex].Name}: " +
                    $"{mesh?.Vertices.Count} vertices, {mesh?.Faces.Count} faces, box {obj.Geometry.GetBoundingBox(true)}");
            }
        }
    }
}
