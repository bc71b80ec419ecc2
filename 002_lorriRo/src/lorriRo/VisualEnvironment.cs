using System;
using System.Linq;

namespace lorriRo
{
	/// <summary>
	/// What the code runs inside: IsUnitTest is true when a test runner (xunit or NUnit) is
	/// loaded in the process, so map code skips the UI-only steps there.
	/// </summary>
	public static class VisualEnvironment
	{
		private static readonly Lazy<bool> isUnitTest = new Lazy<bool>(() =>
			AppDomain.CurrentDomain.GetAssemblies().Any(a =>
			{
				string name = a.GetName().Name;
				return name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || name.StartsWith("nunit", StringComparison.OrdinalIgnoreCase);
			}));

		public static bool IsUnitTest
		{
			get { return isUnitTest.Value; }
		}
	}
}
