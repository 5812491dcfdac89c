/*
 * Holds a cache key string with lists of daily and monthly sun path polylines, both started empty
 * by the constructor.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace WizardComponent
{
    public class SunPathCache
    {
        public string CacheKey { get; set; }

        public List<PolylineCurve> DailySunPaths { get; set; }

        public List<PolylineCurve> MonthlySunPaths { get; set; }

        public SunPathCache()
        {
            DailySunPaths = new List<PolylineCurve>();
            MonthlySunPaths = new List<PolylineCurve>();
        }
    }
}
