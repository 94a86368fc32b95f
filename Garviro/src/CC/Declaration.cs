/*
 * Immutable, serializable record of one drop-down entry: a name, an integer glyph, and an F#
 * function that produces the description text.
 */
using System;
using Microsoft.FSharp.Core;

namespace Garviro.CC
{
	/// Contains information about items shown in drop down
	[Serializable]
	public sealed class Declaration
	{
		private readonly string name;
		/// <summary>
		/// The description is computed only when a caller invokes this function with unit; this
		/// class never calls it.
		/// </summary>
		private readonly FSharpFunc<Unit, string> getDescription;
		private readonly int glyph;

		public string Name { get { return this.name; } }
		public FSharpFunc<Unit, string> GetDescription { get { return this.getDescription; } }
		public int Glyph { get { return this.glyph; } }

		public Declaration(string name, FSharpFunc<Unit, string> getDescription, int glyph)
		{
			this.name = name;
			this.getDescription = getDescription;
			this.glyph = glyph;
		}
	}
}
