/*
 * Adapts a KMGroup to ILocalMarking by turning its places into integer ids through placeInfo.
 * Places lists those ids in group order. placeMap turns an id back into its Place, so GetMarking
 * can ask the group for the token count in a local state.
 */
using System.Collections.Generic;
using System.Linq;
using MDDAnalysisComponent.Truc.Group;
using PetriNetBase;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public class KmGroupLocalMarking : ILocalMarking
    {
        private readonly KMGroup kmGroup;
        private readonly int[] places;
        private readonly Dictionary<int, Place> placeMap;
        
        public KmGroupLocalMarking(KMGroup kmGroup, INamedElements placeInfo)
        {
            this.kmGroup = kmGroup;

            places = kmGroup.Places.Select(p => placeInfo[p.Id]).ToArray();
            placeMap = kmGroup.Places.ToDictionary(p => placeInfo[p.Id], v => v);
        }

        public IReadOnlyList<int> Places
        {
            get { return places; }
        }

        public int GetMarking(int localState, int placeId)
        {
            // An id outside this group makes the dictionary throw KeyNotFoundException.
            return kmGroup.GetTokenCount(localState, placeMap[placeId]);
        }
    }
}
