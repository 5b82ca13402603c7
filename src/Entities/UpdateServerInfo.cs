/*
 * Carries an update-check answer: whether an update is needed, plus timestamp, version, release
 * type, update URL and message.
 */
namespace ValraNix.API.Entities
{
	public class UpdateServerInfo : BaseEntity
	{

		private bool _needsupdate;
		/// <summary>
		/// Timestamp and version stay strings; nothing here parses or compares them.
		/// </summary>
		private string _timestamp;
		private string _version;
		private string _releasetype;
		private string _updateurl;
		private string _updatemessage;


		/// <summary>
		/// Properties keep lowercase names, so any mapping that goes by member name uses them in
		/// that case.
		/// </summary>
		public bool needsupdate
		{
			get
			{
				return _needsupdate;
			}
			set
			{
				_needsupdate = value;
			}
		}
		public string timestamp
		{
			get
			{
				return _timestamp;
			}
			set
			{
				_timestamp = value;
			}
		}
		public string version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}
		public string releasetype
		{
			get
			{
				return _releasetype;
			}
			set
			{
				_releasetype = value;
			}
		}
		public string updateurl
		{
			get
			{
				return _updateurl;
			}
			set
			{
				_updateurl = value;
			}
		}
		public string updatemessage
		{
			get
			{
				return _updatemessage;
			}
			set
			{
				_updatemessage = value;
			}
		}
	}
}
