namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Defined locally because the compiler refers to it and the framework does not supply it.
	/// </summary>
	internal sealed class EmbeddedAttribute : System.Attribute
	{
		public EmbeddedAttribute()
		{
		}
	}
}

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// C# 11.0 adds required metadata about ref safety rules.
	/// Since we can't access RefSafetyRulesAttribute when targeting old Framework,
	/// we need to define it on our own...
	/// </summary>
	[AttributeUsage(AttributeTargets.Module, Inherited = false, AllowMultiple = false)]
	internal sealed class RefSafetyRulesAttribute : Attribute
	{
		/// <summary>
		/// Ref safety rules version recorded by the compiler.
		/// </summary>
		public readonly int Version;

		public RefSafetyRulesAttribute(int version) => this.Version = version;
	}
}
