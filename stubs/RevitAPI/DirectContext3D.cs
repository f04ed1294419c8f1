// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>A server that draws into views through DirectContext3D.</summary>
    public interface IDirectContext3DServer : IExternalServer
    {
        bool UseInTransparentPass(View dBView);

        bool CanExecute(View dBView);

        Outline GetBoundingBox(View dBView);

        void RenderScene(View dBView, DisplayStyle displayStyle);

        string GetApplicationId();

        string GetSourceId();

        bool UsesHandles();
    }

    [Flags]
    public enum VertexFormatBits
    {
        Position = 1,
        Normal = 2,
        Color = 4,
        PositionColored = 5
    }

    public enum PrimitiveType
    {
        TriangleList,
        LineList
    }

    /// <summary>Something made for the graphics device; valid until disposed.</summary>
    public abstract partial class GraphicsResource : IDisposable
    {
        private bool disposed;

        public bool IsValid() => !disposed;

        public void Dispose()
        {
            disposed = true;
        }
    }

    public partial class VertexFormat : GraphicsResource
    {
        /// <summary>
        /// The format bits are ignored here, whereas in Revit they fix the vertex layout that the
        /// format describes.
        /// </summary>
        public VertexFormat(VertexFormatBits vertexFormatBits)
        {
        }
    }

    public partial class EffectInstance : GraphicsResource
    {
        public EffectInstance(VertexFormatBits vertexFormatBits)
        {
        }
    }

    /// <summary>A vertex with a position and a colour.</summary>
    public partial class VertexPositionColored
    {
        /// <summary>
        /// Position and colour are both discarded, so a vertex buffer records only how many
        /// vertices were added, whereas Revit keeps both for drawing.
        /// </summary>
        public VertexPositionColored(XYZ position, ColorWithTransparency color)
        {
        }

        /// <summary>Three floats of position and one of packed colour.</summary>
        public static int GetSizeInFloats() => 4;
    }

    /// <summary>A line between two vertex indices.</summary>
    public partial class IndexLine
    {
        public IndexLine(int index0, int index1)
        {
            Index0 = index0;
            Index1 = index1;
        }

        public int Index0 { get; }

        public int Index1 { get; }

        public static int GetSizeInShortInts() => 2;
    }

    /// <summary>A triangle of three vertex indices.</summary>
    public partial class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2)
        {
            Index0 = index0;
            Index1 = index1;
            Index2 = index2;
        }

        public int Index0 { get; }

        public int Index1 { get; }

        public int Index2 { get; }

        public static int GetSizeInShortInts() => 3;
    }

    /// <summary>Writes vertices into a mapped vertex buffer.</summary>
    public partial class VertexStreamPositionColored : IDisposable
    {
        private readonly VertexBuffer buffer;

        internal VertexStreamPositionColored(VertexBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void AddVertex(VertexPositionColored vertexPositionColored)
        {
            buffer.CheckMapped();
            buffer.Vertices.Add(vertexPositionColored);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Writes lines into a mapped index buffer.</summary>
    public partial class IndexStreamLine : IDisposable
    {
        private readonly IndexBuffer buffer;

        internal IndexStreamLine(IndexBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void AddLine(IndexLine indexLine)
        {
            buffer.CheckMapped();
            buffer.Indices.Add(indexLine.Index0);
            buffer.Indices.Add(indexLine.Index1);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Writes triangles into a mapped index buffer.</summary>
    public partial class IndexStreamTriangle : IDisposable
    {
        private readonly IndexBuffer buffer;

        internal IndexStreamTriangle(IndexBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void AddTriangle(IndexTriangle indexTriangle)
        {
            buffer.CheckMapped();
            buffer.Indices.Add(indexTriangle.Index0);
            buffer.Indices.Add(indexTriangle.Index1);
            buffer.Indices.Add(indexTriangle.Index2);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Vertices for the graphics device; written between Map and Unmap.</summary>
    public partial class VertexBuffer : GraphicsResource
    {
        /// <summary>
        /// The size is not kept, and Map ignores its own size too, so writes through a stream are
        /// never limited, whereas Revit allocates device memory of the requested size.
        /// </summary>
        public VertexBuffer(int sizeInFloats)
        {
        }

        public bool IsMapped { get; private set; }

        internal List<VertexPositionColored> Vertices { get; } = new List<VertexPositionColored>();

        public void Map(int mapSizeInFloats)
        {
            IsMapped = true;
        }

        public void Unmap()
        {
            IsMapped = false;
        }

        public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored(this);

        internal void CheckMapped()
        {
            if (!IsMapped)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
            }
        }
    }

    /// <summary>Indices for the graphics device; written between Map and Unmap.</summary>
    public partial class IndexBuffer : GraphicsResource
    {
        /// <summary>
        /// As with VertexBuffer, the size here and in Map is ignored, so any number of indices can
        /// be written, whereas Revit allocates a buffer of that many short ints.
        /// </summary>
        public IndexBuffer(int sizeInShortInts)
        {
        }

        public bool IsMapped { get; private set; }

        internal List<int> Indices { get; } = new List<int>();

        public void Map(int mapSizeInShortInts)
        {
            IsMapped = true;
        }

        public void Unmap()
        {
            IsMapped = false;
        }

        public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine(this);

        public IndexStreamTriangle GetIndexStreamTriangle() => new IndexStreamTriangle(this);

        internal void CheckMapped()
        {
            if (!IsMapped)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
            }
        }
    }

    /// <summary>Draws buffers. The stand-in draws nothing.</summary>
    public static partial class DrawContext
    {
        public static void FlushBuffer(
            VertexBuffer vertexBuffer,
            int vertexCount,
            IndexBuffer indexBuffer,
            int indexCount,
            VertexFormat vertexFormat,
            EffectInstance effectInstance,
            PrimitiveType primitiveType,
            int start,
            int primitiveCount)
        {
            if (vertexBuffer == null || indexBuffer == null || !vertexBuffer.IsValid() || !indexBuffer.IsValid())
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("A buffer is missing or disposed.");
            }
        }
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    /// <summary>A server that a host service calls.</summary>
    public interface IExternalServer
    {
        Guid GetServerId();

        ExternalServiceId GetServiceId();

        string GetName();

        string GetVendorId();

        string GetDescription();
    }

    /// <summary>The id of a host service.</summary>
    public partial class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is ExternalServiceId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>The host's built-in services.</summary>
    public static partial class ExternalServices
    {
        public static partial class BuiltInExternalServices
        {
            public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("2b6e4c3a-6a38-4c2b-9a7e-0d1f3e5a7c91"));
        }
    }

    /// <summary>A host service and its registered servers.</summary>
    public partial class ExternalService
    {
        private readonly List<IExternalServer> servers = new List<IExternalServer>();

        internal ExternalService(ExternalServiceId id)
        {
        }

        public void AddServer(IExternalServer server)
        {
            lock (servers)
            {
                if (server == null || servers.Any(item => item.GetServerId() == server.GetServerId()))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The server is missing or already registered.");
                }

                servers.Add(server);
            }
        }

        public void RemoveServer(Guid serverId)
        {
            lock (servers)
            {
                if (servers.RemoveAll(item => item.GetServerId() == serverId) == 0)
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("No server " + serverId + " is registered.");
                }
            }

            OnServerRemoved(serverId);
        }

        public IList<Guid> GetRegisteredServerIds()
        {
            lock (servers)
            {
                return servers.Select(item => item.GetServerId()).ToList();
            }
        }

        internal virtual void OnServerRemoved(Guid serverId)
        {
        }
    }

    /// <summary>A service whose registered servers may be active together.</summary>
    public partial class MultiServerService : ExternalService
    {
        private readonly List<Guid> active = new List<Guid>();

        internal MultiServerService(ExternalServiceId id)
            : base(id)
        {
        }

        public IList<Guid> GetActiveServerIds()
        {
            lock (active)
            {
                return new List<Guid>(active);
            }
        }

        public void SetActiveServers(IList<Guid> serverIds)
        {
            IList<Guid> registered = GetRegisteredServerIds();
            if (serverIds == null || serverIds.Any(id => !registered.Contains(id)))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("A server to activate is not registered.");
            }

            lock (active)
            {
                active.Clear();
                active.AddRange(serverIds.Distinct());
            }
        }

        internal override void OnServerRemoved(Guid serverId)
        {
            lock (active)
            {
                active.Remove(serverId);
            }
        }
    }

    /// <summary>Finds host services.</summary>
    public static partial class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, ExternalService> Services = new Dictionary<ExternalServiceId, ExternalService>();

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            lock (Services)
            {
                if (!Services.TryGetValue(serviceId, out ExternalService service))
                {
                    service = serviceId.Equals(ExternalServices.BuiltInExternalServices.DirectContext3DService)
                        ? new MultiServerService(serviceId)
                        : new ExternalService(serviceId);
                    Services[serviceId] = service;
                }

                return service;
            }
        }
    }
}
