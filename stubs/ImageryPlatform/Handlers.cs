// Replacement for the imagery platform, which can't be had here: the endpoints, each answering
// from the catalog and filtering on what the request asks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImageryPlatform
{
    public sealed partial class ImageryPlatformServer
    {
        /// <summary>
        /// Route sends the two account paths to their handlers, which check their own credentials.
        /// PlatformHandler maps every other path to a handler, and that handler receives the
        /// request and the user found by api key. Because an unknown path is rejected before the
        /// key is looked up, it gets a 404 even without a key. Handlers read from _catalog, check
        /// their input and report errors by throwing PlatformException with a status code. Token is
        /// the exception: it returns an OAuth error body instead. List endpoints filter lazily,
        /// then materialize the matches and page them with Skip and Take. FeatureCollection and
        /// Project work on deep copies, so changes made while building a reply never reach the
        /// catalog's objects.
        /// </summary>
        private const string ProjectsPath = "/streaming/v1/projects";
        private const string RasterAnalyticsPath = "/analytics/v1/raster/";

        /// <summary>
        /// The account paths check their own credentials (form or bearer token); every other path
        /// needs a current api key, as the dorlavan_api_key parameter or the Dorlavan-Api-Key
        /// header.
        /// </summary>
        private Reply Route(Request r)
        {
            if (r.Path == "/auth/realms/mds/protocol/openid-connect/token")
                return Token(r);
            if (r.Path == "/api-key/api/v2/api-key")
                return ApiKeys(r);

            Func<Request, JObject, Reply> handler = PlatformHandler(r.Path);
            if (handler == null)
                throw new PlatformException(404, "No such path: " + r.Path);
            JObject user = _catalog.UserForApiKey(r["dorlavan_api_key"] ?? r.ApiKeyHeader);
            if (user == null)
                throw new PlatformException(401, "A current api key is required (dorlavan_api_key parameter or Dorlavan-Api-Key header).");
            return handler(r, user);
        }

        private Func<Request, JObject, Reply> PlatformHandler(string path)
        {
            switch (path)
            {
                case "/streaming/v1/ogc/wfs":
                    return (r, user) => Wfs(r, user, _catalog.Streaming);
                case "/analytics/v1/vector/change-detection/Dorlavan/ows":
                    return (r, user) => Wfs(r, user, _catalog.ChangeDetection);
                case "/discovery/v1/search":
                    return Discovery;
                case "/browse-archive/v1/browse/download":
                    return Browse;
                case "/ordering/v1/pipelines/imagery/map-ready/order":
                    return Order;
                case ProjectsPath:
                    return Projects;
            }
            if (path.StartsWith(RasterAnalyticsPath, StringComparison.Ordinal))
                return RasterAnalytics;
            return path.StartsWith(ProjectsPath + "/", StringComparison.Ordinal) ? Project : null;
        }

        #region Account (plain sign-in stand-in)

        /// <summary>
        /// Password grant: an access token for a listed user; otherwise an OAuth error body
        /// (error, error_description): 401 invalid_grant for a wrong name or password, 400
        /// invalid_grant "Account disabled" for a disabled user.
        /// </summary>
        private Reply Token(Request r)
        {
            RequireMethod(r, "POST");
            if (r["grant_type"] != "password")
                return OAuthError(400, "unsupported_grant_type", "Unsupported grant_type");
            if (string.IsNullOrEmpty(r["client_id"]))
                return OAuthError(401, "invalid_client", "Invalid client credentials");
            JObject user = _catalog.FindUser(r["username"]);
            if (user == null || (string)user["password"] != r["password"])
                return OAuthError(401, "invalid_grant", "Invalid user credentials");
            if ((bool)user["disabled"])
                return OAuthError(400, "invalid_grant", "Account disabled");

            return Reply.Json(200, new JObject
            {
                ["access_token"] = _catalog.IssueToken(user),
                ["expires_in"] = (int)Catalog.TokenLifetime.TotalSeconds,
                ["token_type"] = "Bearer"
            });
        }

        /// <summary>
        /// With a bearer access token: GET lists the user's keys, POST {"type":...} creates one,
        /// DELETE {"ids":[...]} removes them.
        /// </summary>
        private Reply ApiKeys(Request r)
        {
            string authorization = r.Authorization ?? "";
            JObject user = authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                ? _catalog.UserForToken(authorization.Substring("Bearer ".Length).Trim())
                : null;
            if (user == null)
                throw new PlatformException(401, "A current bearer access token is required.");

            switch (r.Method)
            {
                case "GET":
                    return Reply.Json(200, _catalog.KeysOf(user));
                case "POST":
                    string type = (string)ParseJson(r.Body)["type"];
                    if (string.IsNullOrEmpty(type))
                        throw new PlatformException(400, "The body must name the key type, e.g. {\"type\":\"plugin\"}.");
                    return Reply.Json(201, _catalog.CreateKey(user, type));
                case "DELETE":
                    if (!(ParseJson(r.Body)["ids"] is JArray ids) || ids.Count == 0)
                        throw new PlatformException(400, "The body must list the key ids, e.g. {\"ids\":[\"...\"]}.");
                    List<string> deleted = _catalog.DeleteKeys(user, ids.Select(id => (string)id).ToList());
                    if (deleted.Count == 0)
                        throw new PlatformException(404, "The user has no key with these ids.");
                    return Reply.Json(200, new JObject { ["ids"] = new JArray(deleted) });
                default:
                    throw new PlatformException(405, r.Method + " is not allowed here.");
            }
        }

        private static Reply OAuthError(int status, string error, string description)
        {
            return Reply.Json(status, new JObject { ["error"] = error, ["error_description"] = description });
        }

        #endregion

        #region WFS (streaming and change detection)

        /// <summary>
        /// GetFeature (bbox, cql_filter, count/startIndex) as GeoJSON, and DescribeFeatureType
        /// as XML Schema for layers with a schema. Enhanced-only layers answer 403 to other
        /// accounts.
        /// </summary>
        private Reply Wfs(Request r, JObject user, Dictionary<string, WfsLayer> layers)
        {
            RequireMethod(r, "GET", "POST");
            string typeName = r["typeNames"] ?? r["typeName"];
            if (typeName == null || !layers.TryGetValue(typeName, out WfsLayer layer))
                throw new PlatformException(400, "Unknown feature type: " + typeName);
            if (layer.EnhancedOnly && !(bool)user["enhanced"])
                throw new PlatformException(403, typeName + " needs an account with enhanced imagery.");

            string operation = r["request"];
            if ("GetFeature".Equals(operation, StringComparison.OrdinalIgnoreCase))
                return GetFeature(r, layer);
            if ("DescribeFeatureType".Equals(operation, StringComparison.OrdinalIgnoreCase) && layer.Schema != null)
                return Reply.Xml(DescribeFeatureType(layer));
            throw new PlatformException(400, "Unsupported request '" + operation + "' for " + typeName);
        }

        private static Reply GetFeature(Request r, WfsLayer layer)
        {
            IEnumerable<JObject> matches = layer.Features;
            if (r["bbox"] is string bbox)
            {
                List<List<double[][]>> box = layer.BoxFromRequest(ParseBox(bbox));
                matches = matches.Where(feature => Geometry.Intersects(layer.ShapeOf(feature), box));
            }
            if (!string.IsNullOrWhiteSpace(r["cql_filter"]))
                matches = matches.Where(Cql.Parse(r["cql_filter"], layer));

            List<JObject> all = matches.ToList();
            int startIndex = ParseInt(r["startIndex"], 0, "startIndex");
            int count = ParseInt(r["count"], int.MaxValue, "count");
            return FeatureCollection(all.Skip(startIndex).Take(count));
        }

        /// <summary>A GeoJSON feature collection of copies of the given page of features.</summary>
        private static Reply FeatureCollection(IEnumerable<JObject> page)
        {
            var features = new JArray(page.Select(feature => feature.DeepClone()));
            return Reply.Json(200, new JObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = features,
                ["numberReturned"] = features.Count
            });
        }

        /// <summary>
        /// The layer's feature type as XML Schema: the complex type "&lt;name&gt;Type" with the
        /// geometry element and one element per attribute of the schema in the data file.
        /// </summary>
        private static string DescribeFeatureType(WfsLayer layer)
        {
            XNamespace xsd = "http://www.w3.org/2001/XMLSchema";
            XNamespace gml = "http://www.opengis.net/gml/3.2";
            string prefix = layer.Name.Substring(0, layer.Name.IndexOf(':'));
            string localName = layer.Name.Substring(prefix.Length + 1);
            XNamespace target = "urn:" + prefix;

            XElement Element(string name, string type) => new XElement(xsd + "element",
                new XAttribute("maxOccurs", "1"), new XAttribute("minOccurs", "0"), new XAttribute("name", name),
                new XAttribute("nillable", "true"), new XAttribute("type", type));

            var sequence = new XElement(xsd + "sequence", Element(layer.GeometryName, layer.GeometryType ?? "gml:GeometryPropertyType"));
            foreach (JProperty attribute in layer.Schema.Properties())
                sequence.Add(Element(attribute.Name, (string)attribute.Value));

            var schema = new XElement(xsd + "schema",
                new XAttribute(XNamespace.Xmlns + "xsd", xsd),
                new XAttribute(XNamespace.Xmlns + "gml", gml),
                new XAttribute(XNamespace.Xmlns + prefix, target),
                new XAttribute("elementFormDefault", "qualified"),
                new XAttribute("targetNamespace", target),
                new XElement(xsd + "import", new XAttribute("namespace", gml), new XAttribute("schemaLocation", "http://schemas.opengis.net/gml/3.2.1/gml.xsd")),
                new XElement(xsd + "complexType", new XAttribute("name", localName + "Type"),
                    new XElement(xsd + "complexContent",
                        new XElement(xsd + "extension", new XAttribute("base", "gml:AbstractFeatureType"), sequence))),
                new XElement(xsd + "element", new XAttribute("name", localName), new XAttribute("substitutionGroup", "gml:AbstractFeature"),
                    new XAttribute("type", prefix + ":" + localName + "Type")));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + schema;
        }

        #endregion

        #region Discovery, browse, ordering

        /// <summary>
        /// Discovery search over the named collections (comma-separated): ids,
        /// bbox (longitude first), datetime (an instant or start/end, matched against each
        /// item's collect_time_start..collect_time_end), limit (default 10) and page (from 1).
        /// </summary>
        private Reply Discovery(Request r, JObject user)
        {
            RequireMethod(r, "GET", "POST");
            var items = new List<JObject>();
            foreach (string name in (r["collections"] ?? "").Split(','))
            {
                if (!_catalog.Discovery.TryGetValue(name.Trim(), out List<JObject> collection))
                    throw new PlatformException(404, "Unknown collection: " + name);
                items.AddRange(collection);
            }

            IEnumerable<JObject> matches = items;
            if (!string.IsNullOrEmpty(r["ids"]))
            {
                var ids = new HashSet<string>(r["ids"].Split(',').Select(id => id.Trim()));
                matches = matches.Where(item => ids.Contains((string)item["id"]));
            }
            if (r["bbox"] is string bbox)
            {
                double[] n = ParseBox(bbox);
                List<List<double[][]>> box = Geometry.Box(n[0], n[1], n[2], n[3]);
                matches = matches.Where(item => Geometry.Intersects(Geometry.Read(item["geometry"]), box));
            }
            if (!string.IsNullOrEmpty(r["datetime"]))
            {
                string[] range = r["datetime"].Split('/');
                DateTime from = ParseDate(range[0]);
                DateTime to = range.Length > 1 ? ParseDate(range[1]) : from;
                matches = matches.Where(item =>
                {
                    string start = (string)item["properties"]["collect_time_start"] ?? (string)item["properties"]["datetime"];
                    string end = (string)item["properties"]["collect_time_end"] ?? start;
                    return start != null && ParseDate(start) <= to && ParseDate(end) >= from;
                });
            }

            List<JObject> all = matches.ToList();
            int limit = ParseInt(r["limit"], 10, "limit");
            int page = ParseInt(r["page"], 1, "page");
            if (limit < 1 || page < 1)
                throw new PlatformException(400, "limit and page start at 1.");
            return FeatureCollection(all.Skip((page - 1) * limit).Take(limit));
        }

        /// <summary>A small RGB GeoTIFF of an archive (discovery imagery) image, 404 for another id.</summary>
        private Reply Browse(Request r, JObject user)
        {
            RequireMethod(r, "GET");
            string imageId = r["image_id"];
            JObject image = _catalog.Discovery["imagery"].FirstOrDefault(item => (string)item["id"] == imageId);
            if (image == null)
                throw new PlatformException(404, "No browse image for image_id " + imageId);
            return Reply.Bytes("image/tiff", BrowseTiff.Create(image, new[] { "red", "green", "blue" }));
        }

        /// <summary>
        /// Raster analytics, {product}/{imageId}.tif?bands=a,b,c: a GeoTIFF of a cloud-optimized
        /// archive image holding the bands named, in that order; 404 for another image, 400 for a
        /// band the image's eo:bands don't name. resampling, crs, acomp and hd change nothing.
        /// </summary>
        private Reply RasterAnalytics(Request r, JObject user)
        {
            RequireMethod(r, "GET");
            string file = r.Path.Substring(RasterAnalyticsPath.Length);
            int slash = file.IndexOf('/');
            string imageId = slash > 0 && file.EndsWith(".tif", StringComparison.Ordinal) ? Uri.UnescapeDataString(file.Substring(slash + 1, file.Length - slash - 5)) : null;
            JObject image = _catalog.Discovery["cloud-optimized-archive"].FirstOrDefault(item => (string)item["id"] == imageId);
            if (image == null)
                throw new PlatformException(404, "No raster analytics image at " + r.Path);
            string[] bands = (r["bands"] ?? "").Split(',');
            string missing = bands.FirstOrDefault(band => !image["properties"]["eo:bands"].Any(b => (string)b["name"] == band));
            if (missing != null)
                throw new PlatformException(400, "Image " + imageId + " has no band '" + missing + "'.");
            return Reply.Bytes("image/tiff", BrowseTiff.Create(image, bands));
        }

        /// <summary>
        /// Accepts an order whose settings.inventory_ids lists archive images, whose
        /// output_configs name a type each, and whose notifications (if any) have a type and a
        /// target; answers 400 otherwise.
        /// </summary>
        private Reply Order(Request r, JObject user)
        {
            RequireMethod(r, "POST");
            JObject order = ParseJson(r.Body);
            if (!((order["settings"] as JObject)?["inventory_ids"] is JArray ids) || ids.Count == 0 || ids.Any(id => id.Type != JTokenType.String))
                throw new PlatformException(400, "settings.inventory_ids must list at least one inventory id.");
            string unknown = ids.Select(id => (string)id).FirstOrDefault(id => !_catalog.Discovery["imagery"].Any(item => (string)item["id"] == id));
            if (unknown != null)
                throw new PlatformException(400, "Unknown inventory id: " + unknown);
            if (!(order["output_configs"] is JArray outputs) || outputs.Count == 0 || outputs.Any(o => string.IsNullOrEmpty((string)(o as JObject)?["type"])))
                throw new PlatformException(400, "output_configs must name at least one output type.");
            if (order["notifications"] is JArray notifications &&
                notifications.Any(n => string.IsNullOrEmpty((string)(n as JObject)?["type"]) || string.IsNullOrEmpty((string)(n as JObject)?["target"])))
                throw new PlatformException(400, "Each notification needs a type and a target.");

            return Reply.Json(200, new JObject
            {
                ["data"] = new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["status"] = "RECEIVED",
                    ["user"] = user["username"],
                    ["settings"] = order["settings"],
                    ["output_configs"] = outputs,
                    ["created_date"] = Catalog.FormatDate(DateTime.UtcNow)
                }
            });
        }

        #endregion

        #region Projects

        /// <summary>The project list: total_count, page_size (default 10) and the first page_size projects.</summary>
        private Reply Projects(Request r, JObject user)
        {
            RequireMethod(r, "GET");
            int pageSize = ParseInt(r["page_size"], 10, "page_size");
            if (pageSize < 1)
                throw new PlatformException(400, "page_size starts at 1.");

            IEnumerable<JObject> projects = _catalog.Projects.Take(pageSize).Select(p => new JObject
            {
                ["project_id"] = p["project_id"],
                ["name"] = p["name"],
                ["published"] = p["published"],
                ["created_date"] = p["created_date"],
                ["updated_date"] = p["updated_date"]
            });
            return Reply.Json(200, new JObject
            {
                ["total_count"] = _catalog.Projects.Count,
                ["page_size"] = pageSize,
                ["projects"] = new JArray(projects)
            });
        }

        /// <summary>One project in full; each ingredient's metadata is sent as JSON text.</summary>
        private Reply Project(Request r, JObject user)
        {
            RequireMethod(r, "GET");
            string projectId = Uri.UnescapeDataString(r.Path.Substring(ProjectsPath.Length + 1));
            JObject project = _catalog.Projects.FirstOrDefault(p => (string)p["project_id"] == projectId);
            if (project == null)
                throw new PlatformException(404, "No project " + projectId);

            var copy = (JObject)project.DeepClone();
            foreach (JToken ingredient in copy.SelectTokens("cells[*].ingredients[*]").ToList())
            {
                if (ingredient["metadata"] is JObject metadata)
                    ingredient["metadata"] = metadata.ToString(Formatting.None);
            }
            return Reply.Json(200, copy);
        }

        #endregion

        #region Request helpers

        private static void RequireMethod(Request r, params string[] methods)
        {
            if (!methods.Contains(r.Method))
                throw new PlatformException(405, r.Method + " is not allowed here.");
        }

        private static JObject ParseJson(string body)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(body ?? "")) { DateParseHandling = DateParseHandling.None })
                    return JObject.Load(reader);
            }
            catch (JsonException)
            {
                throw new PlatformException(400, "The body is not a JSON object.");
            }
        }

        /// <summary>The first four numbers of "a,b,c,d[,crs]".</summary>
        private static double[] ParseBox(string text)
        {
            string[] parts = text.Split(',');
            var numbers = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (i >= parts.Length || !double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    throw new PlatformException(400, "bbox must be four numbers: " + text);
            }
            return numbers;
        }

        private static int ParseInt(string text, int fallback, string name)
        {
            if (string.IsNullOrEmpty(text))
                return fallback;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
                throw new PlatformException(400, name + " must be a whole number: " + text);
            return value;
        }

        private static DateTime ParseDate(string text)
        {
            try
            {
                return Catalog.ParseDate(text);
            }
            catch (FormatException)
            {
                throw new PlatformException(400, "Not a date: " + text);
            }
        }

        #endregion
    }
}
