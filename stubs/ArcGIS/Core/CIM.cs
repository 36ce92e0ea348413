// Stand-in for the ArcGIS Pro SDK's cartographic information model (ArcGIS.Core.CIM), which can't
// be had here: plain definition objects that serialize to CIM JSON (camelCase, with their type).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArcGIS.Core.CIM
{
    public abstract class CIMObject
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        [JsonPropertyOrder(-1)]
        public string Type => GetType().Name;

        public string ToJson() => JsonSerializer.Serialize(this, GetType(), JsonOptions);
    }

    public class CIMStringMap : CIMObject
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A layer's definition; CustomProperties carry the add-in's own values.</summary>
    public class CIMBaseLayer : CIMObject
    {
        public string Name { get; set; }
        public bool Visibility { get; set; }
        public CIMStringMap[] CustomProperties { get; set; }

        internal CIMBaseLayer MemberwiseCopy() => (CIMBaseLayer)MemberwiseClone();
    }

    public abstract class CIMDataConnection : CIMObject
    {
    }

    public class CIMStandardDataConnection : CIMDataConnection
    {
        public string WorkspaceConnectionString { get; set; }
        public string Dataset { get; set; }
    }

    public class CIMInternetServerConnection : CIMObject
    {
        public string URL { get; set; }
        public bool HideUserProperty { get; set; }
    }

    public abstract class CIMServiceConnection : CIMDataConnection
    {
        public CIMInternetServerConnection ServerConnection { get; set; }
        public string LayerName { get; set; }
        public string Version { get; set; }
    }

    public class CIMWMSServiceConnection : CIMServiceConnection
    {
        /// <summary>The service custom parameters given at the layer's creation.</summary>
        [JsonIgnore]
        public IDictionary<string, object> CapabilitiesParameters { get; set; }

        /// <summary>CIM JSON writes them as a property set: name, value, name, value...</summary>
        [JsonInclude, JsonPropertyName("capabilitiesParameters")]
        private object CapabilitiesParametersJson => CapabilitiesParameters == null ? null
            : new { type = "PropertySet", propertySetItems = CapabilitiesParameters.SelectMany(p => new[] { p.Key, p.Value }) };
    }

    public class CIMWMTSServiceConnection : CIMServiceConnection
    {
        public string ImageFormat { get; set; }
        public string Style { get; set; }
        public string TileMatrixSet { get; set; }
        public Dictionary<string, object> Dimensions { get; set; }
    }

    public abstract class CIMColor : CIMObject
    {
        public float Alpha { get; set; }
    }

    public class CIMRGBColor : CIMColor
    {
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
    }

    /// <summary>
    /// The symbol classes here carry no symbol layers, unlike the SDK's multilayer point, line and
    /// polygon symbols, whose SymbolLayers hold the strokes and fills that draw them.
    /// </summary>
    public abstract class CIMSymbol : CIMObject
    {
    }

    public class CIMStroke : CIMObject
    {
    }

    public class CIMPolygonSymbol : CIMSymbol
    {
    }

    public class CIMLineSymbol : CIMSymbol
    {
    }

    public class CIMPointSymbol : CIMSymbol
    {
        public double HaloSize { get; set; }
        public CIMPolygonSymbol HaloSymbol { get; set; }
    }

    public class CIMSymbolReference : CIMObject
    {
        public CIMSymbol Symbol { get; set; }
    }

    public abstract class CIMRenderer : CIMObject
    {
    }

    public class CIMSimpleRenderer : CIMRenderer
    {
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMUniqueValue : CIMObject
    {
        public string[] FieldValues { get; set; }
    }

    public class CIMUniqueValueClass : CIMObject
    {
        public string Label { get; set; }
        public bool Editable { get; set; }
        public bool Visible { get; set; }
        public CIMUniqueValue[] Values { get; set; }
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMUniqueValueGroup : CIMObject
    {
        public string Heading { get; set; }
        public CIMUniqueValueClass[] Classes { get; set; }
    }

    public class CIMUniqueValueRenderer : CIMRenderer
    {
        public string[] Fields { get; set; }
        public bool UseDefaultSymbol { get; set; }
        public CIMUniqueValueGroup[] Groups { get; set; }
    }
}
