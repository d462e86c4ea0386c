namespace WELSATRO.Analysis.Common.Math.Operations
{
	using WELSATRO.Analysis.Common.Math.Operations.Marker;

	/// <summary>
	/// Collection of Operable utilities.
	/// </summary>
	public static class OperableUtils
	{
		/// <summary>
		/// Checks if the operable is either null or field splitting is supported.
		/// </summary>
		/// <param name="operable">The instance to check for null and field splitting support.</param>
		/// <returns>true if <paramref name="operable" /> is null or supports field splitting, false otherwise.</returns>
		public static bool NullOrSplitSupported(this IOperable operable)
		{
			// A null operable counts as supported, so callers treat a missing argument as
			// compatible.
			return operable == null || operable.SplitSupported;
		}

		/// <summary>
		/// Checks if the operable is null or is of the specified type.
		/// </summary>
		/// <typeparam name="T">The inferred type.</typeparam>
		/// <param name="operable">The instance to check.</param>
		/// <returns>true if <paramref name="operable" /> is null or is of type T, false otherwise.</returns>
		public static bool NullOrIs<T>(this IOperable operable)
		{
			// A null operable passes for any T, since the is test alone would return false for
			// null.
			return operable == null || operable is T;
		}
	}
}
