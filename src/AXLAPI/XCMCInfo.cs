/*
 * Gives the CMC and FAC info classes a shared abstract base with no members; XCMCInfo holds a code
 * and description.
 */
namespace AXLAPI
{
	public abstract class BaseCode
	{
		protected BaseCode () { }
	}

	public class XCMCInfo : BaseCode
	{
		public string code;
		public string description;

		public XCMCInfo ()
		{
		}
	}

}
