// Stand-in for the ArcGIS Pro host's mapping (ArcGIS.Desktop.Mapping), which can't be had here: an
// in-memory map whose layers keep their names, order, parent, visibility, expanded state and CIM
// definition; the active map view with its camera, extent, selected layers and zooming; and the
// factories the add-in creates layers, colors and symbols with. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public enum LayerCacheType
    {
        None,
        Session
    }

    public enum MapType
    {
        Map
    }

    public enum MapViewingMode
    {
        Map
    }

    public enum Basemap
    {
        None
    }

    public enum SimpleFillStyle
    {
        Solid,
        Null
    }

    public enum SimpleLineStyle
    {
        Solid,
        Null
    }

    public enum SimpleMarkerStyle
    {
        Circle
    }

    /// <summary>A map or a group layer: something that holds layers in order, top first.</summary>
    public interface ILayerContainer
    {
        IReadOnlyList<Layer> Layers { get; }
        IReadOnlyList<Layer> GetLayersAsFlattenedList();
    }

    public interface ILayerContainerEdit : ILayerContainer
    {
        void RemoveLayer(Layer layer);
        void RemoveLayers(IEnumerable<Layer> layers);
        void MoveLayer(Layer layer, int index);
    }

    /// <summary>The list of layers a map or group holds, and the edits on it.</summary>
    internal class LayerList
    {
        private readonly List<Layer> _layers = new List<Layer>();
        private readonly ILayerContainerEdit _owner;

        public LayerList(ILayerContainerEdit owner)
        {
            _owner = owner;
        }

        public IReadOnlyList<Layer> Layers => _layers.ToList();

        public IReadOnlyList<Layer> Flattened()
        {
            var result = new List<Layer>();
            foreach (Layer layer in _layers)
            {
                result.Add(layer);
                if (layer is GroupLayer group)
                    result.AddRange(group.GetLayersAsFlattenedList());
            }
            return result;
        }

        /// <summary>Inserts at the index; a negative or too large index puts the layer at the bottom.</summary>
        public void Insert(Layer layer, int index)
        {
            layer.Parent = _owner;
            if (index < 0 || index > _layers.Count)
                _layers.Add(layer);
            else
                _layers.Insert(index, layer);
        }

        /// <summary>Removes the layer from this list or from any group below it.</summary>
        public bool Remove(Layer layer)
        {
            if (_layers.Remove(layer))
            {
                layer.Parent = null;
                return true;
            }
            return _layers.OfType<GroupLayer>().Any(group => group.Children.Remove(layer));
        }

        public void Move(Layer layer, int index)
        {
            if (_layers.Remove(layer))
                Insert(layer, index);
        }
    }

    public abstract class MapMember
    {
        public string Name { get; internal set; }
    }

    public class Map : ILayerContainerEdit
    {
        private readonly LayerList _layers;

        internal Map(string name, SpatialReference spatialReference)
        {
            Name = name;
            SpatialReference = spatialReference;
            _layers = new LayerList(this);
        }

        public string Name { get; }
        public SpatialReference SpatialReference { get; private set; }
        public IReadOnlyList<Layer> Layers => _layers.Layers;

        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => _layers.Flattened();

        public void SetSpatialReference(SpatialReference spatialReference)
        {
            MapView view = MapView.Active;
            if (view?.Map == this && SpatialReference != null)
            {
                MapPoint center = (MapPoint)GeometryEngine.Instance.Project(MapPointBuilderEx.CreateMapPoint(view.Camera.X, view.Camera.Y, SpatialReference), spatialReference);
                view.Camera = new Camera(center.X, center.Y, view.Camera.Scale);
            }
            SpatialReference = spatialReference;
        }

        public void RemoveLayer(Layer layer) => _layers.Remove(layer);

        public void RemoveLayers(IEnumerable<Layer> layers)
        {
            foreach (Layer layer in layers.ToList())
                _layers.Remove(layer);
        }

        public void MoveLayer(Layer layer, int index) => _layers.Move(layer, index);

        internal void Insert(Layer layer, int index) => _layers.Insert(layer, index);
    }

    public class Layer : MapMember
    {
        private CIMBaseLayer _definition;

        internal Layer(string name, CIMDataConnection dataConnection)
        {
            Name = name;
            DataConnection = dataConnection;
            _definition = new CIMBaseLayer { Name = name, Visibility = true };
        }

        /// <summary>The map or group layer that holds this layer.</summary>
        public ILayerContainer Parent { get; internal set; }
        public bool IsVisible { get; private set; } = true;
        public LayerCacheType CacheOptions { get; private set; } = LayerCacheType.Session;
        internal CIMDataConnection DataConnection { get; }

        public void SetVisibility(bool visible)
        {
            IsVisible = visible;
            _definition.Visibility = visible;
        }

        /// <summary>Nothing is drawn here, so the contents pane has nothing to expand.</summary>
        public void SetExpanded(bool expand)
        {
        }

        public void SetName(string name)
        {
            Name = name;
            _definition.Name = name;
        }

        public void SetCacheOptions(LayerCacheType cacheType) => CacheOptions = cacheType;

        public CIMDataConnection GetDataConnection() => DataConnection;

        /// <summary>A copy of the layer's definition; SetDefinition applies a changed one.</summary>
        public CIMBaseLayer GetDefinition() => (CIMBaseLayer)_definition.MemberwiseCopy();

        public void SetDefinition(CIMBaseLayer definition)
        {
            _definition = (CIMBaseLayer)definition.MemberwiseCopy();
            Name = definition.Name;
            IsVisible = definition.Visibility;
        }

        /// <summary>The layer's full extent, or null when it has no known extent.</summary>
        internal virtual Envelope GetExtent() => null;
    }

    public abstract class CompositeLayer : Layer
    {
        internal CompositeLayer(string name, CIMDataConnection dataConnection)
            : base(name, dataConnection)
        {
        }

        public abstract IReadOnlyList<Layer> Layers { get; }

        public IReadOnlyList<Layer> GetLayersAsFlattenedList()
        {
            return Layers.SelectMany(l => l is CompositeLayer c ? new[] { l }.Concat(c.GetLayersAsFlattenedList()) : new[] { l }).ToList();
        }
    }

    public class GroupLayer : CompositeLayer, ILayerContainerEdit
    {
        internal GroupLayer(string name)
            : base(name, null)
        {
            Children = new LayerList(this);
        }

        internal LayerList Children { get; }

        public override IReadOnlyList<Layer> Layers => Children.Layers;

        public void RemoveLayer(Layer layer) => Children.Remove(layer);

        public void RemoveLayers(IEnumerable<Layer> layers)
        {
            foreach (Layer layer in layers.ToList())
                Children.Remove(layer);
        }

        public void MoveLayer(Layer layer, int index) => Children.Move(layer, index);

        internal override Envelope GetExtent()
        {
            List<Envelope> extents = Layers.Select(l => l.GetExtent()).Where(e => e != null)
                .Select(e => (Envelope)GeometryEngine.Instance.Project(e, SpatialReferences.WGS84)).ToList();
            if (extents.Count == 0)
                return null;
            return EnvelopeBuilderEx.CreateEnvelope(extents.Min(e => e.XMin), extents.Min(e => e.YMin),
                extents.Max(e => e.XMax), extents.Max(e => e.YMax), SpatialReferences.WGS84);
        }
    }

    /// <summary>A layer drawn by a web service: its URL is the server connection's.</summary>
    public abstract class ServiceLayer : Layer
    {
        internal ServiceLayer(string name, CIMServiceConnection connection)
            : base(name, connection)
        {
        }

        public string URL => ((CIMServiceConnection)DataConnection).ServerConnection?.URL;
    }

    /// <summary>One layer of a WMS service, named as the service names it.</summary>
    public class WMSSubLayer : Layer
    {
        internal WMSSubLayer(string name)
            : base(name, null)
        {
        }
    }

    public class WMSLayer : ServiceLayer
    {
        /// <summary>The custom parameters, sent with every request, are kept on the connection.</summary>
        internal WMSLayer(string name, CIMWMSServiceConnection connection, IDictionary<string, string> customParameters)
            : base(name, connection)
        {
            connection.CapabilitiesParameters = customParameters?.ToDictionary(p => p.Key, p => (object)p.Value);
            Layers = new Layer[] { new WMSSubLayer(connection.LayerName) };
        }

        /// <summary>The service's sublayers: here the one the connection names.</summary>
        public IReadOnlyList<Layer> Layers { get; }
    }

    public class TiledServiceLayer : ServiceLayer
    {
        internal TiledServiceLayer(string name, CIMServiceConnection connection)
            : base(name, connection)
        {
        }
    }

    public class RasterLayer : Layer
    {
        internal RasterLayer(string name, CIMDataConnection dataConnection)
            : base(name, dataConnection)
        {
        }
    }

    public class FeatureLayer : Layer
    {
        private CIMRenderer _renderer;

        internal FeatureLayer(string name, CIMStandardDataConnection dataConnection)
            : base(name, dataConnection)
        {
        }

        public CIMRenderer GetRenderer() => _renderer;

        public void SetRenderer(CIMRenderer renderer) => _renderer = renderer;

        /// <summary>The feature class of a geodatabase layer; null for a service layer.</summary>
        public FeatureClass GetFeatureClass()
        {
            var connection = (CIMStandardDataConnection)DataConnection;
            if (!connection.WorkspaceConnectionString.StartsWith("DATABASE=", StringComparison.Ordinal))
                return null;
            var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(connection.WorkspaceConnectionString.Substring("DATABASE=".Length))));
            return geodatabase.OpenDataset<FeatureClass>(connection.Dataset);
        }

        internal override Envelope GetExtent()
        {
            FeatureClass featureClass = GetFeatureClass();
            if (featureClass == null)
                return null;
            string shapeField = featureClass.GetDefinition().GetShapeField();
            List<Envelope> extents = featureClass.Store.Rows.Select(r => (r.TryGetValue(shapeField, out object g) ? g as Geometry : null)?.Extent)
                .Where(e => e != null).ToList();
            if (extents.Count == 0)
                return null;
            return EnvelopeBuilderEx.CreateEnvelope(extents.Min(e => e.XMin), extents.Min(e => e.YMin),
                extents.Max(e => e.XMax), extents.Max(e => e.YMax), extents[0].SpatialReference);
        }
    }

    public class LayerCreationParams
    {
        public LayerCreationParams(CIMDataConnection dataConnection)
        {
            DataConnection = dataConnection;
        }

        public LayerCreationParams(Uri uri)
        {
            Uri = uri;
        }

        public CIMDataConnection DataConnection { get; }
        public Uri Uri { get; }
        public string Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public int MapMemberIndex { get; set; } = -1;
        public Dictionary<string, string> ServiceCustomParameters { get; set; }
    }

    public class SimpleRendererDefinition
    {
        public CIMSymbolReference SymbolTemplate { get; set; }
    }

    public class FeatureLayerCreationParams : LayerCreationParams
    {
        public FeatureLayerCreationParams(Uri uri)
            : base(uri)
        {
        }

        public SimpleRendererDefinition RendererDefinition { get; set; }
    }

    public class LayerFactory
    {
        public static LayerFactory Instance { get; } = new LayerFactory();

        public GroupLayer CreateGroupLayer(ILayerContainerEdit container, int index, string name)
        {
            var group = new GroupLayer(name);
            Add(group, container, index);
            return group;
        }

        /// <summary>
        /// Creates the layer its parameters describe (a WMS, tiled or geodatabase feature layer) in
        /// the container, at the bottom unless MapMemberIndex says otherwise.
        /// </summary>
        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer
        {
            // No thread check is made here, unlike ArcGIS Pro, where LayerFactory, the layer
            // setters and getters such as SetVisibility, SetName and GetDefinition, and
            // MapView.ZoomTo throw when not called on the main CIM thread (inside QueuedTask.Run).
            Layer layer;
            if (typeof(T) == typeof(WMSLayer))
                layer = new WMSLayer(layerParams.Name, (CIMWMSServiceConnection)layerParams.DataConnection, layerParams.ServiceCustomParameters);
            else if (typeof(T) == typeof(TiledServiceLayer))
                layer = new TiledServiceLayer(layerParams.Name, (CIMServiceConnection)layerParams.DataConnection);
            else
                layer = CreateFromUri(layerParams.Uri, layerParams.Name);
            if (layer is FeatureLayer featureLayer && layerParams is FeatureLayerCreationParams featureParams && featureParams.RendererDefinition != null)
                featureLayer.SetRenderer(new CIMSimpleRenderer { Symbol = featureParams.RendererDefinition.SymbolTemplate });
            layer.SetVisibility(layerParams.IsVisible);
            Add(layer, container, layerParams.MapMemberIndex);
            return (T)layer;
        }

        /// <summary>Creates a layer from a raster file, a geodatabase feature class or a feature service URL.</summary>
        public Layer CreateLayer(Uri dataUri, ILayerContainerEdit container, int index = -1, string layerName = "")
        {
            Layer layer = CreateFromUri(dataUri, layerName);
            Add(layer, container, index);
            return layer;
        }

        private static Layer CreateFromUri(Uri uri, string name)
        {
            string path = uri.IsFile ? uri.LocalPath : uri.OriginalString;
            if (!uri.IsFile)
            {
                var service = new CIMStandardDataConnection { WorkspaceConnectionString = "URL=" + path, Dataset = path.Substring(path.LastIndexOf('/') + 1) };
                return new FeatureLayer(string.IsNullOrEmpty(name) ? path : name, service);
            }
            string folder = Path.GetDirectoryName(path);
            string dataset = Path.GetFileName(path);
            if (folder.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
            {
                var gdb = new CIMStandardDataConnection { WorkspaceConnectionString = "DATABASE=" + folder, Dataset = dataset };
                new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(folder))).OpenDataset<FeatureClass>(dataset);
                return new FeatureLayer(string.IsNullOrEmpty(name) ? dataset : name, gdb);
            }
            if (!File.Exists(path))
                throw new ArgumentException("The data source " + path + " does not exist.");
            var raster = new CIMStandardDataConnection { WorkspaceConnectionString = "DATABASE=" + folder, Dataset = dataset };
            return new RasterLayer(string.IsNullOrEmpty(name) ? dataset : name, raster);
        }

        private static void Add(Layer layer, ILayerContainerEdit container, int index)
        {
            if (container == null)
                throw new ArgumentNullException(nameof(container));
            if (container is Map map)
                map.Insert(layer, index);
            else
                ((GroupLayer)container).Children.Insert(layer, index);
        }
    }

    public class MapFactory
    {
        public static MapFactory Instance { get; } = new MapFactory();

        /// <summary>A new empty map in Web Mercator.</summary>
        public Map CreateMap(string name, MapType mapType = MapType.Map, MapViewingMode defaultViewingMode = MapViewingMode.Map, Basemap basemap = Basemap.None)
        {
            // mapType, defaultViewingMode and basemap are ignored, and the map always starts empty
            // in Web Mercator, unlike ArcGIS Pro, which creates the map with the given type,
            // viewing mode and basemap.
            return new Map(name, SpatialReferences.WebMercator);
        }
    }

    public class Camera
    {
        public Camera(double x, double y, double scale)
        {
            X = x;
            Y = y;
            Scale = scale;
        }

        public double X { get; }
        public double Y { get; }
        public double Scale { get; }
    }

    /// <summary>
    /// The view of a map: a window of fixed size in pixels whose camera (center and scale) gives its
    /// extent. Moving the camera raises the camera-changed and draw-complete events.
    /// </summary>
    public class MapView
    {
        /// <summary>
        /// The window size and 96 pixels per inch are fixed here, so Extent and ClientToMap never
        /// follow a real window, unlike ArcGIS Pro, where they come from the view's actual size on
        /// screen.
        /// </summary>
        private const double PixelWidth = 1000;
        private const double PixelHeight = 700;
        private const double MetersPerPixel = 0.0254 / 96;

        private Camera _camera;
        private List<Layer> _selectedLayers = new List<Layer>();

        public MapView(Map map)
        {
            Map = map;
            _camera = new Camera(0, 0, 50000000);
        }

        /// <summary>
        /// Settable here so code can pick the active view; in ArcGIS Pro it is read-only, follows
        /// the map pane the user activates and is null when none is active.
        /// </summary>
        public static MapView Active { get; set; }

        public Map Map { get; }

        public Camera Camera
        {
            get => _camera;
            set
            {
                _camera = value;
                MapViewCameraChangedEvent.Publish(new MapViewCameraChangedEventArgs(this));
                DrawCompleteEvent.Publish(new MapViewEventArgs(this));
            }
        }

        /// <summary>The visible extent, in the map's spatial reference.</summary>
        public Envelope Extent
        {
            get
            {
                double halfWidth = Camera.Scale * PixelWidth * MetersPerPixel / 2;
                double halfHeight = Camera.Scale * PixelHeight * MetersPerPixel / 2;
                return EnvelopeBuilderEx.CreateEnvelope(Camera.X - halfWidth, Camera.Y - halfHeight, Camera.X + halfWidth, Camera.Y + halfHeight, Map.SpatialReference);
            }
        }

        public IReadOnlyList<Layer> GetSelectedLayers() => _selectedLayers.ToList();

        /// <summary>Selects layers in the contents pane, as the user does, and raises the selection event.</summary>
        public void SelectLayers(IReadOnlyList<Layer> layers)
        {
            _selectedLayers = layers.ToList();
            TOCSelectionChangedEvent.Publish(new MapViewEventArgs(this));
        }

        /// <summary>Centers the view on the geometry's extent at the scale that shows all of it.</summary>
        public bool ZoomTo(Geometry geometry, TimeSpan? duration = null, bool maintainViewDirection = false)
        {
            // duration and maintainViewDirection are ignored and the camera jumps at once, unlike
            // ArcGIS Pro, which animates the move over the given duration.
            if (geometry?.Extent == null)
                return false;
            Envelope extent = (Envelope)GeometryEngine.Instance.Project(geometry.Extent, Map.SpatialReference);
            double scale = Math.Max(extent.Width / (PixelWidth * MetersPerPixel), extent.Height / (PixelHeight * MetersPerPixel));
            Camera = new Camera((extent.XMin + extent.XMax) / 2, (extent.YMin + extent.YMax) / 2, Math.Max(scale, 100));
            return true;
        }

        public bool ZoomTo(Layer layer, bool selectedOnly = false, TimeSpan? duration = null, bool maintainViewDirection = false)
        {
            // selectedOnly is ignored, so the whole layer's extent is always used, unlike ArcGIS
            // Pro, which with true zooms to the layer's selected features only.
            return ZoomTo(layer.GetExtent(), duration, maintainViewDirection);
        }

        public Task<bool> ZoomToAsync(Geometry geometry, TimeSpan? duration = null, bool maintainViewDirection = false)
        {
            // The zoom runs at once on the calling thread and the returned task is already
            // complete, unlike ArcGIS Pro, which performs the zoom asynchronously.
            return Task.FromResult(ZoomTo(geometry, duration, maintainViewDirection));
        }

        /// <summary>The map point under a point of the view's window (pixels from its top left).</summary>
        public MapPoint ClientToMap(System.Windows.Point clientPoint)
        {
            Envelope extent = Extent;
            return MapPointBuilderEx.CreateMapPoint(extent.XMin + clientPoint.X * Camera.Scale * MetersPerPixel,
                extent.YMax - clientPoint.Y * Camera.Scale * MetersPerPixel, Map.SpatialReference);
        }

        /// <summary>
        /// clearCache is ignored and nothing is drawn: only the draw-complete event is raised at
        /// once, unlike ArcGIS Pro, which redraws the view and with true first clears the layer
        /// caches.
        /// </summary>
        public void Redraw(bool clearCache) => DrawCompleteEvent.Publish(new MapViewEventArgs(this));
    }

    /// <summary>A tool the user makes current and then clicks on the map with.</summary>
    public abstract class MapTool : Framework.Contracts.PlugIn
    {
        protected virtual void OnToolMouseDown(MapViewMouseButtonEventArgs e)
        {
        }

        protected virtual Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e) => Task.CompletedTask;
    }

    public class MapViewMouseButtonEventArgs : EventArgs
    {
        /// <summary>
        /// With no constructor that sets them, MapView, ClientPoint and ChangedButton always keep
        /// their defaults here (null, (0,0) and Left), unlike ArcGIS Pro, where the framework fills
        /// them from the click.
        /// </summary>
        public MapView MapView { get; }
        public System.Windows.Point ClientPoint { get; }
        public System.Windows.Input.MouseButton ChangedButton { get; }
        public bool Handled { get; set; }
    }

    public class ColorFactory
    {
        public static ColorFactory Instance { get; } = new ColorFactory();

        public CIMColor WhiteRGB => CreateRGBColor(255, 255, 255);
        public CIMColor BlueRGB => CreateRGBColor(0, 0, 255);

        public CIMColor CreateRGBColor(double r, double g, double b, double alpha = 100)
        {
            return new CIMRGBColor { R = (float)r, G = (float)g, B = (float)b, Alpha = (float)alpha };
        }
    }

    /// <summary>Builds the symbols; nothing is drawn here, so they keep none of their values.</summary>
    public class SymbolFactory
    {
        public static SymbolFactory Instance { get; } = new SymbolFactory();

        public CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle)
        {
            return new CIMStroke();
        }

        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleFillStyle fillStyle, CIMStroke outline)
        {
            return new CIMPolygonSymbol();
        }

        public CIMLineSymbol ConstructLineSymbol(CIMColor color, double width, SimpleLineStyle lineStyle)
        {
            return new CIMLineSymbol();
        }

        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size, SimpleMarkerStyle markerStyle)
        {
            return new CIMPointSymbol();
        }
    }

    public static class SymbolExtensionMethods
    {
        public static CIMSymbolReference MakeSymbolReference(this CIMSymbol symbol) => new CIMSymbolReference { Symbol = symbol };
    }
}
