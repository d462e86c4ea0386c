/*
 * Validates and builds analysis configurations. Extension methods on nullable AlgorithmType sort
 * algorithms into groups: those needing a tolerance, transient or steady-state ones, those needing
 * an inner solver and those needing a block matrix. The two Check overloads use these groups to
 * reject contradictory settings, throwing ArgumentException at the first rule broken.
 * LoadConfigurationFromCSV turns a one-line, semicolon-separated file into an
 * AnalysisConfiguration and fills fixed defaults for tolerance, time, stopping criteria and grid
 * size. With no file name it returns a preset configuration instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    public static class WorkflowUtils
    {
        /// <summary>
        /// Every value except Lu needs a tolerance, including null, since null != Lu is true.
        /// </summary>
        public static bool IsToleranceNeeded(this AlgorithmType? algorithmType)
        {
            return algorithmType != AlgorithmType.Lu;
        }

        /// <summary>
        /// Only Trbdf2 and Uniformization count as transient; null returns false.
        /// </summary>
        public static bool IsTransientAlgorithm(this AlgorithmType? algorithmType)
        {
            return algorithmType == AlgorithmType.Trbdf2 ||
                   algorithmType == AlgorithmType.Uniformization;
        }

        /// <summary>
        /// Defined as the complement of IsTransientAlgorithm, so null counts as steady state. Check
        /// therefore rejects a transient analysis with an unset AlgorithmType using the
        /// steady-state message.
        /// </summary>
        public static bool IsSteadyStateAlgorithm(this AlgorithmType? algorithmType)
        {
            return !IsTransientAlgorithm(algorithmType);
        }

        /// <summary>
        /// The two group methods and Trbdf2 need an inner solver; Check requires InnerAlgorithmType
        /// to be set exactly when this returns true.
        /// </summary>
        public static bool IsInnerAlgorithmNeeded(this AlgorithmType? algorithmType)
        {
            return algorithmType == AlgorithmType.GroupGaussSeidel ||
                   algorithmType == AlgorithmType.GroupJacobi ||
                   algorithmType == AlgorithmType.Trbdf2;
        }

        /// <summary>
        /// Only the group methods need a block matrix; Check pairs them with the BlockKronecker
        /// generator.
        /// </summary>
        public static bool IsBlockMatrixNeeded(this AlgorithmType? algorithmType)
        {
            return algorithmType == AlgorithmType.GroupGaussSeidel ||
                   algorithmType == AlgorithmType.GroupJacobi;
        }

        /// <summary>
        /// Perform consistency check on the analysis configuration.
        /// </summary>
        /// <param name="config">The configuration to be checked.</param>
        /// <exception cref="System.ArgumentException">Thrown when the configuration contains contradictory requests.</exception>
        public static void Check(this IAnalysisConfiguration config, List<RewardOptions> rewardOptions)
        {
            // The base rules run first, so a configuration error is reported before any
            // reward-option error.
            Check(config);

            // The null-conditional makes an option with a null SensitivityVariables count as
            // having none, since null > 0 is false.
            bool hasSensitivityAnalysis = rewardOptions.Any(r => r.SensitivityVariables?.Count > 0);
            // A single accumulated option is enough to require transient analysis; a null
            // AnalysisType also fails here.
            if (rewardOptions.Any(r => r.Accumulated) && config.AnalysisType != AnalysisType.Transient)
            {
                throw new ArgumentException("Transient analysis needed to calculate accumulated rewards.");
            }

            // The base Check forbids a sensitivity algorithm for transient analysis, and this
            // block demands one whenever sensitivities are requested. So any option with
            // sensitivity variables fails under transient analysis.
            if (hasSensitivityAnalysis)
            {
                if (!config.SensitivityAlgorithm.HasValue)
                {
                    throw new ArgumentException("Sensitivity algorithm not specified for sensitivity analysis.");
                }
            }
        }

        /// <summary>
        /// Perform consistency check on the analysis configuration.
        /// </summary>
        /// <param name="config">The configuration to be checked.</param>
        /// <exception cref="System.ArgumentException">Thrown when the configuration contains contradictory requests.</exception>
        public static void Check(this IAnalysisConfiguration config)
        {            
            // Rules are tested in this order and the first failure throws, so a configuration
            // breaking several rules reports only the earliest one.
            if (config.StateSpaceType == StateSpaceType.Symbolic && config.GeneratorType == GeneratorType.Dense)
            {
                throw new ArgumentException("Dense matrix generation from symbolic state space is inefficient thus not supported.");
            }

            // For example, Transient with Bicgstab throws here, while Transient with
            // Uniformization passes.
            if (config.AnalysisType == AnalysisType.Transient && IsSteadyStateAlgorithm(config.AlgorithmType))
            {
                throw new ArgumentException("Steady state algorithm specified for transient analysis.");
            }

            if (config.AnalysisType == AnalysisType.SteadyState && IsTransientAlgorithm(config.AlgorithmType))
            {
                throw new ArgumentException("Transient algorithm specified for steady state analysis.");
            }

            if (config.AnalysisType == AnalysisType.Transient && !config.TransientTime.HasValue)
            {
                throw new ArgumentException("Time parameter not specified for transient analysis.");
            }

            if (config.AnalysisType == AnalysisType.Transient && config.SensitivityAlgorithm.HasValue)
            {
                throw new ArgumentException("Sensitivity algorithm specified for transient analysis.");
            }

            // A null AlgorithmType also needs a tolerance; only Lu is exempt.
            if (IsToleranceNeeded(config.AlgorithmType) && !config.Tolerance.HasValue)
            {
                throw new ArgumentException("Tolerance for the analysis algorithm is not specified.");
            }

            if (IsInnerAlgorithmNeeded(config.AlgorithmType) && !config.InnerAlgorithmType.HasValue)
            {
                throw new ArgumentException("Inner algorithm is needed but not specified.");
            }

            if (!IsInnerAlgorithmNeeded(config.AlgorithmType) && config.InnerAlgorithmType.HasValue)
            {
                throw new ArgumentException("Inner algorithm is not needed but specified.");
            }

            // Either InnerTolerance or InnerMaxIterations satisfies this rule; an inner Lu needs
            // neither.
            if (IsInnerAlgorithmNeeded(config.AlgorithmType) && IsToleranceNeeded(config.InnerAlgorithmType) && !config.InnerTolerance.HasValue && !config.InnerMaxIterations.HasValue)
            {
                throw new ArgumentException("Inner algorithm is needed but stopping criteria is not specified.");
            }

            if (config.AlgorithmType == AlgorithmType.Trbdf2 && config.GeneratorType == GeneratorType.BlockKronecker)
            {
                throw new ArgumentException("TR-BDF2 algorithm is not implemented efficiently for block Kronecker generators, thus the combination is not supported.");
            }

            // Together with the stopping-criteria rule, this means Trbdf2 with an inner solver
            // other than Lu must supply InnerTolerance.
            if (config.AlgorithmType == AlgorithmType.Trbdf2 && config.InnerMaxIterations.HasValue)
            {
                throw new ArgumentException("Inner maximum iterations specified for TR-BDF2 which requires exact inner solutions.");
            }

            // A null GeneratorType also fails this test for the group methods.
            if (IsBlockMatrixNeeded(config.AlgorithmType) && config.GeneratorType != GeneratorType.BlockKronecker)
            {
                throw new ArgumentException("The specified algorithm requires a block Kronecker generator matrix.");
            }

            if (config.AlgorithmType == AlgorithmType.Trbdf2 && config.InnerAlgorithmType == AlgorithmType.Power)
            {
                throw new ArgumentException("TR-BDF2 with inner Power iteration is very inefficient thus not supported.");
            }

            // A transient configuration never reaches this with FiniteDifference, because the
            // transient sensitivity rule above throws first.
            if (config.SensitivityAlgorithm == SensitivityAlgorithm.FiniteDifference && !config.GridSize.HasValue)
            {
                throw new ArgumentException("Grid size is not specified for the finite difference sensitivity algorithm.");
            }
        }

        /// <summary>
        /// Load analysis configuration from a file.
        /// </summary>
        /// <param name="fileName">Path to the settings file.</param>
        /// <returns>Analysis configuration loaded from the file.</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown when the configuration file is not found.</exception>
        /// <exception cref="System.ArgumentException">Thrown when the configuration file content is not correct.</exception>
        public static IAnalysisConfiguration LoadConfigurationFromCSV(string fileName)
        {
            // A null, empty or whitespace-only name yields a preset steady-state configuration
            // without reading any file. It uses a symbolic state space, a parallel block Kronecker
            // generator, Bicgstab with tolerance 1e-10 and symbolic differential sensitivity.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return new AnalysisConfiguration
                {
                    WorkflowTermination = WorkflowTermination.RunWhole,
                    StateSpaceType = StateSpaceType.Symbolic,
                    GeneratorType = GeneratorType.BlockKronecker,
                    GeneratorOperationConfigurationType = OperationConfigurationType.Parallel,
                    AnalysisType = AnalysisType.SteadyState,
                    AnalysisOperationConfigurationType = OperationConfigurationType.Parallel,
                    AlgorithmType = AlgorithmType.Bicgstab,
                    SensitivityAlgorithm = SensitivityAlgorithm.SymbolicDifferential,
                    Tolerance = 1.0e-10
                };
            }

            if (!File.Exists(fileName))
                throw new FileNotFoundException(string.Format("Configuration file {0} doesn't exist.", fileName));

            var data = File.ReadAllLines(fileName);

            // ReadAllLines returns one entry per line, so a header or an extra blank line makes
            // the count differ from 1 and the file is rejected.
            if (data.GetLength(0) != 1)
                throw new ArgumentException(string.Format("Configuration file {0} violates the 1-row headerless CSV format.", fileName));

            // Fields in order are state space, generator type, generator operation, analysis type,
            // analysis operation, algorithm, inner algorithm, inner stopping flag and sensitivity
            // algorithm; the last three may be blank. Example:
            // Explicit;Sparse;Sequential;Transient;Sequential;Trbdf2;Bicgstab;false; gives
            // TransientTime 3, inner Bicgstab with InnerTolerance 1e-10 and no sensitivity
            // algorithm.
            string[] parsedLine = data[0].Split(";".ToCharArray());

            if (parsedLine.GetLength(0) != 9)
                throw new ArgumentException(string.Format("Configuration file {0} violates the 9-part format.", fileName));

            // Each TryParse call ignores case and also accepts numeric strings, so "12" parses as
            // Symbolic, and even an undefined number such as "99" passes.
            if (!Enum.TryParse(parsedLine[0], true, out StateSpaceType stateSpaceType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid state space exploration type: '{1}'", fileName, parsedLine[0]));

            if (!Enum.TryParse(parsedLine[1], true, out GeneratorType generatorType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid generator matrix representation type: '{1}'", fileName, parsedLine[1]));

            if (!Enum.TryParse(parsedLine[2], true, out OperationConfigurationType generatorOperationType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid generator matrix operation configuration type: '{1}'", fileName, parsedLine[2]));

            double? analysisTimeParameter = null;
            if (!Enum.TryParse(parsedLine[3], true, out AnalysisType analysisType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid analysis type: '{1}'", fileName, parsedLine[3]));
            // Transient analysis always gets a fixed TransientTime of 3; the file has no field for
            // it.
            if (analysisType == AnalysisType.Transient)
                analysisTimeParameter = 3;

            if (!Enum.TryParse(parsedLine[4], true, out OperationConfigurationType analysisOperationType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid analysis operation configuration type: '{1}'", fileName, parsedLine[4]));

            if (!Enum.TryParse(parsedLine[5], true, out AlgorithmType algorithmType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid algorithm type: '{1}'", fileName, parsedLine[5]));

            AlgorithmType innerAlgorithmType;
            // A blank field means no inner algorithm; an explicit None parses to the same value
            // and is also turned into null below.
            if (string.IsNullOrWhiteSpace(parsedLine[6]))
                innerAlgorithmType = AlgorithmType.None;
            else if (!Enum.TryParse(parsedLine[6], true, out innerAlgorithmType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid inner algorithm type: '{1}'", fileName, parsedLine[6]));

            double? innerAnayzerTolerance = null;
            long? innerAnalyzerMaxSteps = null;
            if (!string.IsNullOrWhiteSpace(parsedLine[7]))
            {
                bool useIterations;

                if (!bool.TryParse(parsedLine[7], out useIterations))
                    throw new ArgumentException(string.Format("ERROR: Configuration file {0} contains invalid stopping criteria for the inner algorithm.", fileName));

                // true selects a fixed cap of 100 inner iterations and false a fixed inner
                // tolerance of 1e-10; only one of the two is ever set.
                if (useIterations)
                    innerAnalyzerMaxSteps = 100;
                else innerAnayzerTolerance = 1.0e-10;
            }

            SensitivityAlgorithm sensitivityType;
            double? gridSize = null;
            if (string.IsNullOrWhiteSpace(parsedLine[8]))
                sensitivityType = SensitivityAlgorithm.None;
            else if (!Enum.TryParse(parsedLine[8], true, out sensitivityType))
                throw new ArgumentException(string.Format("Configuration file {0} contains invalid sensitivity algorithm type: '{1}'", fileName, parsedLine[8]));
            
            // Only finite difference gets a grid size, fixed at 1e-7, which satisfies the GridSize
            // rule in Check.
            if (sensitivityType == SensitivityAlgorithm.FiniteDifference)
                gridSize = 1.0E-7;          

            // None for the inner algorithm and for sensitivity is stored as null, so Check's
            // HasValue tests treat both as unset. The outer Tolerance is always 1e-10, even for
            // Lu.
            return new AnalysisConfiguration
            {
                WorkflowTermination = WorkflowTermination.RunWhole,
                StateSpaceType = stateSpaceType,
                GeneratorType = generatorType,
                GeneratorOperationConfigurationType = generatorOperationType,
                AnalysisType = analysisType,
                AnalysisOperationConfigurationType = analysisOperationType,
                AlgorithmType = algorithmType,
                InnerAlgorithmType = innerAlgorithmType != AlgorithmType.None ? innerAlgorithmType : default(AlgorithmType?),
                InnerMaxIterations = innerAnalyzerMaxSteps,
                InnerTolerance = innerAnayzerTolerance,
                SensitivityAlgorithm = sensitivityType != SensitivityAlgorithm.None ? sensitivityType : default(SensitivityAlgorithm?),
                Tolerance = 1.0E-10,
                TransientTime = analysisTimeParameter,
                GridSize = gridSize
                
            };
        }
    }
}
