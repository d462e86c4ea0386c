/*
 * Rewrites Kronecker-product matrices into AUNF matrices whose leading factors are expanded into
 * an explicit sparse buffer, while the remaining factors stay in Kronecker form. The input may be
 * a Kronecker matrix itself or a block or linear-combination matrix containing them at any depth.
 * Nested containers are walked recursively and their Kronecker parts replaced in place, so the
 * output is the input object unless the input is itself a Kronecker matrix. For each Kronecker
 * matrix found, the split heuristic is rerun to choose how many factors to expand, and matrix
 * types not matched are left unchanged.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using PeterO.Numbers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision {
  public class HighPrecisionKroneckerToAunfMatrixConverterAlgorithm : AbstractAlgorithm {
    [Dependency]
    public IBufferProvider BufferProvider { get; set; }

    [Input]
    public EContext PrecisionContext { get; set; }

    [Dependency]
    [ProvidedInputs("KroneckerMatrix", "BufferProvider")]
    public IAunfMatrixSplitHeuristicAlgorithm<EFloat> SplitHeuristicAlgorithm { get; set; }

    [Input(MutableDataRequested = true)]
    public IMatrix<EFloat> InputMatrix { get; set; }
    [Output]
    [InPlace(nameof(InputMatrix))]
    public IMatrix<EFloat> OutputMatrix { get; private set; }

    /// <summary>
    /// Hands the matrix to the shared split heuristic, runs it, and reads its factor count at once,
    /// since the next call overwrites the heuristic's input.
    /// </summary>
    private IMatrix<EFloat> HandleKroneckerMatrix(IKroneckerMatrix<EFloat> matrix) {
      SplitHeuristicAlgorithm.KroneckerMatrix = matrix;
      SplitHeuristicAlgorithm.Execute();

      int sparse = SplitHeuristicAlgorithm.NumberOfSparseFactorsToExtract;

      // The explicit part's size is the product of the expanded factors' dimensions: factors of
      // 3x3 and 4x5 with sparse = 2 give a 12x15 buffer.
      long rowsSparse = 1, colsSparse = 1;

      for(int i=0; i<sparse; i++) {
        IMatrix<EFloat> factor = matrix.Factors[i];
        rowsSparse *= factor.Rows;
        colsSparse *= factor.Columns;
      }

      ISparseMatrix<EFloat> sparseExplicitMatrix = BufferProvider.GetSparseMatrix<EFloat>(rowsSparse, colsSparse);
    
      // When factors remain, the expanded prefix is paired with the Kronecker product of the rest;
      // when the heuristic picks all factors, the whole matrix becomes explicit and no AUNF
      // wrapper is built.
      if(sparse != matrix.Factors.Count) {
        IKroneckerMatrix<EFloat> remainingKroneckerMatrix
          = (IKroneckerMatrix<EFloat>) Matrices.KroneckerProduct(matrix.Factors.Skip(sparse));
        Matrices.ToExplicit(
          Matrices.KroneckerProduct(matrix.Factors.Take(sparse)), 
          sparseExplicitMatrix
        );
        return Matrices.AunfMatrix(sparseExplicitMatrix, remainingKroneckerMatrix);
      } else {
        Matrices.ToExplicit(matrix, sparseExplicitMatrix);
        return sparseExplicitMatrix;
      }
    }

    /// <summary>
    /// Replaces Kronecker blocks through SetBlock and recurses into nested block and
    /// linear-combination blocks, which are edited in place; cancellation is checked before each
    /// block.
    /// </summary>
    private void HandleBlockMatrix(IBlockMatrix<EFloat> matrix) {
      int rows = matrix.RowBlockLengths.Count;
      int cols = matrix.ColumnBlockLengths.Count;
      
      for(int i=0; i<rows; i++) {
        for(int j=0; j<cols; j++) {
          CancellationToken.ThrowIfCancellationRequested();
          IMatrix<EFloat> block = matrix.GetBlock(i, j);
          if(block is IKroneckerMatrix<EFloat>) {
            matrix.SetBlock(i, j, HandleKroneckerMatrix((IKroneckerMatrix<EFloat>) block));
          } else if(block is IBlockMatrix<EFloat>) {
            HandleBlockMatrix((IBlockMatrix<EFloat>) block);
          } else if(block is ILinearCombinationMatrix<EFloat>) {
            HandleLinearCombinationMatrix((ILinearCombinationMatrix<EFloat>) block);
          }
        }
      }
    }

    /// <summary>
    /// Walks the terms in order, replacing Kronecker terms and recursing into nested containers,
    /// with cancellation checked before each term.
    /// </summary>
    private void HandleLinearCombinationMatrix(ILinearCombinationMatrix<EFloat> matrix) {
      for(int i=0; i<matrix.Terms.Count; i++) {
        CancellationToken.ThrowIfCancellationRequested();
        IMatrix<EFloat> term = matrix.Terms[i].Matrix;
        if(term is IKroneckerMatrix<EFloat>) {
          // The rewritten term keeps the original term's weight.
          matrix.Terms[i] = Matrices.WithWeight(HandleKroneckerMatrix((IKroneckerMatrix<EFloat>) term), matrix.Terms[i].Weight);
        } else if(term is IBlockMatrix<EFloat>) {
          HandleBlockMatrix((IBlockMatrix<EFloat>) term);
        } else if(term is ILinearCombinationMatrix<EFloat>) {
          HandleLinearCombinationMatrix((ILinearCombinationMatrix<EFloat>) term);
        }
      }
    }

    protected override void DoExecute() {
      // The heuristic must receive the buffer provider before any Kronecker matrix is handled.
      SplitHeuristicAlgorithm.BufferProvider = BufferProvider;
      // Defaults the output to the input, which is the result for containers edited in place and
      // for unhandled matrix types.
      OutputMatrix = InputMatrix;
      if(InputMatrix is IKroneckerMatrix<EFloat>) {
        OutputMatrix = HandleKroneckerMatrix((IKroneckerMatrix<EFloat>) InputMatrix);
      } else if(InputMatrix is IBlockMatrix<EFloat>) {
        HandleBlockMatrix((IBlockMatrix<EFloat>) InputMatrix);
      } else if(InputMatrix is ILinearCombinationMatrix<EFloat>) {
        HandleLinearCombinationMatrix((ILinearCombinationMatrix<EFloat>) InputMatrix);
      }
    }
  }
}
