/*
 * Keeps one lazily created shared instance that attaches an IXTALORFeature to each map layer
 * through a ConditionalWeakTable, so an entry does not keep its layer alive.
 */
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Runtime.CompilerServices;

namespace MelroNor
{
    public class IXTALORFeatureTable
    {

        static IXTALORFeatureTable current;

        public static IXTALORFeatureTable Current
        {
            get
            {
                if (current == null)
                {
                    current = new IXTALORFeatureTable();
                }
                return current;
            }
        }


        ConditionalWeakTable<Layer, IXTALORFeature> table = new ConditionalWeakTable<Layer, IXTALORFeature>();

        private IXTALORFeatureTable() { 
            

        

        }

        public IXTALORFeature GetLayerFeature(Layer layer)
        {
            IXTALORFeature ixtaLorFeature = null; ;
            // Returns null when the layer has no feature attached.
            if (table.TryGetValue(layer, out ixtaLorFeature))
            {
                return ixtaLorFeature;
            }

            return null;
        }

        public void AddLayerFeature(Layer layer, IXTALORFeature feature)
        {
            // Throws ArgumentException if the layer already has a feature, so an entry cannot be
            // replaced here.
            table.Add(layer, feature);
        }
    }
}
