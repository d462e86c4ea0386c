/*
 * Builds partitions of a net's places as arrays of place IDs, one grouped by subnet and one cut
 * into fixed-size chunks.
 */
using PetriNetBase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet
{
    public class NetUtils
    {
        public static string[][] AssembleCoarsePartition(PetriNetBase.PetriNet net)
        {
            // One slot per direct subnet plus a final slot for the net itself; only net.Subnets is
            // iterated.
            int numSubnets = net.Subnets.Count + 1;
            string[][] coarse = new string[numSubnets][];

            for (int ctr = 0; ctr < numSubnets - 1; ctr++)
            {
                List<Place> subPlaceList = net.Subnets[ctr].GetNonVisualPlaces();
                coarse[ctr] = subPlaceList.Select(p => p.Id).ToArray();
            }

            // The last slot takes every Place in the net's own Elements, without the non-visual
            // filter used for the subnets.
            coarse[numSubnets - 1] = net.Elements.OfType<Place>().Select(p => p.Id).ToArray();

            return coarse;
        }

        public static string[][] AssembleKPartition(PetriNetBase.PetriNet net, int k)
        {
            List<Place> placeList = net.GetNonVisualPlaces();
            // Ceiling division: 7 places with k = 3 give 3 bundles of sizes 3, 3 and 1, and k = 0
            // throws DivideByZeroException.
            int numBundles = placeList.Count / k;
            if ((placeList.Count % k) != 0)
                numBundles++;

            string[][] kBundle = new string[numBundles][];
            int placeCounter = 0;
            int numPlaces = placeList.Count;
            for (int ctr = 0; ctr < numBundles; ctr++)
            {
                // numPlaces counts the places not yet assigned, so only the final bundle can be
                // shorter than k.
                int currentBundleSize = Math.Min(numPlaces, k);
                kBundle[ctr] = new string[currentBundleSize];
                for (int i = 0; i < currentBundleSize; i++)
                {
                    kBundle[ctr][i] = placeList[placeCounter].Id;
                    placeCounter++;
                    numPlaces--;
                }
            }
            return kBundle;
        }
    }
}
