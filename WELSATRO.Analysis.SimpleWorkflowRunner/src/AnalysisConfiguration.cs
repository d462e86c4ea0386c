/*
 * Holds the settings for one analysis run, mostly as nullable properties where null means the
 * setting was not given. Each nullable property has a paired ShouldSerialize method, the naming
 * pattern that XmlSerializer and Json.NET honour, so unset values are left out of serialized
 * output. WorkflowTermination and StateSpaceType have no such method and are always written.
 * Clone, Equals and GetHashCode walk nearly the same list of settings: Partitions is copied but
 * neither compared nor hashed. A new property must be added to all three, or copies stop equalling
 * their source and equal objects stop hashing alike.
 */
using System;

namespace WELSATRO.Analysis.SimpleWorkflowRunner {
	[Serializable]
	public class AnalysisConfiguration : IAnalysisConfiguration {

		public string SettingsName { get; set; }

		public bool? UseKroneckerSplitting { get; set; }
		public bool ShouldSerializeUseKroneckerSplitting() { return UseKroneckerSplitting.HasValue; }

		/// <summary>
		/// Not nullable, so when never set it holds the enum's zero value rather than "unset", and
		/// it takes part in equality and hashing like any other value.
		/// </summary>
		public WorkflowTermination WorkflowTermination { get; set; }
		public StateSpaceType StateSpaceType { get; set; }
		public OperationConfigurationType? GeneratorOperationConfigurationType { get; set; }
		public bool ShouldSerializeGeneratorOperationConfigurationType() { return GeneratorOperationConfigurationType.HasValue; }
		public GeneratorType? GeneratorType { get; set; }
		public bool ShouldSerializeGeneratorType() { return GeneratorType.HasValue; }
		public string[][] Partitions { get; set; }
		/// <summary>
		/// Returns false whatever the value, so serializers using this pattern never write
		/// Partitions, and a deserialized copy gets no partitions from the serialized form.
		/// </summary>
		public bool ShouldSerializePartitions() { return false; }
		public PartitionType? PartitionType { get; set; }
		public bool ShouldSerializePartitionType() { return PartitionType.HasValue; }
		public int? KPartitionSize { get; set; }
		public bool ShouldSerializeKPartitionSize() { return KPartitionSize.HasValue; }

		public OperationConfigurationType? AnalysisOperationConfigurationType { get; set; }
		public bool ShouldSerializeAnalysisOperationConfigurationType() { return AnalysisOperationConfigurationType.HasValue; }
		public AnalysisType? AnalysisType { get; set; }
		public bool ShouldSerializeAnalysisType() { return AnalysisType.HasValue; }
		public AlgorithmType? AlgorithmType { get; set; }
		public bool ShouldSerializeAlgorithmType() { return AlgorithmType.HasValue; }
		public double? TransientTime { get; set; }
		public bool ShouldSerializeTransientTime() { return TransientTime.HasValue; }
		public int? ShadowSpaceSize { get; set; }
		public bool ShouldSerializeShadowSpaceSize() { return ShadowSpaceSize.HasValue; }
		public int? MinimizerDegree { get; set; }
		public bool ShouldSerializeMinimizerDegree() { return MinimizerDegree.HasValue; }
		public double? Tolerance { get; set; }
		public bool ShouldSerializeTolerance() { return Tolerance.HasValue; }
		public long? MaxIterations { get; set; }
		public bool ShouldSerializeMaxIterations() { return MaxIterations.HasValue; }
		public AlgorithmType? InnerAlgorithmType { get; set; }
		public bool ShouldSerializeInnerAlgorithmType() { return InnerAlgorithmType.HasValue; }
		public int? InnerShadowSpaceSize { get; set; }
		public bool ShouldSerializeInnerShadowSpaceSize() { return InnerShadowSpaceSize.HasValue; }
		public int? InnerMinimizerDegree { get; set; }
		public bool ShouldSerializeInnerMinimizerDegree() { return InnerMinimizerDegree.HasValue; }
		public double? InnerTolerance { get; set; }
		public bool ShouldSerializeInnerTolerance() { return InnerTolerance.HasValue; }
		public long? InnerMaxIterations { get; set; }
		public bool ShouldSerializeInnerMaxIterations() { return InnerMaxIterations.HasValue; }
		public SensitivityAlgorithm? SensitivityAlgorithm { get; set; }
		public bool ShouldSerializeSensitivityAlgorithm() { return SensitivityAlgorithm.HasValue; }
		public double? GridSize { get; set; }
		public bool ShouldSerializeGridSize() { return GridSize.HasValue; }


		/// <summary>
		/// Array.Clone gives Partitions a new outer array, but the inner string arrays stay shared
		/// with this instance. Changing an element of an inner array therefore shows in both
		/// copies.
		/// </summary>
		public IAnalysisConfiguration Clone() {
			return new AnalysisConfiguration {
				SettingsName = SettingsName,
				WorkflowTermination = WorkflowTermination,
				StateSpaceType = StateSpaceType,
				GeneratorOperationConfigurationType = GeneratorOperationConfigurationType,
				GeneratorType = GeneratorType,
				UseKroneckerSplitting = UseKroneckerSplitting,
				PartitionType = PartitionType,
				KPartitionSize = KPartitionSize,
				Partitions = (string[][]) (Partitions != null ? Partitions.Clone() : null),
				AnalysisOperationConfigurationType = AnalysisOperationConfigurationType,
				AnalysisType = AnalysisType,
				AlgorithmType = AlgorithmType,
				TransientTime = TransientTime,
				ShadowSpaceSize = ShadowSpaceSize,
				MinimizerDegree = MinimizerDegree,
				Tolerance = Tolerance,
				MaxIterations = MaxIterations,
				InnerAlgorithmType = InnerAlgorithmType,
				InnerShadowSpaceSize = InnerShadowSpaceSize,
				InnerMinimizerDegree = InnerMinimizerDegree,
				InnerTolerance = InnerTolerance,
				InnerMaxIterations = InnerMaxIterations,
				SensitivityAlgorithm = SensitivityAlgorithm,
				GridSize = GridSize
			};
		}

		#region Overrides of Object

		/// <summary>
		/// Only an object of exactly the same runtime type can be equal, so a subclass instance
		/// never equals a base instance even with identical settings.
		/// </summary>
		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj))
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			if (obj.GetType() != GetType())
				return false;
			return Equals((AnalysisConfiguration) obj);
		}

		/// <summary>
		/// Lifted == on nullables treats two nulls as equal and null against a value as unequal.
		/// The double? fields use Equals so that NaN matches NaN: Tolerance NaN on both sides
		/// counts as equal, where NaN == NaN would be false. Partitions is left out, so
		/// configurations differing only there are equal.
		/// </summary>
		private bool Equals(AnalysisConfiguration other) {
			return
				string.Equals(SettingsName, other.SettingsName) &&
				WorkflowTermination == other.WorkflowTermination &&
				StateSpaceType == other.StateSpaceType &&
				GeneratorOperationConfigurationType == other.GeneratorOperationConfigurationType &&
				GeneratorType == other.GeneratorType &&
				UseKroneckerSplitting == other.UseKroneckerSplitting &&
				PartitionType == other.PartitionType &&
				KPartitionSize == other.KPartitionSize &&
				AnalysisOperationConfigurationType == other.AnalysisOperationConfigurationType &&
				AnalysisType == other.AnalysisType &&
				AlgorithmType == other.AlgorithmType &&
				TransientTime.Equals(other.TransientTime) &&
				ShadowSpaceSize == other.ShadowSpaceSize &&
				MinimizerDegree == other.MinimizerDegree &&
				Tolerance.Equals(other.Tolerance) &&
				MaxIterations == other.MaxIterations &&
				InnerAlgorithmType == other.InnerAlgorithmType &&
				InnerShadowSpaceSize == other.InnerShadowSpaceSize &&
				InnerMinimizerDegree == other.InnerMinimizerDegree &&
				InnerTolerance.Equals(other.InnerTolerance) &&
				InnerMaxIterations == other.InnerMaxIterations &&
				SensitivityAlgorithm == other.SensitivityAlgorithm &&
				GridSize.Equals(other.GridSize);
		}

		/// <summary>
		/// Mixes the fields in with the multiply-by-397-then-XOR pattern and relies on the default
		/// unchecked arithmetic to wrap on overflow. Each field read here is also compared in
		/// Equals, so equal objects get equal hashes.
		/// </summary>
		public override int GetHashCode() {
			{
				// With a null name the seed is 0. If WorkflowTermination casts to 2, the next line
				// gives (0 * 397) ^ 2 = 2.
				int hashCode = SettingsName != null ? SettingsName.GetHashCode() : 0;
				hashCode = (hashCode * 397) ^ (int) WorkflowTermination;
				// Null and false hash alike here. Equals still tells them apart, so this only
				// makes such configurations collide.
				hashCode = (hashCode * 397) ^ (UseKroneckerSplitting ?? false).GetHashCode();
				hashCode = (hashCode * 397) ^ (int) StateSpaceType;
				// An unset enum mixes in a fixed constant in place of its value, and both
				// operation configuration fields use the same constant.
				hashCode = (hashCode * 397) ^ (GeneratorOperationConfigurationType.HasValue ? (int) GeneratorOperationConfigurationType.Value : 60);
				hashCode = (hashCode * 397) ^ (GeneratorType.HasValue ? (int) GeneratorType.Value : 20);
				hashCode = (hashCode * 397) ^ (PartitionType.HasValue ? (int) PartitionType.Value : 30);
				hashCode = (hashCode * 397) ^ (KPartitionSize ?? 0);
				hashCode = (hashCode * 397) ^ (AnalysisOperationConfigurationType.HasValue ? (int) AnalysisOperationConfigurationType.Value : 60);
				hashCode = (hashCode * 397) ^ (AnalysisType.HasValue ? (int) AnalysisType.Value : 40);
				hashCode = (hashCode * 397) ^ (AlgorithmType.HasValue ? (int) AlgorithmType.Value : 50);
				// Nullable<int>.GetHashCode returns 0 for null, so unset and 0 hash alike.
				hashCode = (hashCode * 397) ^ ShadowSpaceSize.GetHashCode();
				hashCode = (hashCode * 397) ^ MinimizerDegree.GetHashCode();
				hashCode = (hashCode * 397) ^ (TransientTime ?? 0).GetHashCode();
				hashCode = (hashCode * 397) ^ (Tolerance ?? 0).GetHashCode();
				// The cast keeps only the low 32 bits of the long, so 4294967297 hashes as 1.
				// Equal values still hash equally.
				hashCode = (hashCode * 397) ^ (int) (MaxIterations ?? 0);
				hashCode = (hashCode * 397) ^ (InnerAlgorithmType.HasValue ? (int) InnerAlgorithmType.Value : 50);
				hashCode = (hashCode * 397) ^ InnerShadowSpaceSize.GetHashCode();
				hashCode = (hashCode * 397) ^ InnerMinimizerDegree.GetHashCode();
				hashCode = (hashCode * 397) ^ (InnerTolerance ?? 0).GetHashCode();
				hashCode = (hashCode * 397) ^ (int) (InnerMaxIterations ?? 0);
				hashCode = (hashCode * 397) ^ (SensitivityAlgorithm.HasValue ? (int) SensitivityAlgorithm.Value : 70);
				hashCode = (hashCode * 397) ^ (GridSize ?? 0).GetHashCode();
				return hashCode;
			}
		}

		#endregion
	}
}
