/*
 * Carries the Name of a calling search space to remove; sending is done by the generic
 * SerializedAXLRequest base.
 */
namespace AXLAPI
{
	public class DeleteCallingSearchSpace : SerializedAXLRequest<DeleteCallingSearchSpace>
	{
		public string Name;

		public DeleteCallingSearchSpace (string server, string username, string password) : base(server, username, password) { }
	}
}
