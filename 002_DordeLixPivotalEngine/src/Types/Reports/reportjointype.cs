/*
 * Report join kinds: Inner is zero and the default, Outer is one.
 */
using Pivotal.Interop.Com   ;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
	public enum ReportJoinType
	{
		Inner = 0,
		Outer = 1
	}
}
