/*
 * Describes the settings of an analysis run, most of them as nullable properties where null means
 * unset. WorkflowUtils.Check decides which combinations are allowed and which values must be
 * present. Each enum below has a None member and its own band of numeric values, so no number
 * belongs to two enums.
 */
namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    public interface IAnalysisConfiguration
    {
        // General
        string SettingsName { get; set; }
        bool? UseKroneckerSplitting { get; set; }

        WorkflowTermination WorkflowTermination { get; set; }

        // State space generator configuration
        StateSpaceType StateSpaceType { get; set; }

        // Generator configuration
        OperationConfigurationType? GeneratorOperationConfigurationType { get; set; }
        GeneratorType? GeneratorType { get; set; }
        string[][] Partitions { get; set; }
        PartitionType? PartitionType { get; set; }
        int? KPartitionSize { get; set; }

        // Analysis configuration
        OperationConfigurationType? AnalysisOperationConfigurationType { get; set; }
        AnalysisType? AnalysisType { get; set; }

        // Transient analysis configuration
        double? TransientTime { get; set; }
        int? ShadowSpaceSize { get; set; }
        
        // Algorithm configuration
        AlgorithmType? AlgorithmType { get; set; }
        int? MinimizerDegree { get; set; }
        /// <summary>
        /// Required by Check for every algorithm except Lu, including an unset algorithm.
        /// </summary>
        double? Tolerance { get; set; }
        long? MaxIterations { get; set; }

        // Inner iterative algorithm configuration
        AlgorithmType? InnerAlgorithmType { get; set; }
        int? InnerShadowSpaceSize { get; set; }
        int? InnerMinimizerDegree { get; set; }
        double? InnerTolerance { get; set; }
        long? InnerMaxIterations { get; set; }

        // Sensitivity configuration
        SensitivityAlgorithm? SensitivityAlgorithm { get; set; }

        // Sensitivity configuration for finite difference
        double? GridSize { get; set; }

        /// <summary>
        /// Create a copy of this configuration.
        /// </summary>
        /// <returns>A copy of this configuration object.</returns>
        IAnalysisConfiguration Clone();
    }

    /// <summary>
    /// Values rise from 1 to 5 in the listed order; LoadConfigurationFromCSV always picks RunWhole.
    /// </summary>
    public enum WorkflowTermination
    {
        None = 1,
        AfterStateSpace = 2,        
        AfterGeneratorComposing = 3,
        AfterAnalysis = 4,
        RunWhole = 5
    }

    public enum StateSpaceType
    {
        None = 10,
        Explicit = 11,
        Symbolic = 12
    }

    public enum GeneratorType
    {
        None = 20,
        Dense = 21,
        Sparse = 22,
        BlockKronecker = 23
    }

    public enum PartitionType
    {
        None = 30,
        ByCoarseTransitions = 31,
        ByEveryKPlace = 32,
        Custom = 33
    }

    public enum OperationConfigurationType
    {
        None = 60,
        Parallel = 61,
        Sequential = 62
    }

    public enum AnalysisType
    {
        None = 40,
        SteadyState = 41,
        Transient = 42
    }

    /// <summary>
    /// Trbdf2 and Uniformization are the transient algorithms and all others count as steady state.
    /// GroupGaussSeidel, GroupJacobi and Trbdf2 need an inner algorithm, and Lu alone needs no
    /// tolerance. Values jump from 59 to 81, skipping the 60 to 72 range used by the operation and
    /// sensitivity enums.
    /// </summary>
    public enum AlgorithmType
    {
        None = 50,
        Bicgstab = 51,
        GaussSeidel = 52,
        Jacobi = 53,
        Power = 54,
        Lu = 55,
        GroupGaussSeidel = 56,
        GroupJacobi = 57,
        Trbdf2 = 58,
        Uniformization = 59,
        GBicgstab = 81,
        IdrStab = 82
    }

    /// <summary>
    /// LoadConfigurationFromCSV stores None as null, and FiniteDifference additionally requires
    /// GridSize.
    /// </summary>
    public enum SensitivityAlgorithm
    {
        None = 70,
        FiniteDifference = 71,
        SymbolicDifferential = 72
    }
}
