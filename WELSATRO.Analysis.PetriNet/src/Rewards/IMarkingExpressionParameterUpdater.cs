/*
 * Turns a state configuration into new integer and double parameter arrays returned through out
 * parameters.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public interface IMarkingExpressionParameterUpdater
    {
        void UpdateParameter(IReadOnlyList<int> currentStateConfiguration, out int[] newIntegerParameters, out double[] newDoubleParameters);
    }
}
