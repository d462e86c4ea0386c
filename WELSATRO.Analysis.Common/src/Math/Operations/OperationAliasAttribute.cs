namespace WELSATRO.Analysis.Common.Math.Operations
{
	using System;

	/// <summary>
	/// Defines an alias name for an operation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class OperationAliasAttribute : Attribute
	{
		/// <summary>
		/// Gets or sets the alias name.
		/// </summary>
		/// <value>The alias name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OperationAliasAttribute"/> class.
		/// </summary>
		/// <param name="name">The alias name.</param>
		public OperationAliasAttribute(string name)
		{
			// The attribute applies only to fields; several fields may carry the same alias
			// because nothing here checks uniqueness.
			this.Name = name;
		}
	}
}
