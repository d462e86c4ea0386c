/*
 * Overwrites the input vector in place with the uniform distribution, setting each of n entries to
 * 1/n, and exposes that same vector as the output.
 */
using System;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.StateDistributions
{
  public class UniformDistributionInitializer : IAlgorithm
  {
    #region Implementation of IAlgorithm

    public IProgressReporter ProgressReporter { get; set; }
    public CancellationToken CancellationToken { get; set; }

    #endregion

    [Input]
    public IVector<double> Buffer { get; set; }
    
    [Output, InPlace("Buffer")]
    public IVector<double> UniformDistribution { get { return this.Buffer; } }

    public void Execute()
    {
      // For example, a length of 4 sets every entry to 0.25.
      Vectors.Set(this.Buffer, Vectors.Constant<double>(this.Buffer.Length, 1.0/this.Buffer.Length));
    }
  }
}
