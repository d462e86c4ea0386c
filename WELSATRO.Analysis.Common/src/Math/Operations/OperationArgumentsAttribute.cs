namespace WELSATRO.Analysis.Common.Math.Operations
{
	using System;

	/// <summary>
	/// Defines the expected operation signature.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class OperationArgumentsAttribute : Attribute
	{
		/// <summary>
		/// Gets or sets the type of a base object.
		/// </summary>
		/// <value>The type of the base object.</value>
		public Type Base { get; set; }

		/// <summary>
		/// Gets or sets the type of a operand object.
		/// </summary>
		/// <value>The type of the operand object.</value>
		public Type Operand { get; set; }

		/// <summary>
		/// Gets or sets the type of a target object.
		/// </summary>
		/// <value>The type of the target object.</value>
		public Type Target { get; set; }

		/// <summary>
		/// Gets or sets the extra operation arguments.
		/// </summary>
		/// <value>The extra operation arguments.</value>
		public ExtraOperationArguments Extra { get; set; }

		/// <summary>
		/// Gets or sets the return type.
		/// </summary>
		/// <value>The return type.</value>
		public Type Return { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OperationArgumentsAttribute"/> class.
		/// </summary>
		/// <param name="base">The type of the base object.</param>
		/// <param name="operand">The type of the operand object.</param>
		/// <param name="target">The type of the target object.</param>
		/// <param name="extra">The extra operation arguments.</param>
		public OperationArgumentsAttribute(Type @base, Type operand = null, Type target = null, ExtraOperationArguments extra = ExtraOperationArguments.None)
		{
			// Only the base type is required; operand and target default to null, which these
			// properties hold when an operation takes fewer arguments.
			this.Base = @base;
			this.Operand = operand;
			this.Target = target;
			// Return is not set by the constructor and stays null unless given as a named
			// property.
			this.Extra = extra;
		}
	}
}
