/*
 * Holds one feature access code entry; authorizationLevel is 0 until it is set.
 */
namespace AXLAPI
{
	public class XFACInfo : BaseCode
	{
		public string name;
		public string code;
		public int authorizationLevel;

		public XFACInfo ()
		{
		}
	}
}
