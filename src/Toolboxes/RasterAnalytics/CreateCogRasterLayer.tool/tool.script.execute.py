"""Create COG Raster Layer: adds the image the raster analytics service renders to the active map.

The ten parameters come in the order tool.content declares them (ExploitImage.getExploitImagery
passes them in that order). The service answers
{service_url}/{product}/{image_id}.tif?bands=...&resampling=...&crs=...&acomp=...&hd=...&dorlavan_api_key=...
with a cloud-optimized GeoTIFF, which GDAL reads in place through /vsicurl/.
"""
import urllib.parse

import arcpy

service_url = arcpy.GetParameterAsText(0)
image_id = arcpy.GetParameterAsText(1)
product = arcpy.GetParameterAsText(2)
bands = arcpy.GetParameterAsText(3)
resampling = arcpy.GetParameterAsText(4)
crs = arcpy.GetParameterAsText(5)
acomp = arcpy.GetParameterAsText(6)
hd = arcpy.GetParameterAsText(7)
api_key = arcpy.GetParameterAsText(8)
layer_name = arcpy.GetParameterAsText(9)

query = urllib.parse.urlencode({
    "bands": bands,
    "resampling": resampling,
    "crs": crs,
    "acomp": acomp,
    "hd": hd,
    "dorlavan_api_key": api_key,
})
raster_path = f"/vsicurl/{service_url}/{product}/{image_id}.tif?{query}"

raster_layer = arcpy.management.MakeRasterLayer(raster_path, layer_name).getOutput(0)
arcpy.mp.ArcGISProject("CURRENT").activeMap.addLayer(raster_layer)
