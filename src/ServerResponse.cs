/*
 * Gives the shape that mesh-download JSON is deserialized into. The data field holds vertex
 * coordinates and faces, and each face is a set of indices into the vertex list.
 */
#pragma warning disable CA1416

using System.Net.Http;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Newtonsoft.Json;
using DotNetEnv;
using System.Collections.Generic;

namespace rhino_volumecontrol
{
    /// <summary>
    /// Represents the server response structure for mesh data
    /// </summary>
    public class ServerResponse
    {
        public string status { get; set; }
        public string message { get; set; }
        public MeshData data { get; set; }
    }

    public class MeshData
    {
        public List<VertexData> vertices { get; set; }
        public List<FaceData> faces { get; set; }
    }

    public class VertexData
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    public class FaceData
    {
        public int a { get; set; }
        public int b { get; set; }
        public int c { get; set; }
        /// <summary>
        /// A d of -1 marks a triangle. An omitted d deserializes as 0, which is read as a quad
        /// corner.
        /// </summary>
        public int d { get; set; }
    }
}
