/*
 * Passes every binary or real feature on to InnerConsumer after renumbering its id through
 * FeatureIdMap.Lookup, leaving real values unchanged.
 */
namespace Common.DependencyParsing
{
    public class FeatureCompactor : IFeatureConsumer
    {
        /// <summary>
        /// The constructor doesn't set InnerConsumer, so it must be assigned before any feature is
        /// added.
        /// </summary>
        public IFeatureConsumer InnerConsumer;
        public CompactRangeMap FeatureIdMap;

        public FeatureCompactor(CompactRangeMap crm)
        {
            FeatureIdMap = crm;
        }

        public void AddBinaryFeature(int featureId) { InnerConsumer.AddBinaryFeature(MapId(featureId)); }
        public void AddRealFeature(int featureId, double value) { InnerConsumer.AddRealFeature(MapId(featureId), value); }

        private int MapId(int featureId)
        {
            return FeatureIdMap.Lookup(featureId);
        }
    }
}
